/*
 * The operator panel's settings come from two saved files, are copied into the controls once, and
 * are then written straight back into each Configuration.Current object by the control handlers.
 * Both files are saved on closing, after polling has stopped. Operator actions are passed on to
 * the one CommThread. CommThread calls UpdateForm back to rebuild the menu rows from its Menu list
 * and to refresh the status labels. The Logs button starts a request that UpdateForm answers
 * later, once the thread has filled Logs.
 */
namespace VirtualHMI
{
    using System;
    using System.Drawing;
    using System.Text;
    using System.Windows.Forms;

    /// <summary>
    /// The operator panel: reads both settings files, owns the one CommThread and shows what it
    /// polls. The rows in the menu panel are CommThread.Menu's own MenuItem controls.
    /// </summary>
    public class MainForm : Form
    {
        private Panel panelControls;
        private Button buttonStart;
        private Button buttonStop;
        private Button buttonBack;
        private Button buttonAlarms;
        private Button buttonLogs;
        private Button buttonSettings;
        private Label labelAddress;
        private NumericUpDown numericUpDownAddress;
        private Label labelTemperature;
        private NumericUpDown numericUpDownTemperature;
        private Label labelInterval;
        private NumericUpDown numericUpDownInterval;
        private CheckBox checkBoxSimple;
        private CheckBox checkBoxImmediately;
        private Label labelConnection;
        private Label labelLog;
        private Panel panelMenu;
        private TextBox textBoxLogs;

        private CommThread commThread;
        private MenuItem selectedItem;
        private bool logsAsked;

        public MainForm()
        {
            this.InitializeComponent();
            // Each file falls back to its defaults when it is missing or unreadable.
            try { Configuration.readConfiguration("VirtualHMI.cnf"); }
            catch (Exception) { }
            try { Communication.Configuration.readConfiguration("Communication.cnf"); }
            catch (Exception) { }
            // Setting Value raises the ValueChanged handlers now, before commThread exists.
            this.numericUpDownAddress.Value = Communication.Configuration.Current.DeviceAddr;
            // NumericUpDown.Value throws if a saved value lies outside the control's Minimum and
            // Maximum, for example an interval of 90 against a maximum of 60.
            this.numericUpDownTemperature.Value = (decimal)Configuration.Current.Temperature;
            this.numericUpDownInterval.Value = (decimal)Configuration.Current.ComInterval;
            this.checkBoxSimple.Checked = Configuration.Current.WorkAsSimple;
            this.checkBoxImmediately.Checked = Configuration.Current.ChangeImmediately;
            // Created last, so a handler that runs during the settings copy above finds commThread
            // still null.
            this.commThread = new CommThread(new CommThread.UpdateForm(this.UpdateForm), this);
        }

        /// <summary>
        /// Called by CommThread: with change the rows of CommThread.Menu are listed again.
        /// </summary>
        public void UpdateForm(bool change)
        {
            // Without change, only the two labels and the log dump are refreshed, and the current
            // rows and selection stay.
            if (change)
            {
                this.panelMenu.Controls.Clear();
                // The rows are new objects, so the selection moves to the first of them.
                this.selectedItem = commThread.Menu.Count > 0 ? (MenuItem)commThread.Menu[0] : null;
                // Rows docked top stack upwards, so the last row goes in first.
                for (int i = commThread.Menu.Count - 1; i >= 0; i--)
                {
                    MenuItem mi = (MenuItem)commThread.Menu[i];
                    mi.Dock = DockStyle.Top;
                    this.panelMenu.Controls.Add(mi);
                }
            }
            this.labelConnection.Text = commThread.ConnectionLog;
            this.labelLog.Text = commThread.Log;
            // The status line turns red while the thread reports an alarm, and returns to the
            // normal text colour when it does not.
            this.labelLog.ForeColor = commThread.isAlarm ? Color.Red : SystemColors.ControlText;
            // Waits until the thread has cleared GetLogs and supplied Logs, then shows the dump
            // once; logsAsked keeps later updates from repainting it.
            if (logsAsked && !commThread.GetLogs && commThread.Logs != null)
            {
                logsAsked = false;
                this.textBoxLogs.Text = HexDump(commThread.Logs);
            }
        }

        public void SelectItem(MenuItem mi)
        {
            this.selectedItem = mi;
        }

        public void ClickItem()
        {
            // Null when the last rebuild had no rows, so a click then does nothing.
            if (selectedItem != null)
                commThread.ClickItem(selectedItem);
        }

        public void StateChanged()
        {
            if (selectedItem != null)
                commThread.StateChanged(selectedItem);
        }

        /// <summary>
        /// Drops trailing zero bytes, then writes 16 bytes a line: a 4-digit hex offset, the bytes
        /// in hex, and the printable ASCII ones with '.' for the rest. All-zero data gives an empty
        /// string.
        /// </summary>
        private static string HexDump(byte[] data)
        {
            int end = data.Length;
            while (end > 0 && data[end - 1] == 0)
                end--;
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < end; i += 16)
            {
                sb.Append(i.ToString("X4")).Append(' ');
                StringBuilder text = new StringBuilder();
                for (int j = i; j < i + 16 && j < end; j++)
                {
                    sb.Append(' ').Append(data[j].ToString("X2"));
                    text.Append(data[j] >= 32 && data[j] < 127 ? (char)data[j] : '.');
                }
                // Pads a short last line so its text column lines up, e.g. i = 32, end = 37: 2 + 3
                // * (48 - 37) = 35 spaces.
                sb.Append(' ', 2 + 3 * (i + 16 - Math.Min(i + 16, end))).Append(text).Append("\r\n");
            }
            return sb.ToString();
        }

        private void buttonStart_Click(object sender, EventArgs e)
        {
            commThread.Start();
        }

        private void buttonStop_Click(object sender, EventArgs e)
        {
            commThread.Stop();
        }

        private void buttonBack_Click(object sender, EventArgs e)
        {
            commThread.BackItem();
        }

        private void buttonAlarms_Click(object sender, EventArgs e)
        {
            commThread.ClickAlarms();
        }

        private void buttonLogs_Click(object sender, EventArgs e)
        {
            // Logs is cleared before GetLogs is set, so UpdateForm cannot show an older buffer as
            // the answer.
            commThread.Logs = null;
            logsAsked = true;
            commThread.GetLogs = true;
        }

        private void buttonSettings_Click(object sender, EventArgs e)
        {
            // The link settings are only changed while polling is stopped.
            if (commThread.abort && new SettingsForm().ShowDialog(this) == DialogResult.OK)
                this.numericUpDownAddress.Value = Communication.Configuration.Current.DeviceAddr;
        }

        private void numericUpDownAddress_ValueChanged(object sender, EventArgs e)
        {
            Communication.Configuration.Current.DeviceAddr = (byte)numericUpDownAddress.Value;
            // Null only while the constructor is still copying the settings into the controls.
            if (commThread != null)
                commThread.AddressChanged();
        }

        private void numericUpDownTemperature_ValueChanged(object sender, EventArgs e)
        {
            Configuration.Current.Temperature = (float)numericUpDownTemperature.Value;
        }

        private void numericUpDownInterval_ValueChanged(object sender, EventArgs e)
        {
            Configuration.Current.ComInterval = (float)numericUpDownInterval.Value;
        }

        private void checkBoxSimple_CheckedChanged(object sender, EventArgs e)
        {
            Configuration.Current.WorkAsSimple = checkBoxSimple.Checked;
        }

        private void checkBoxImmediately_CheckedChanged(object sender, EventArgs e)
        {
            Configuration.Current.ChangeImmediately = checkBoxImmediately.Checked;
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Polling stops before both files are written from the same Current objects the
            // controls have been changing.
            commThread.Stop();
            Configuration.writeConfiguration("VirtualHMI.cnf");
            Communication.Configuration.writeConfiguration("Communication.cnf");
        }

        /// <summary>
        /// Docked controls are laid out from the last added to the first. panelControls therefore
        /// takes the right edge first, then the two labels stack at the top and textBoxLogs goes to
        /// the bottom, and panelMenu fills what remains.
        /// </summary>
        private void InitializeComponent()
        {
            this.panelControls = new System.Windows.Forms.Panel();
            this.buttonStart = new System.Windows.Forms.Button();
            this.buttonStop = new System.Windows.Forms.Button();
            this.buttonBack = new System.Windows.Forms.Button();
            this.buttonAlarms = new System.Windows.Forms.Button();
            this.buttonLogs = new System.Windows.Forms.Button();
            this.buttonSettings = new System.Windows.Forms.Button();
            this.labelAddress = new System.Windows.Forms.Label();
            this.numericUpDownAddress = new System.Windows.Forms.NumericUpDown();
            this.labelTemperature = new System.Windows.Forms.Label();
            this.numericUpDownTemperature = new System.Windows.Forms.NumericUpDown();
            this.labelInterval = new System.Windows.Forms.Label();
            this.numericUpDownInterval = new System.Windows.Forms.NumericUpDown();
            this.checkBoxSimple = new System.Windows.Forms.CheckBox();
            this.checkBoxImmediately = new System.Windows.Forms.CheckBox();
            this.labelConnection = new System.Windows.Forms.Label();
            this.labelLog = new System.Windows.Forms.Label();
            this.panelMenu = new System.Windows.Forms.Panel();
            this.textBoxLogs = new System.Windows.Forms.TextBox();
            this.panelControls.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownAddress)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownTemperature)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownInterval)).BeginInit();
            this.SuspendLayout();
            // 
            // panelControls
            // 
            this.panelControls.Controls.Add(this.buttonStart);
            this.panelControls.Controls.Add(this.buttonStop);
            this.panelControls.Controls.Add(this.buttonBack);
            this.panelControls.Controls.Add(this.buttonAlarms);
            this.panelControls.Controls.Add(this.buttonLogs);
            this.panelControls.Controls.Add(this.buttonSettings);
            this.panelControls.Controls.Add(this.labelAddress);
            this.panelControls.Controls.Add(this.numericUpDownAddress);
            this.panelControls.Controls.Add(this.labelTemperature);
            this.panelControls.Controls.Add(this.numericUpDownTemperature);
            this.panelControls.Controls.Add(this.labelInterval);
            this.panelControls.Controls.Add(this.numericUpDownInterval);
            this.panelControls.Controls.Add(this.checkBoxSimple);
            this.panelControls.Controls.Add(this.checkBoxImmediately);
            this.panelControls.Dock = System.Windows.Forms.DockStyle.Right;
            this.panelControls.Name = "panelControls";
            this.panelControls.Size = new System.Drawing.Size(170, 420);
            // 
            // buttons
            // 
            this.buttonStart.Location = new System.Drawing.Point(8, 8);
            this.buttonStart.Name = "buttonStart";
            this.buttonStart.Size = new System.Drawing.Size(64, 24);
            this.buttonStart.Text = "Start";
            this.buttonStart.Click += new System.EventHandler(this.buttonStart_Click);
            this.buttonStop.Location = new System.Drawing.Point(78, 8);
            this.buttonStop.Name = "buttonStop";
            this.buttonStop.Size = new System.Drawing.Size(64, 24);
            this.buttonStop.Text = "Stop";
            this.buttonStop.Click += new System.EventHandler(this.buttonStop_Click);
            this.buttonBack.Location = new System.Drawing.Point(8, 38);
            this.buttonBack.Name = "buttonBack";
            this.buttonBack.Size = new System.Drawing.Size(64, 24);
            this.buttonBack.Text = "Back";
            this.buttonBack.Click += new System.EventHandler(this.buttonBack_Click);
            this.buttonAlarms.Location = new System.Drawing.Point(78, 38);
            this.buttonAlarms.Name = "buttonAlarms";
            this.buttonAlarms.Size = new System.Drawing.Size(64, 24);
            this.buttonAlarms.Text = "Alarms";
            this.buttonAlarms.Click += new System.EventHandler(this.buttonAlarms_Click);
            this.buttonLogs.Location = new System.Drawing.Point(8, 68);
            this.buttonLogs.Name = "buttonLogs";
            this.buttonLogs.Size = new System.Drawing.Size(64, 24);
            this.buttonLogs.Text = "Logs";
            this.buttonLogs.Click += new System.EventHandler(this.buttonLogs_Click);
            this.buttonSettings.Location = new System.Drawing.Point(78, 68);
            this.buttonSettings.Name = "buttonSettings";
            this.buttonSettings.Size = new System.Drawing.Size(64, 24);
            this.buttonSettings.Text = "Settings";
            this.buttonSettings.Click += new System.EventHandler(this.buttonSettings_Click);
            // 
            // labelAddress, numericUpDownAddress
            // 
            this.labelAddress.Location = new System.Drawing.Point(8, 104);
            this.labelAddress.Size = new System.Drawing.Size(134, 16);
            this.labelAddress.Text = "Device address";
            this.numericUpDownAddress.Location = new System.Drawing.Point(8, 122);
            this.numericUpDownAddress.Maximum = new decimal(new int[] { 255, 0, 0, 0 });
            this.numericUpDownAddress.Name = "numericUpDownAddress";
            this.numericUpDownAddress.Size = new System.Drawing.Size(134, 21);
            this.numericUpDownAddress.ValueChanged += new System.EventHandler(this.numericUpDownAddress_ValueChanged);
            // 
            // labelTemperature, numericUpDownTemperature
            // 
            this.labelTemperature.Location = new System.Drawing.Point(8, 150);
            this.labelTemperature.Size = new System.Drawing.Size(134, 16);
            this.labelTemperature.Text = "Temperature";
            this.numericUpDownTemperature.DecimalPlaces = 1;
            this.numericUpDownTemperature.Increment = new decimal(new int[] { 5, 0, 0, 65536 });
            this.numericUpDownTemperature.Location = new System.Drawing.Point(8, 168);
            this.numericUpDownTemperature.Maximum = new decimal(new int[] { 127, 0, 0, 0 });
            this.numericUpDownTemperature.Minimum = new decimal(new int[] { 128, 0, 0, -2147483648 });
            this.numericUpDownTemperature.Name = "numericUpDownTemperature";
            this.numericUpDownTemperature.Size = new System.Drawing.Size(134, 21);
            this.numericUpDownTemperature.ValueChanged += new System.EventHandler(this.numericUpDownTemperature_ValueChanged);
            // 
            // labelInterval, numericUpDownInterval
            // 
            this.labelInterval.Location = new System.Drawing.Point(8, 196);
            this.labelInterval.Size = new System.Drawing.Size(134, 16);
            this.labelInterval.Text = "Poll interval, s";
            this.numericUpDownInterval.DecimalPlaces = 1;
            this.numericUpDownInterval.Increment = new decimal(new int[] { 1, 0, 0, 65536 });
            this.numericUpDownInterval.Location = new System.Drawing.Point(8, 214);
            this.numericUpDownInterval.Maximum = new decimal(new int[] { 60, 0, 0, 0 });
            this.numericUpDownInterval.Name = "numericUpDownInterval";
            this.numericUpDownInterval.Size = new System.Drawing.Size(134, 21);
            this.numericUpDownInterval.ValueChanged += new System.EventHandler(this.numericUpDownInterval_ValueChanged);
            // 
            // checkBoxSimple, checkBoxImmediately
            // 
            this.checkBoxSimple.Location = new System.Drawing.Point(8, 244);
            this.checkBoxSimple.Name = "checkBoxSimple";
            this.checkBoxSimple.Size = new System.Drawing.Size(158, 20);
            this.checkBoxSimple.Text = "Work as simple";
            this.checkBoxSimple.CheckedChanged += new System.EventHandler(this.checkBoxSimple_CheckedChanged);
            this.checkBoxImmediately.Location = new System.Drawing.Point(8, 268);
            this.checkBoxImmediately.Name = "checkBoxImmediately";
            this.checkBoxImmediately.Size = new System.Drawing.Size(158, 20);
            this.checkBoxImmediately.Text = "Change immediately";
            this.checkBoxImmediately.CheckedChanged += new System.EventHandler(this.checkBoxImmediately_CheckedChanged);
            // 
            // labelConnection
            // 
            this.labelConnection.Dock = System.Windows.Forms.DockStyle.Top;
            this.labelConnection.Name = "labelConnection";
            this.labelConnection.Size = new System.Drawing.Size(250, 20);
            this.labelConnection.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // labelLog
            // 
            this.labelLog.Dock = System.Windows.Forms.DockStyle.Top;
            this.labelLog.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Bold);
            this.labelLog.Name = "labelLog";
            this.labelLog.Size = new System.Drawing.Size(250, 20);
            this.labelLog.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // panelMenu
            // 
            this.panelMenu.AutoScroll = true;
            this.panelMenu.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.panelMenu.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelMenu.Name = "panelMenu";
            // 
            // textBoxLogs
            // 
            this.textBoxLogs.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.textBoxLogs.Font = new System.Drawing.Font("Courier New", 8.25F);
            this.textBoxLogs.Multiline = true;
            this.textBoxLogs.Name = "textBoxLogs";
            this.textBoxLogs.ReadOnly = true;
            this.textBoxLogs.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.textBoxLogs.Size = new System.Drawing.Size(250, 110);
            // 
            // MainForm
            // 
            this.ClientSize = new System.Drawing.Size(560, 460);
            this.Controls.Add(this.panelMenu);
            this.Controls.Add(this.textBoxLogs);
            this.Controls.Add(this.labelLog);
            this.Controls.Add(this.labelConnection);
            this.Controls.Add(this.panelControls);
            this.Name = "MainForm";
            this.Text = "Virtual HMI";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.panelControls.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownAddress)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownTemperature)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownInterval)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
