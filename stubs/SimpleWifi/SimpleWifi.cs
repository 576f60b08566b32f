// Stand-in for the Wi-Fi adapter: the SimpleWifi package (Windows' native Wi-Fi API) is not served here
// and runs on Windows only. The radio environment is the text file named by the environment variable
// WIFI_ACCESS_POINTS, one access point a line as Name,SignalStrength; without it there are no access points.
// As from the adapter, connect results and status changes arrive on a worker thread.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace SimpleWifi
{
    public enum WifiStatus { Disconnected, Connected }

    public class WifiStatusEventArgs : EventArgs
    {
        public WifiStatusEventArgs(WifiStatus newStatus)
        {
            NewStatus = newStatus;
        }

        public WifiStatus NewStatus { get; private set; }
    }

    public class AuthRequest
    {
        public AuthRequest(AccessPoint accessPoint)
        {
        }
    }

    public class Wifi
    {
        WifiStatus status = WifiStatus.Disconnected;

        public event EventHandler<WifiStatusEventArgs> ConnectionStatusChanged;

        public List<AccessPoint> GetAccessPoints()
        {
            string path = Environment.GetEnvironmentVariable("WIFI_ACCESS_POINTS");
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return new List<AccessPoint>();
            return File.ReadAllLines(path)
                .Select(line => line.Split(','))
                .Where(fields => fields.Length == 2)
                .Select(fields => new AccessPoint(this, fields[0].Trim(), uint.Parse(fields[1].Trim())))
                .ToList();
        }

        public void Disconnect()
        {
            if (status == WifiStatus.Connected)
                Task.Run(() => SetStatus(WifiStatus.Disconnected));
        }

        internal void SetStatus(WifiStatus newStatus)
        {
            status = newStatus;
            ConnectionStatusChanged?.Invoke(this, new WifiStatusEventArgs(newStatus));
        }
    }

    public class AccessPoint
    {
        readonly Wifi wifi;

        internal AccessPoint(Wifi wifi, string name, uint signalStrength)
        {
            this.wifi = wifi;
            Name = name;
            SignalStrength = signalStrength;
        }

        public string Name { get; private set; }
        public uint SignalStrength { get; private set; }

        /// <summary>
        /// This stub ignores the request and overwrite, and connects whenever the name is listed.
        /// The real adapter joins using the credentials in the request.
        /// </summary>
        public void ConnectAsync(AuthRequest request, bool overwrite, Action<bool> onConnectComplete)
        {
            Task.Run(() =>
            {
                bool found = wifi.GetAccessPoints().Any(accessPoint => accessPoint.Name == Name);
                if (found)
                    wifi.SetStatus(WifiStatus.Connected);
                onConnectComplete(found);
            });
        }
    }
}
