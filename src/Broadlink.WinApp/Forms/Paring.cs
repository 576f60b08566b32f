/*
 * A Windows Forms dialog that pairs a device over Wi-Fi and records it in a JSON device list. On
 * load it scans for an access point named BroadlinkProv, and connecting to it enables the pairing
 * panel, whose network list is filled from that same scan. Pair looks up a MAC for the configured
 * DeviceAddress and then sends the chosen network name, password and security mode id to the
 * device setup call. Status events and the connect callback update controls through name-based
 * helpers that marshal onto the UI thread when needed. The save button appends the typed MAC, IP
 * and prefix to Devices.json.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Windows.Forms;
using Broadlink.NET;
using SimpleWifi;

namespace Broadlink.WinApp.Forms
{
    public class Paring : Form
    {
        /// <summary>
        /// Set by Scan and read again by OnConnectedComplete, so the network list shows the result
        /// of the most recent scan.
        /// </summary>
        IEnumerable<AccessPoint> accessPoints;
        AccessPoint SelectedAccessPoint;
        string mac;
        private Button WiFiConnect;
        private Label NetworkLabel;
        private Label NetName;
        private Label label1;
        private Label NetStat;
        private Button Disonnect;
        private Button Rescan;
        private Panel paringpanel;
        private Label label3;
        private Label label2;
        private Label WifiLabel;
        private TextBox WifiPass;
        private ComboBox WifiNetworks;
        private Button Pair;
        private ComboBox SecMode;
        private Button SaveNewDevice;
        private TextBox Prefix;
        private Label label4;
        private TextBox IpAddress;
        private Label IpAddressLabel;
        private TextBox MacAddress;
        private Label MacAddressLabel;
        Wifi wifi = new Wifi();
        /// <summary>
        /// The per-user application data folder plus Broadlink, created by the constructor if it is
        /// missing, so that the save handler can write Devices.json there.
        /// </summary>
        string DataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Broadlink");
        private IContainer components = null;

        public Paring()
        {
            InitializeComponent();
            wifi.ConnectionStatusChanged += wifi_ConnectionStatusChanged;
            if (!Directory.Exists(DataFolder))
                Directory.CreateDirectory(DataFolder);
        }

        /// <summary>
        /// The event may arrive off the UI thread, so every change goes through the helpers that
        /// check InvokeRequired. When connected, Disconnect and the pairing panel are enabled and
        /// Connect and Rescan are disabled. Any other status reverses all four.
        /// </summary>
        private void wifi_ConnectionStatusChanged(object sender, WifiStatusEventArgs e)
        {
            if (e.NewStatus == WifiStatus.Connected)
            {
                setColor("NetStat", Color.Green);
                updateText("NetStat", "Connected");
                setState("Disonnect", true);
                setState("WiFiConnect", false);
                setState("Rescan", false);
                setState("paringpanel", true);
            }
            else
            {
                updateText("NetStat", "Disconnected");
                setColor("NetStat", Color.Red);
                updateText("NetStat", "Disconnected");
                setState("Disonnect", false);
                setState("WiFiConnect", true);
                setState("Rescan", true);
                setState("paringpanel", false);
            }
        }

        private void WiFiConnect_Click(object sender, EventArgs e)
        {
            Connect(SelectedAccessPoint);
        }

        /// <summary>
        /// The results are sorted strongest first, so the first access point named BroadlinkProv is
        /// chosen and the method returns true at once. If the list is empty, no control is changed
        /// and the method returns false. Any exception also returns false.
        /// </summary>
        private bool Scan()
        {
            try
            {
                // OrderByDescending is deferred, so each later ToList re-sorts the same result
                // from GetAccessPoints.
                accessPoints = wifi.GetAccessPoints().OrderByDescending(ap => ap.SignalStrength);
                foreach (var accessPoint in accessPoints.ToList())
                {
                    if (accessPoint.Name == "BroadlinkProv")
                    {
                        SelectedAccessPoint = accessPoint;
                        WiFiConnect.Enabled = true;
                        NetName.Text = SelectedAccessPoint.Name;
                        WiFiConnect.Enabled = true;
                        return true;
                    }
                    WiFiConnect.Enabled = false;
                    NetName.Text = "Broadlinl AP not Found";
                    WiFiConnect.Enabled = false;
                    Disonnect.Enabled = false;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The AuthRequest is built from the access point alone, with no password set. The outcome
        /// arrives later in OnConnectedComplete rather than as a return value.
        /// </summary>
        private void Connect(AccessPoint accessPoint)
        {
            AuthRequest authRequest = new AuthRequest(accessPoint);
            bool overwrite = false;
            accessPoint.ConnectAsync(authRequest, overwrite, OnConnectedComplete);
        }

        /// <summary>
        /// Both DisplayMember and ValueMember are set to Name, so SelectedValue is the network name
        /// string that Pair_Click passes on. A failed connect changes nothing here, and the status
        /// event handler manages the buttons.
        /// </summary>
        private void OnConnectedComplete(bool success)
        {
            if (success)
            {
                setState("paringpanel", true);
                this.Invoke(new MethodInvoker(delegate { WifiNetworks.DataSource = accessPoints.ToList(); }));
                SetDisplayMember("Name");
                SetValueMember("Name");
            }
        }

        /// <summary>
        /// SecMode is bound so that its SelectedValue is a ModeId, which Pair_Click converts to an
        /// int. Exceptions from the scan or the binding are swallowed, so the form still opens.
        /// </summary>
        private void Paring_Load(object sender, EventArgs e)
        {
            try
            {
                Scan();

                SecMode.DataSource = (new WifiSecurityMode()).GetList();
                SecMode.DisplayMember = "ModeName";
                SecMode.ValueMember = "ModeId";
            }
            catch
            {
            }
        }

        private void NetworkLabel_Click(object sender, EventArgs e)
        {

        }

        private void Disonnect_Click(object sender, EventArgs e)
        {
            wifi.Disconnect();
        }

        private void Rescan_Click(object sender, EventArgs e)
        {
            Scan();
        }

        /// <summary>
        /// Controls.Find searches recursively, so controls inside paringpanel are found as well.
        /// The name must match a control's Name property exactly, or indexing [0] throws.
        /// </summary>
        private void updateText(string controlName, string Text)
        {
            if (this.InvokeRequired)
                this.Invoke(new MethodInvoker(delegate { Controls.Find(controlName, true)[0].Text = Text; }));
            else
                Controls.Find(controlName, true)[0].Text = Text;
        }
        private void setColor(string controlName, Color color)
        {
            if (this.InvokeRequired)
                this.Invoke(new MethodInvoker(delegate { Controls.Find(controlName, true)[0].ForeColor = color; }));
            else
                Controls.Find(controlName, true)[0].ForeColor = color;
        }
        private void setState(string controlName, bool Status)
        {
            if (this.InvokeRequired)
                this.Invoke(new MethodInvoker(delegate { Controls.Find(controlName, true)[0].Enabled = Status; }));
            else
                Controls.Find(controlName, true)[0].Enabled = Status;
        }
        private void SetDisplayMember(string Name)
        {
            if (this.InvokeRequired)
                this.Invoke(new MethodInvoker(delegate { WifiNetworks.DisplayMember = Name; }));
            else
                WifiNetworks.DisplayMember = Name;
        }
        private void SetValueMember(string Name)
        {
            if (this.InvokeRequired)
                this.Invoke(new MethodInvoker(delegate { WifiNetworks.ValueMember = Name; }));
            else
                WifiNetworks.ValueMember = Name;
        }

        /// <summary>
        /// The MAC is written to the MacAddress box before setup, so it can later be saved.
        /// SelectedValue is null until OnConnectedComplete has bound the list, and ToString would
        /// then throw. Because this is async void, an exception from SetupAsync surfaces on the UI
        /// thread.
        /// </summary>
        private async void Pair_Click(object sender, EventArgs e)
        {
            mac = GetMacAddress();
            updateText("MacAddress", mac);
            await BroadlinkDevice.SetupAsync(this.WifiNetworks.SelectedValue.ToString(), WifiPass.Text, Convert.ToInt32(SecMode.SelectedValue));
        }

        /// <summary>
        /// The MAC is looked up for the DeviceAddress app setting, and an empty string is returned
        /// if no match is found.
        /// </summary>
        private string GetMacAddress()
        {
            using (var client = new UdpClient(AddressFamily.InterNetwork))
            {
                client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
                client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);

                foreach (var network in Network.GetNetworks())
                {
                }

                IPInfo info = IPInfo.GetMacInfo(ConfigurationManager.AppSettings["DeviceAddress"]);
                if (info == null)
                {
                    return "";
                }

                // Normalises dashes to colons in upper case, so for example aa-bb-cc-01-02-03
                // becomes AA:BB:CC:01:02:03.
                return info.MacAddress.Replace('-', ':').ToUpperInvariant();
            }
        }

        private string GetIpAddress(string MacAddress)
        {
            using (var client = new UdpClient(AddressFamily.InterNetwork))
            {
                client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
                client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);

                foreach (var network in Network.GetNetworks())
                {
                }

                IPInfo info = IPInfo.GetIPInfo(MacAddress);
                if (info == null)
                {
                    return "";
                }

                return info.IPAddress;
            }
        }

        private void SaveNewDevice_Click(object sender, EventArgs e)
        {
            List<Device> devices;
            string devicesFilePath = Path.Combine(DataFolder, "Devices.json");
            if (File.Exists(devicesFilePath))
                devices = File.ReadAllText(devicesFilePath).FromJson<List<Device>>(false, null);
            else
                devices = new List<Device>();
            devices.Add(new Device { IpAddress = IpAddress.Text, MacAddress = MacAddress.Text, Prefix = Prefix.Text });
            File.WriteAllText(devicesFilePath, devices.ToJson(false, null));
        }

        /// <summary>
        /// The Add to Devices List button is wired to this handler. It reads the whole Devices.json
        /// file, appends one entry, and rewrites the file, so the list grows by one on each click.
        /// A missing file starts a new list.
        /// </summary>
        private void SaveNewDevice_Click_1(object sender, EventArgs e)
        {
            List<Device> devices;
            string devicesFilePath = Path.Combine(DataFolder, "Devices.json");
            if (File.Exists(devicesFilePath))
                devices = File.ReadAllText(devicesFilePath).FromJson<List<Device>>(false, null);
            else
                devices = new List<Device>();
            // The text box values are stored exactly as typed, and saving the same device twice
            // stores two entries.
            devices.Add(new Device { IpAddress = IpAddress.Text, MacAddress = MacAddress.Text, Prefix = Prefix.Text });
            File.WriteAllText(devicesFilePath, devices.ToJson(false, null));
        }

        /// <summary>
        /// Standard designer disposal: the components container is released only on explicit
        /// disposal, and the base class then disposes the child controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout. WiFiConnect, Disonnect and paringpanel start disabled and are enabled
        /// by Scan and by the status handler. Control Name values here are the strings the
        /// name-based helpers look up.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(Paring));
            this.WiFiConnect = new Button();
            this.NetworkLabel = new Label();
            this.NetName = new Label();
            this.label1 = new Label();
            this.NetStat = new Label();
            this.Disonnect = new Button();
            this.Rescan = new Button();
            this.paringpanel = new Panel();
            this.SecMode = new ComboBox();
            this.WifiPass = new TextBox();
            this.WifiNetworks = new ComboBox();
            this.Pair = new Button();
            this.label3 = new Label();
            this.label2 = new Label();
            this.WifiLabel = new Label();
            this.SaveNewDevice = new Button();
            this.Prefix = new TextBox();
            this.label4 = new Label();
            this.IpAddress = new TextBox();
            this.IpAddressLabel = new Label();
            this.MacAddress = new TextBox();
            this.MacAddressLabel = new Label();
            this.paringpanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // WiFiConnect
            // 
            this.WiFiConnect.Enabled = false;
            this.WiFiConnect.Location = new Point(32, 112);
            this.WiFiConnect.Name = "WiFiConnect";
            this.WiFiConnect.Size = new Size(75, 23);
            this.WiFiConnect.TabIndex = 2;
            this.WiFiConnect.Text = "Connect";
            this.WiFiConnect.UseVisualStyleBackColor = true;
            this.WiFiConnect.Click += new EventHandler(this.WiFiConnect_Click);
            // 
            // NetworkLabel
            // 
            this.NetworkLabel.AutoSize = true;
            this.NetworkLabel.Location = new Point(29, 31);
            this.NetworkLabel.Name = "NetworkLabel";
            this.NetworkLabel.Size = new Size(78, 13);
            this.NetworkLabel.TabIndex = 3;
            this.NetworkLabel.Text = "Network Name";
            this.NetworkLabel.Click += new EventHandler(this.NetworkLabel_Click);
            // 
            // NetName
            // 
            this.NetName.AutoSize = true;
            this.NetName.Location = new Point(113, 31);
            this.NetName.Name = "NetName";
            this.NetName.Size = new Size(0, 13);
            this.NetName.TabIndex = 4;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(29, 70);
            this.label1.Name = "label1";
            this.label1.Size = new Size(80, 13);
            this.label1.TabIndex = 5;
            this.label1.Text = "Network Status";
            // 
            // NetStat
            // 
            this.NetStat.AutoSize = true;
            this.NetStat.ForeColor = Color.Red;
            this.NetStat.Location = new Point(115, 70);
            this.NetStat.Name = "NetStat";
            this.NetStat.Size = new Size(0, 13);
            this.NetStat.TabIndex = 6;
            // 
            // Disonnect
            // 
            this.Disonnect.Enabled = false;
            this.Disonnect.Location = new Point(118, 112);
            this.Disonnect.Name = "Disonnect";
            this.Disonnect.Size = new Size(77, 23);
            this.Disonnect.TabIndex = 7;
            this.Disonnect.Text = "Disonnect";
            this.Disonnect.UseVisualStyleBackColor = true;
            this.Disonnect.Click += new EventHandler(this.Disonnect_Click);
            // 
            // Rescan
            // 
            this.Rescan.Location = new Point(201, 112);
            this.Rescan.Name = "Rescan";
            this.Rescan.Size = new Size(77, 23);
            this.Rescan.TabIndex = 8;
            this.Rescan.Text = "Rescan Wifi";
            this.Rescan.UseVisualStyleBackColor = true;
            this.Rescan.Click += new EventHandler(this.Rescan_Click);
            // 
            // paringpanel
            // 
            this.paringpanel.Controls.Add(this.SecMode);
            this.paringpanel.Controls.Add(this.WifiPass);
            this.paringpanel.Controls.Add(this.WifiNetworks);
            this.paringpanel.Controls.Add(this.Pair);
            this.paringpanel.Controls.Add(this.label3);
            this.paringpanel.Controls.Add(this.label2);
            this.paringpanel.Controls.Add(this.WifiLabel);
            this.paringpanel.Enabled = false;
            this.paringpanel.Location = new Point(12, 186);
            this.paringpanel.Name = "paringpanel";
            this.paringpanel.Size = new Size(411, 177);
            this.paringpanel.TabIndex = 9;
            // 
            // SecMode
            // 
            this.SecMode.FormattingEnabled = true;
            this.SecMode.Location = new Point(107, 68);
            this.SecMode.Name = "SecMode";
            this.SecMode.Size = new Size(258, 21);
            this.SecMode.TabIndex = 11;
            // 
            // WifiPass
            // 
            this.WifiPass.Location = new Point(104, 103);
            this.WifiPass.Name = "WifiPass";
            this.WifiPass.PasswordChar = '*';
            this.WifiPass.Size = new Size(261, 20);
            this.WifiPass.TabIndex = 6;
            // 
            // WifiNetworks
            // 
            this.WifiNetworks.FormattingEnabled = true;
            this.WifiNetworks.Location = new Point(104, 29);
            this.WifiNetworks.Name = "WifiNetworks";
            this.WifiNetworks.Size = new Size(261, 21);
            this.WifiNetworks.TabIndex = 4;
            // 
            // Pair
            // 
            this.Pair.Location = new Point(189, 142);
            this.Pair.Name = "Pair";
            this.Pair.Size = new Size(75, 23);
            this.Pair.TabIndex = 3;
            this.Pair.Text = "Pair";
            this.Pair.UseVisualStyleBackColor = true;
            this.Pair.Click += new EventHandler(this.Pair_Click);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new Point(22, 106);
            this.label3.Name = "label3";
            this.label3.Size = new Size(77, 13);
            this.label3.TabIndex = 2;
            this.label3.Text = "Wifi Password:";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new Point(22, 70);
            this.label2.Name = "label2";
            this.label2.Size = new Size(78, 13);
            this.label2.TabIndex = 1;
            this.label2.Text = "Security Mode:";
            // 
            // WifiLabel
            // 
            this.WifiLabel.AutoSize = true;
            this.WifiLabel.Location = new Point(22, 32);
            this.WifiLabel.Name = "WifiLabel";
            this.WifiLabel.Size = new Size(71, 13);
            this.WifiLabel.TabIndex = 0;
            this.WifiLabel.Text = "Wifi Network:";
            // 
            // SaveNewDevice
            // 
            this.SaveNewDevice.Location = new Point(116, 507);
            this.SaveNewDevice.Name = "SaveNewDevice";
            this.SaveNewDevice.Size = new Size(261, 23);
            this.SaveNewDevice.TabIndex = 21;
            this.SaveNewDevice.Text = "Add to Devices List";
            this.SaveNewDevice.UseVisualStyleBackColor = true;
            this.SaveNewDevice.Click += new EventHandler(this.SaveNewDevice_Click_1);
            // 
            // Prefix
            // 
            this.Prefix.Location = new Point(116, 469);
            this.Prefix.Name = "Prefix";
            this.Prefix.Size = new Size(261, 20);
            this.Prefix.TabIndex = 20;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new Point(34, 473);
            this.label4.Name = "label4";
            this.label4.Size = new Size(78, 13);
            this.label4.TabIndex = 19;
            this.label4.Text = "Deviane Name";
            // 
            // IpAddress
            // 
            this.IpAddress.Location = new Point(116, 428);
            this.IpAddress.Name = "IpAddress";
            this.IpAddress.Size = new Size(261, 20);
            this.IpAddress.TabIndex = 18;
            // 
            // IpAddressLabel
            // 
            this.IpAddressLabel.AutoSize = true;
            this.IpAddressLabel.Location = new Point(34, 432);
            this.IpAddressLabel.Name = "IpAddressLabel";
            this.IpAddressLabel.Size = new Size(57, 13);
            this.IpAddressLabel.TabIndex = 17;
            this.IpAddressLabel.Text = "Ip Address";
            // 
            // MacAddress
            // 
            this.MacAddress.Location = new Point(116, 391);
            this.MacAddress.Name = "MacAddress";
            this.MacAddress.Size = new Size(261, 20);
            this.MacAddress.TabIndex = 16;
            // 
            // MacAddressLabel
            // 
            this.MacAddressLabel.AutoSize = true;
            this.MacAddressLabel.Location = new Point(34, 395);
            this.MacAddressLabel.Name = "MacAddressLabel";
            this.MacAddressLabel.Size = new Size(66, 13);
            this.MacAddressLabel.TabIndex = 15;
            this.MacAddressLabel.Text = "MacAddress";
            // 
            // Paring
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(435, 542);
            this.Controls.Add(this.SaveNewDevice);
            this.Controls.Add(this.Prefix);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.IpAddress);
            this.Controls.Add(this.IpAddressLabel);
            this.Controls.Add(this.MacAddress);
            this.Controls.Add(this.MacAddressLabel);
            this.Controls.Add(this.paringpanel);
            this.Controls.Add(this.Rescan);
            this.Controls.Add(this.Disonnect);
            this.Controls.Add(this.NetStat);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.NetName);
            this.Controls.Add(this.NetworkLabel);
            this.Controls.Add(this.WiFiConnect);
            this.Icon = (Icon)resources.GetObject("$this.Icon");
            this.Name = "Paring";
            this.Text = "Device Paring";
            this.Load += new EventHandler(this.Paring_Load);
            this.paringpanel.ResumeLayout(false);
            this.paringpanel.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
