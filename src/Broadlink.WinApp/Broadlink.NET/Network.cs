/*
 * Lists the IPv4 unicast addresses of each network interface that is up, one Network per address.
 * An interface with two IPv4 addresses yields two entries, and IPv6 addresses are dropped.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Broadlink.NET
{
    public class Network
    {
        public IPAddress Address { get; set; }

        public static List<Network> GetNetworks()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => nic.OperationalStatus == OperationalStatus.Up)
                .SelectMany(nic => nic.GetIPProperties().UnicastAddresses)
                .Where(unicast => unicast.Address.AddressFamily == AddressFamily.InterNetwork)
                .Select(unicast => new Network { Address = unicast.Address })
                .ToList();
        }
    }
}
