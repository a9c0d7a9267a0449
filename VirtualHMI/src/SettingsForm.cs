namespace VirtualHMI
{
    using System;
    using System.Collections.Generic;
    using System.Windows.Forms;
    using BACnet;
    using Communication;

    /// <summary>
    /// The connection settings: one control for each CurrentConfiguration field that
    /// Connection.ComOpen reads, and the BACnet/IP devices found with Find. OK saves them to
    /// Communication.cnf; ComOpen talks to the first marked device.
    /// </summary>
    public class SettingsForm : Form
    {
        private TableLayoutPanel tableLayoutPanel;
        private ComboBox comboBoxComMode;
        private ComboBox comboBoxSerialPort;
        private ComboBox comboBoxSerialSpeed;
        private NumericUpDown numericUpDownSerialTimeout;
        private NumericUpDown numericUpDownDeviceAddr;
        private ComboBox comboBoxTcpUdpMode;
        private CheckBox checkBoxEncapsulation;
        private ComboBox comboBoxLocalAddr;
        private TextBox textBoxRemoteAddr;
        private NumericUpDown numericUpDownTcpUdpPort;
        private NumericUpDown numericUpDownTcpUdpTimeout;
        private NumericUpDown numericUpDownBACnetPort;
        private NumericUpDown numericUpDownBACnetTimeout;
        private TextBox textBoxBroadcastIPs;
        private ListView listViewDevices;
        private Button buttonFind;
        private Button buttonOK;
        private Button buttonCancel;

        private List<DeviceCom> devices;

        /// <summary>
        /// Every control is filled from Configuration.Current. NumericUpDown.Value throws
        /// ArgumentOutOfRangeException outside its range, so stored timeouts must lie in 0..60000,
        /// ports in 0..65535 and the device address in 0..255.
        /// </summary>
        public SettingsForm()
        {
            this.InitializeComponent();
            Communication.CurrentConfiguration c = Communication.Configuration.Current;
            comboBoxComMode.Items.AddRange(Enum.GetNames(typeof(ComModeType)));
            // The index stands for the enum value, here and in ReadControls. This holds only while
            // ComModeType values run 0, 1, 2… without gaps, since GetNames lists the names by
            // value. The same applies to TCPUDPModeType.
            comboBoxComMode.SelectedIndex = (int)c.ComMode;
            comboBoxSerialPort.Items.AddRange(Connection.GetAvailablePorts());
            comboBoxSerialPort.Items.Add("COMx (autodetect)");
            comboBoxSerialPort.Items.Add("USB");
            // Text is set rather than SelectedIndex, so a stored port that is not in the list is
            // still shown and kept.
            comboBoxSerialPort.Text = c.SerialPort;
            comboBoxSerialSpeed.Items.AddRange(BoudrateConst.BoudrateName);
            comboBoxSerialSpeed.SelectedIndex = c.SerialSpeed;
            numericUpDownSerialTimeout.Value = c.SerialTimeout;
            numericUpDownDeviceAddr.Value = c.DeviceAddr;
            comboBoxTcpUdpMode.Items.AddRange(Enum.GetNames(typeof(TCPUDPModeType)));
            comboBoxTcpUdpMode.SelectedIndex = (int)c.TcpUdpMode;
            checkBoxEncapsulation.Checked = c.Encapsulation;
            foreach (Connection.EthernetHardware eh in Connection.GetEthernetHardware())
                comboBoxLocalAddr.Items.Add(eh.IPaddrress);
            comboBoxLocalAddr.Text = c.LocalAddr;
            textBoxRemoteAddr.Text = c.RemoteAddr;
            numericUpDownTcpUdpPort.Value = c.TcpUdpPort;
            numericUpDownTcpUdpTimeout.Value = c.TcpUdpTimeout;
            numericUpDownBACnetPort.Value = c.BACnetPort;
            numericUpDownBACnetTimeout.Value = c.BACnetTimeout;
            // Joined with ", " and split on commas and spaces in ReadControls, so the list
            // survives the round trip.
            textBoxBroadcastIPs.Text = String.Join(", ", c.BroadcastIPs);
            devices = new List<DeviceCom>();
            if (c.Devices != null)
                devices.AddRange(c.Devices);
            ShowDevices();
        }

        /// <summary>
        /// The settings as the controls hold them; the fields the dialog does not show are kept.
        /// </summary>
        private Communication.CurrentConfiguration ReadControls()
        {
            // Fields that have no control here are copied, so saving does not clear them.
            Communication.CurrentConfiguration old = Communication.Configuration.Current;
            Communication.CurrentConfiguration c = new Communication.CurrentConfiguration();
            c.LastSerialPort = old.LastSerialPort;
            c.ShowPassSigns = old.ShowPassSigns;
            c.SoftPassProt = old.SoftPassProt;
            c.SoftPassword = old.SoftPassword;
            c.ComMode = (ComModeType)comboBoxComMode.SelectedIndex;
            c.SerialPort = comboBoxSerialPort.Text;
            c.SerialSpeed = (byte)comboBoxSerialSpeed.SelectedIndex;
            c.SerialTimeout = (int)numericUpDownSerialTimeout.Value;
            c.DeviceAddr = (byte)numericUpDownDeviceAddr.Value;
            c.TcpUdpMode = (TCPUDPModeType)comboBoxTcpUdpMode.SelectedIndex;
            c.Encapsulation = checkBoxEncapsulation.Checked;
            c.LocalAddr = comboBoxLocalAddr.Text;
            c.RemoteAddr = textBoxRemoteAddr.Text;
            c.TcpUdpPort = (int)numericUpDownTcpUdpPort.Value;
            c.TcpUdpTimeout = (int)numericUpDownTcpUdpTimeout.Value;
            c.BACnetPort = (int)numericUpDownBACnetPort.Value;
            c.BACnetTimeout = (int)numericUpDownBACnetTimeout.Value;
            c.BroadcastIPs = textBoxBroadcastIPs.Text.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // An empty list is stored as null; the constructor accepts both.
            c.Devices = devices.Count > 0 ? devices.ToArray() : null;
            return c;
        }

        private void ShowDevices()
        {
            listViewDevices.Items.Clear();
            foreach (DeviceCom d in devices)
            {
                ListViewItem item = new ListViewItem(new string[] { d.Name, d.Firmware, d.Model, d.Software,
                    d.Description, d.Instance.ToString(), d.IP });
                item.Checked = d.Marked;
                listViewDevices.Items.Add(item);
            }
        }

        private void listViewDevices_ItemChecked(object sender, ItemCheckedEventArgs e)
        {
            // The row index equals the devices index because ShowDevices rebuilds the rows from
            // devices in the same order.
            devices[e.Item.Index].Marked = e.Item.Checked;
        }

        /// <summary>
        /// Opens the BACnet/IP link with the dialog's settings, sends a Who-Is to each broadcast
        /// address, gathers the I-Am answers until the BACnet timeout and reads each device's texts.
        /// </summary>
        private void buttonFind_Click(object sender, EventArgs e)
        {
            // ComOpen reads Configuration.Current, so the dialog's values are put there for the
            // search, forced to BACnet/IP. The finally block restores the saved object, so Find
            // alone changes no stored setting.
            Communication.CurrentConfiguration saved = Communication.Configuration.Current;
            Communication.Configuration.Current = ReadControls();
            Communication.Configuration.Current.ComMode = ComModeType.BACnetIP;
            int timeout = Communication.Configuration.Current.BACnetTimeout;
            Cursor = Cursors.WaitCursor;
            try
            {
                Connection.ComOpen(false);
                byte[] pdu = new byte[1500];
                int l = BACnetDeviceObject.EncodeWhoIs(ref pdu);
                foreach (string ip in Communication.Configuration.Current.BroadcastIPs)
                    Connection.BACnetSendPDU(ip, pdu, l);

                List<DeviceCom> found = new List<DeviceCom>();
                int start = Environment.TickCount;
                // Subtracting TickCount values stays correct when the counter wraps past
                // int.MaxValue.
                while (Environment.TickCount - start < timeout)
                {
                    string ip = "";
                    uint instance = 0;
                    BACNET_ADDRESS address = new BACNET_ADDRESS();
                    l = Connection.BACnetReceivePDU(ref pdu, ref ip);
                    // A device that answers on several broadcast addresses is listed once, by
                    // instance.
                    if (l > 0 && BACnetDeviceObject.DecodeIAm(pdu, l, ref instance, ref address)
                        && !found.Exists(d => d.Instance == instance))
                        found.Add(new DeviceCom(false, instance, null, null, null, null, null, address, ip));
                }

                // Each ReadProperty gets a new invoke id. The byte wraps from 255 to 0 after 256
                // requests.
                byte invokeId = 0;
                byte[] properties = { BACnetDeviceObject.PROP_OBJECT_NAME, BACnetDeviceObject.PROP_FIRMWARE_REVISION,
                    BACnetDeviceObject.PROP_MODEL_NAME, BACnetDeviceObject.PROP_APPLICATION_SOFTWARE_VERSION,
                    BACnetDeviceObject.PROP_DESCRIPTION };
                foreach (DeviceCom f in found)
                {
                    string[] texts = new string[properties.Length];
                    for (int i = 0; i < properties.Length; i++)
                    {
                        invokeId++;
                        l = BACnetDeviceObject.EncodeReadProperty(f.Address, f.Instance, properties[i], invokeId, ref pdu);
                        Connection.BACnetSendPDU(f.IP, pdu, l);
                        start = Environment.TickCount;
                        string ip = "";
                        // Waits until the text decodes, the receive returns nothing, or the
                        // timeout passes. A property with no answer stays null.
                        do
                        {
                            l = Connection.BACnetReceivePDU(ref pdu, ref ip);
                            if (l > 0)
                                texts[i] = BACnetDeviceObject.DecodeReadPropertyString(pdu, l, invokeId);
                        } while (texts[i] == null && l > 0 && Environment.TickCount - start < timeout);
                    }
                    // Known devices are updated in place so their mark is kept; new ones start
                    // unmarked.
                    DeviceCom known = devices.Find(d => d.Instance == f.Instance);
                    if (known != null)
                        known.Update(texts[0], texts[1], texts[2], texts[3], texts[4]);
                    else
                        devices.Add(new DeviceCom(false, f.Instance, texts[0], texts[1], texts[2], texts[3], texts[4], f.Address, f.IP));
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Text);
            }
            finally
            {
                Connection.Close();
                Communication.Configuration.Current = saved;
                Cursor = Cursors.Default;
            }
            // Runs after finally, so devices found before an exception are shown too.
            ShowDevices();
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            // writeConfiguration saves Current, so Current must be set first.
            Communication.Configuration.Current = ReadControls();
            Communication.Configuration.writeConfiguration("Communication.cnf");
            DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// With two columns the panel fills row by row: the label lands in column 0 and the control
        /// in column 1. Adding them in another order shifts every row.
        /// </summary>
        private void AddRow(string text, Control control)
        {
            Label label = new Label();
            label.Text = text;
            label.AutoSize = true;
            label.Anchor = AnchorStyles.Left;
            control.Dock = DockStyle.Fill;
            this.tableLayoutPanel.Controls.Add(label);
            this.tableLayoutPanel.Controls.Add(control);
        }

        /// <summary>
        /// Docking runs from the last added control to the first. The table takes the top, the
        /// buttons stack at the bottom, and the list, added first, fills what is left.
        /// </summary>
        private void InitializeComponent()
        {
            this.tableLayoutPanel = new System.Windows.Forms.TableLayoutPanel();
            this.comboBoxComMode = new System.Windows.Forms.ComboBox();
            this.comboBoxSerialPort = new System.Windows.Forms.ComboBox();
            this.comboBoxSerialSpeed = new System.Windows.Forms.ComboBox();
            this.numericUpDownSerialTimeout = new System.Windows.Forms.NumericUpDown();
            this.numericUpDownDeviceAddr = new System.Windows.Forms.NumericUpDown();
            this.comboBoxTcpUdpMode = new System.Windows.Forms.ComboBox();
            this.checkBoxEncapsulation = new System.Windows.Forms.CheckBox();
            this.comboBoxLocalAddr = new System.Windows.Forms.ComboBox();
            this.textBoxRemoteAddr = new System.Windows.Forms.TextBox();
            this.numericUpDownTcpUdpPort = new System.Windows.Forms.NumericUpDown();
            this.numericUpDownTcpUdpTimeout = new System.Windows.Forms.NumericUpDown();
            this.numericUpDownBACnetPort = new System.Windows.Forms.NumericUpDown();
            this.numericUpDownBACnetTimeout = new System.Windows.Forms.NumericUpDown();
            this.textBoxBroadcastIPs = new System.Windows.Forms.TextBox();
            this.listViewDevices = new System.Windows.Forms.ListView();
            this.buttonFind = new System.Windows.Forms.Button();
            this.buttonOK = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // tableLayoutPanel
            // 
            this.tableLayoutPanel.AutoSize = true;
            this.tableLayoutPanel.ColumnCount = 2;
            this.tableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 130F));
            this.tableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel.Dock = System.Windows.Forms.DockStyle.Top;
            this.tableLayoutPanel.Name = "tableLayoutPanel";
            this.comboBoxComMode.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxComMode.Name = "comboBoxComMode";
            this.comboBoxSerialPort.Name = "comboBoxSerialPort";
            this.comboBoxSerialSpeed.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxSerialSpeed.Name = "comboBoxSerialSpeed";
            this.numericUpDownSerialTimeout.Maximum = new decimal(new int[] { 60000, 0, 0, 0 });
            this.numericUpDownSerialTimeout.Name = "numericUpDownSerialTimeout";
            this.numericUpDownDeviceAddr.Maximum = new decimal(new int[] { 255, 0, 0, 0 });
            this.numericUpDownDeviceAddr.Name = "numericUpDownDeviceAddr";
            this.comboBoxTcpUdpMode.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxTcpUdpMode.Name = "comboBoxTcpUdpMode";
            this.checkBoxEncapsulation.Name = "checkBoxEncapsulation";
            this.checkBoxEncapsulation.Text = "frames with CRC, no header";
            this.comboBoxLocalAddr.Name = "comboBoxLocalAddr";
            this.textBoxRemoteAddr.Name = "textBoxRemoteAddr";
            this.numericUpDownTcpUdpPort.Maximum = new decimal(new int[] { 65535, 0, 0, 0 });
            this.numericUpDownTcpUdpPort.Name = "numericUpDownTcpUdpPort";
            this.numericUpDownTcpUdpTimeout.Maximum = new decimal(new int[] { 60000, 0, 0, 0 });
            this.numericUpDownTcpUdpTimeout.Name = "numericUpDownTcpUdpTimeout";
            this.numericUpDownBACnetPort.Maximum = new decimal(new int[] { 65535, 0, 0, 0 });
            this.numericUpDownBACnetPort.Name = "numericUpDownBACnetPort";
            this.numericUpDownBACnetTimeout.Maximum = new decimal(new int[] { 60000, 0, 0, 0 });
            this.numericUpDownBACnetTimeout.Name = "numericUpDownBACnetTimeout";
            this.textBoxBroadcastIPs.Name = "textBoxBroadcastIPs";
            this.AddRow("Link", this.comboBoxComMode);
            this.AddRow("Serial port", this.comboBoxSerialPort);
            this.AddRow("Serial speed", this.comboBoxSerialSpeed);
            this.AddRow("Serial timeout, ms", this.numericUpDownSerialTimeout);
            this.AddRow("Device address", this.numericUpDownDeviceAddr);
            this.AddRow("TCP/UDP mode", this.comboBoxTcpUdpMode);
            this.AddRow("Encapsulation", this.checkBoxEncapsulation);
            this.AddRow("Local address", this.comboBoxLocalAddr);
            this.AddRow("Remote address", this.textBoxRemoteAddr);
            this.AddRow("TCP/UDP port", this.numericUpDownTcpUdpPort);
            this.AddRow("TCP/UDP timeout, ms", this.numericUpDownTcpUdpTimeout);
            this.AddRow("BACnet port", this.numericUpDownBACnetPort);
            this.AddRow("BACnet timeout, ms", this.numericUpDownBACnetTimeout);
            this.AddRow("Broadcast addresses", this.textBoxBroadcastIPs);
            // 
            // listViewDevices
            // 
            this.listViewDevices.CheckBoxes = true;
            this.listViewDevices.Columns.Add("Name", 90);
            this.listViewDevices.Columns.Add("Firmware", 60);
            this.listViewDevices.Columns.Add("Model", 70);
            this.listViewDevices.Columns.Add("Software", 60);
            this.listViewDevices.Columns.Add("Description", 100);
            this.listViewDevices.Columns.Add("Instance", 60);
            this.listViewDevices.Columns.Add("IP", 80);
            this.listViewDevices.Dock = System.Windows.Forms.DockStyle.Fill;
            this.listViewDevices.FullRowSelect = true;
            this.listViewDevices.Name = "listViewDevices";
            this.listViewDevices.View = System.Windows.Forms.View.Details;
            this.listViewDevices.ItemChecked += new System.Windows.Forms.ItemCheckedEventHandler(this.listViewDevices_ItemChecked);
            // 
            // buttonFind, buttonOK, buttonCancel
            // 
            this.buttonFind.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.buttonFind.Name = "buttonFind";
            this.buttonFind.Text = "Find";
            this.buttonFind.Click += new System.EventHandler(this.buttonFind_Click);
            this.buttonOK.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Text = "OK";
            this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
            this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonCancel.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Text = "Cancel";
            // 
            // SettingsForm
            // 
            this.AcceptButton = this.buttonOK;
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new System.Drawing.Size(520, 600);
            this.Controls.Add(this.listViewDevices);
            this.Controls.Add(this.buttonFind);
            this.Controls.Add(this.buttonOK);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.tableLayoutPanel);
            this.Name = "SettingsForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Connection settings";
            this.ResumeLayout(false);
        }
    }
}
