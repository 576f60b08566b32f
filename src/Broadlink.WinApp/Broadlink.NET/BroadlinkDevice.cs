/*
 * Builds a 0x88-byte setup packet holding a Wi-Fi name, password and security mode, checksums it,
 * and sends it once over UDP to port 80 of the host in the DeviceAddress app setting.
 */
using System;
using System.Configuration;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Broadlink.NET
{
    public class BroadlinkDevice
    {
        public static async Task SetupAsync(string ssid, string password, int securityMode)
        {
            byte[] ssidBytes = Encoding.UTF8.GetBytes(ssid);
            byte[] passwordBytes = Encoding.UTF8.GetBytes(password);
            // Each field owns a 32-byte slot (0x44 and 0x64 lie 32 apart), and the cap keeps each
            // length within one byte.
            if (ssidBytes.Length > 32 || passwordBytes.Length > 32)
                throw new ArgumentException("The SSID and the password must each fit in 32 bytes.");

            byte[] packet = new byte[0x88];
            packet[0x26] = 0x14;
            Array.Copy(ssidBytes, 0, packet, 0x44, ssidBytes.Length);
            Array.Copy(passwordBytes, 0, packet, 0x64, passwordBytes.Length);
            packet[0x84] = (byte)ssidBytes.Length;
            packet[0x85] = (byte)passwordBytes.Length;
            packet[0x86] = (byte)securityMode;

            // The sum runs while bytes 0x20 and 0x21 are still zero, so the checksum never counts
            // itself; it is stored low byte first.
            int checksum = 0xBEAF;
            foreach (byte b in packet)
                checksum = (checksum + b) & 0xFFFF;
            packet[0x20] = (byte)(checksum & 0xFF);
            packet[0x21] = (byte)(checksum >> 8);

            using (var client = new UdpClient(AddressFamily.InterNetwork))
            {
                await client.SendAsync(packet, packet.Length, ConfigurationManager.AppSettings["DeviceAddress"], 80);
            }
        }
    }
}
