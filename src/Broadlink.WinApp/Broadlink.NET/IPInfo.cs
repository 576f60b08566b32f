/*
 * Looks up IPv4-to-MAC pairs by running the system `arp -a` command and scanning its text output.
 * Each lookup reruns the command. It keeps each line that holds both an IPv4-looking address and a
 * six-pair MAC, and returns the first match or null.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;

namespace Broadlink.NET
{
    public class IPInfo
    {
        public string MacAddress { get; set; }
        public string IPAddress { get; set; }

        public static IPInfo GetMacInfo(string ipAddress)
        {
            return GetArpTable().FirstOrDefault(info => info.IPAddress == ipAddress);
        }

        public static IPInfo GetIPInfo(string macAddress)
        {
            // Compares only the hex digits, uppercased, so 34:ea:34:aa:bb:cc matches
            // 34-EA-34-AA-BB-CC.
            return GetArpTable().FirstOrDefault(info => HexDigits(info.MacAddress) == HexDigits(macAddress));
        }

        private static string HexDigits(string macAddress)
        {
            return Regex.Replace(macAddress, "[^0-9A-Fa-f]", "").ToUpperInvariant();
        }

        private static List<IPInfo> GetArpTable()
        {
            var startInfo = new ProcessStartInfo("arp", "-a")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };
            string output;
            using (var process = Process.Start(startInfo))
            {
                // All output is read before WaitForExit, so a full output pipe cannot stall the
                // child process.
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
            }

            var table = new List<IPInfo>();
            foreach (string line in output.Split('\n'))
            {
                Match ip = Regex.Match(line, @"\b\d{1,3}(\.\d{1,3}){3}\b");
                Match mac = Regex.Match(line, @"\b[0-9A-Fa-f]{2}([-:][0-9A-Fa-f]{2}){5}\b");
                if (ip.Success && mac.Success)
                    table.Add(new IPInfo { IPAddress = ip.Value, MacAddress = mac.Value });
            }
            return table;
        }
    }
}
