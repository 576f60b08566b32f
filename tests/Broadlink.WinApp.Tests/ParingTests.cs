/*
 * Drives the Paring form through its named controls. Each test gets its own temp folder holding
 * the access-point list named by WIFI_ACCESS_POINTS and the config root named by XDG_CONFIG_HOME.
 * A shell script on PATH can replace arp, and a loopback UDP listener on port 80 catches the setup
 * packet. Tests that connect must pump messages until worker-thread results reach the form.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Broadlink.NET;
using Broadlink.WinApp.Forms;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Broadlink.WinApp.Tests
{
    public class ParingTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets a fresh random folder, and
        /// Dispose deletes it recursively.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly string accessPointsFile;
        Paring form;

        public ParingTests()
        {
            Directory.CreateDirectory(folder);
            accessPointsFile = Path.Combine(folder, "access-points.txt");
            // BroadlinkProv has the strongest signal (90), which the connect test expects at the
            // top of the list.
            File.WriteAllLines(accessPointsFile, new[] { "HomeNetwork,72", "BroadlinkProv,90", "Neighbour,35" });
            Environment.SetEnvironmentVariable("WIFI_ACCESS_POINTS", accessPointsFile);
            // Saved devices land in folder/Broadlink/Devices.json, which the save test reads back.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
            // With this set, a control touched from a worker thread throws, so callbacks that
            // update the form without marshalling fail the test.
            Control.CheckForIllegalCrossThreadCalls = true;
        }

        public void Dispose()
        {
            // The form is null when a test never opened it.
            form?.Dispose();
            Directory.Delete(folder, true);
        }

        void Open()
        {
            form = new Paring();
            form.Show();
        }

        void OpenConnected()
        {
            Open();
            Click("WiFiConnect");
            // Connect completes on a worker thread, so the test waits until the form has bound the
            // network list before asserting.
            WaitFor(() => Find<ComboBox>("WifiNetworks").DataSource != null);
        }

        /// <summary>
        /// Pumps the message loop so marshalled callbacks can run. After 5 seconds it gives up
        /// silently and leaves the following asserts to fail.
        /// </summary>
        void WaitFor(Func<bool> done)
        {
            var watch = Stopwatch.StartNew();
            while (!done() && watch.ElapsedMilliseconds < 5000)
                Application.DoEvents();
        }

        T Find<T>(string name) where T : Control
        {
            // Searches nested controls too. An unknown name makes [0] throw
            // IndexOutOfRangeException.
            return (T)form.Controls.Find(name, true)[0];
        }

        bool Enabled(string name)
        {
            return Find<Control>(name).Enabled;
        }

        void Click(string name)
        {
            Find<Button>(name).PerformClick();
        }

        /// <summary>
        /// Writes a script named arp that prints the given table and puts the folder first on PATH,
        /// so IPInfo runs it instead of the system command. The quoted heredoc keeps the table text
        /// literal.
        /// </summary>
        void FakeArp(string table)
        {
            string arp = Path.Combine(folder, "arp");
            File.WriteAllText(arp, "#!/bin/sh\ncat <<'TABLE'\n" + table + "\nTABLE\n");
            // Without the execute bit, Process.Start could not run the script.
            Process.Start("chmod", "+x " + arp).WaitForExit();
            Environment.SetEnvironmentVariable("PATH", folder + ":" + Environment.GetEnvironmentVariable("PATH"));
        }

        [Fact]
        public void StartFindsBroadlinkProvAndListsSecurityModes_RescanReportsItGone()
        {
            Open();

            Assert.Equal("Device Paring", form.Text);
            Assert.Equal("BroadlinkProv", Find<Label>("NetName").Text);
            Assert.True(Enabled("WiFiConnect"));
            var modes = (List<WifiSecurityMode>)Find<ComboBox>("SecMode").DataSource;
            Assert.Equal(new[] { "None 0", "WEP 1", "WPA1 2", "WPA2 3", "WPA1/2 4" },
                modes.Select(mode => mode.ModeName + " " + mode.ModeId));

            // BroadlinkProv is dropped from the radio list before rescanning, so the form must
            // report it missing and disable connecting.
            File.WriteAllLines(accessPointsFile, new[] { "HomeNetwork,72", "Neighbour,35" });
            Click("Rescan");

            Assert.Equal("Broadlinl AP not Found", Find<Label>("NetName").Text);
            Assert.False(Enabled("WiFiConnect"));
            Assert.False(Enabled("Disonnect"));
        }

        [Fact]
        public void ConnectEnablesPairingAndListsAccessPointsStrongestFirst()
        {
            OpenConnected();

            Assert.Equal("Connected", Find<Label>("NetStat").Text);
            Assert.True(Enabled("paringpanel"));
            Assert.True(Enabled("Disonnect"));
            Assert.False(Enabled("WiFiConnect"));
            Assert.False(Enabled("Rescan"));
            var networks = Find<ComboBox>("WifiNetworks");
            Assert.Equal(new[] { "BroadlinkProv", "HomeNetwork", "Neighbour" },
                networks.Items.Cast<object>().Select(networks.GetItemText));
        }

        [Fact]
        public void DisconnectDisablesPairing()
        {
            OpenConnected();
            Click("Disonnect");
            // Disconnect reports its status change on a worker thread, hence the wait.
            WaitFor(() => !Enabled("paringpanel"));

            Assert.Equal("Disconnected", Find<Label>("NetStat").Text);
            Assert.False(Enabled("paringpanel"));
            Assert.True(Enabled("WiFiConnect"));
            Assert.True(Enabled("Rescan"));
        }

        [Fact]
        public void PairShowsDeviceMacAndSendsSetupPacketToDevice()
        {
            FakeArp("  127.0.0.1             34-ea-34-aa-bb-cc     dynamic");
            OpenConnected();
            Find<ComboBox>("WifiNetworks").SelectedValue = "HomeNetwork";
            Find<TextBox>("WifiPass").Text = "secret42";
            // 3 is the WPA2 id from GetList, and it must appear as packet byte 0x86.
            Find<ComboBox>("SecMode").SelectedValue = 3;

            // Binding loopback port 80 plays the device. The 5-second timeout turns a missing
            // packet into a SocketException instead of a hang.
            using (var device = new UdpClient(new IPEndPoint(IPAddress.Loopback, 80)))
            {
                device.Client.ReceiveTimeout = 5000;
                Click("Pair");
                var sender = new IPEndPoint(IPAddress.Any, 0);
                byte[] packet = device.Receive(ref sender);

                Assert.Equal("34:EA:34:AA:BB:CC", Find<TextBox>("MacAddress").Text);
                Assert.Equal(0x88, packet.Length);
                Assert.Equal(0x14, packet[0x26]);
                Assert.Equal("HomeNetwork", Encoding.ASCII.GetString(packet, 0x44, 11));
                Assert.Equal("secret42", Encoding.ASCII.GetString(packet, 0x64, 8));
                // 11 and 8 are the byte lengths of HomeNetwork and secret42, and 3 is the security
                // mode.
                Assert.Equal(new byte[] { 11, 8, 3 }, packet.Skip(0x84).Take(3));
                // Recomputes the checksum with the two checksum bytes counted as zero, the same
                // way SetupAsync sums before writing them.
                int checksum = (0xBEAF + packet.Select((b, i) => i == 0x20 || i == 0x21 ? 0 : b).Sum()) & 0xFFFF;
                Assert.Equal(checksum, packet[0x20] | packet[0x21] << 8);
            }
            // Thirty-three ASCII characters are one byte over the cap. The check throws inside an
            // async method, so it surfaces as a faulted task, and GetResult rethrows the
            // ArgumentException itself.
            Assert.Throws<ArgumentException>(() => Task.Run(() => BroadlinkDevice.SetupAsync(new string('n', 33), "secret42", 3)).GetAwaiter().GetResult());
            Assert.Throws<ArgumentException>(() => Task.Run(() => BroadlinkDevice.SetupAsync("HomeNetwork", new string('p', 33), 3)).GetAwaiter().GetResult());
        }

        [Fact]
        public void ArpTableLinesOfWindowsAndLinuxAreFound_MissingDeviceGivesEmptyMac()
        {
            FakeArp("Interface: 10.0.0.2 --- 0x4\n" +
                    "  10.0.0.5              34-ea-34-aa-bb-cc     dynamic\n" +
                    "? (10.0.0.7) at 34:ea:34:11:22:33 [ether] on eth0");

            Assert.Equal("34-ea-34-aa-bb-cc", IPInfo.GetMacInfo("10.0.0.5").MacAddress);
            Assert.Equal("34:ea:34:11:22:33", IPInfo.GetMacInfo("10.0.0.7").MacAddress);
            // MAC lookups ignore separators and case in both the query and the table.
            Assert.Equal("10.0.0.5", IPInfo.GetIPInfo("34:EA:34:AA:BB:CC").IPAddress);
            Assert.Equal("10.0.0.7", IPInfo.GetIPInfo("34-EA-34-11-22-33").IPAddress);
            Assert.Null(IPInfo.GetMacInfo("10.0.0.2"));
            Assert.Null(IPInfo.GetIPInfo("00:11:22:33:44:55"));

            OpenConnected();
            // A stale value shows that Pair clears the box when no ARP line matches.
            Find<TextBox>("MacAddress").Text = "stale";
            Click("Pair");
            Assert.Equal("", Find<TextBox>("MacAddress").Text);
        }

        [Fact]
        public void AddToDevicesListAppendsToDevicesJson()
        {
            Open();
            // Two saves in a row check that the second appends to the file instead of replacing
            // it.
            foreach (var device in new[] { new[] { "10.0.0.5", "34:EA:34:AA:BB:CC", "Lounge" }, new[] { "10.0.0.7", "34:EA:34:11:22:33", "Kitchen" } })
            {
                Find<TextBox>("IpAddress").Text = device[0];
                Find<TextBox>("MacAddress").Text = device[1];
                Find<TextBox>("Prefix").Text = device[2];
                Click("SaveNewDevice");
            }

            var devices = JArray.Parse(File.ReadAllText(Path.Combine(folder, "Broadlink", "Devices.json")));
            Assert.Equal(new[] { "10.0.0.5 34:EA:34:AA:BB:CC Lounge", "10.0.0.7 34:EA:34:11:22:33 Kitchen" },
                devices.Select(d => d["IpAddress"] + " " + d["MacAddress"] + " " + d["Prefix"]));
        }
    }
}
