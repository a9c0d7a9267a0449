using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Communication;
using MainForm = VirtualHMI.MainForm;
using SettingsForm = VirtualHMI.SettingsForm;
using Xunit;
using static Tests.Harness;

namespace Tests
{
    /// <summary>
    /// The connection settings dialog as MainForm's Settings button opens it.
    /// </summary>
    public class SettingsTests : IDisposable
    {
        /// <summary>
        /// This port differs from the one in ProgramTests, so the two classes' controller processes
        /// do not share a port.
        /// </summary>
        private const int Port = 15500;
        private readonly Process device;
        private readonly MainForm form;

        public SettingsTests()
        {
            string dir = Path.Combine(Path.GetTempPath(), "hmi-settings-tests");
            Directory.CreateDirectory(dir);
            Environment.CurrentDirectory = dir;
            // Deleting both files makes the window and the dialog start from their defaults.
            File.Delete("Communication.cnf");
            File.Delete("VirtualHMI.cnf");
            device = Device("1 2 --tcp-server " + Port + " --bacnet " + Port + " --host 127.0.0.2");
            form = Ui(() => { MainForm f = new MainForm(); f.Show(); return f; });
        }

        public void Dispose()
        {
            Ui(() => form.Close());
            Stop(device);
        }

        /// <summary>Clicks Settings; the dialog is modal, so the click is posted.</summary>
        private SettingsForm OpenSettings()
        {
            // The button opens the dialog modally, so a direct click would not return until the
            // dialog closed. The click is therefore posted with BeginInvoke, and the dialog is
            // then looked for in Application.OpenForms.
            Ui(() => form.BeginInvoke(new Action(() => Find<Button>(form, "buttonSettings").PerformClick())));
            SettingsForm dialog = null;
            Assert.True(Wait(() => (dialog = Ui(() => Application.OpenForms.OfType<SettingsForm>().FirstOrDefault())) != null));
            return dialog;
        }

        private static void Set(Control dialog, string name, object value)
        {
            Ui(() =>
            {
                Control c = Find<Control>(dialog, name);
                // A NumericUpDown takes a decimal, so boxed ints such as Port go through Convert.
                // A drop-down-list combo box is set through SelectedItem to one of its items,
                // while other combo boxes and text boxes take Text.
                if (c is NumericUpDown) ((NumericUpDown)c).Value = Convert.ToDecimal(value);
                else if (c is CheckBox) ((CheckBox)c).Checked = (bool)value;
                else if (c is ComboBox && ((ComboBox)c).DropDownStyle == ComboBoxStyle.DropDownList) ((ComboBox)c).SelectedItem = value;
                else c.Text = (string)value;
            });
        }

        private static void Click(Control dialog, string name)
        {
            Ui(() => Find<Button>(dialog, name).PerformClick());
        }

        [Fact]
        public void SettingsReachTheFileAndComOpen()
        {
            SettingsForm dialog = OpenSettings();
            // The port list is the machine's ports followed by the two fixed choices, in that
            // order.
            Assert.True(Ui(() => Find<ComboBox>(dialog, "comboBoxSerialPort").Items.Cast<string>()
                .SequenceEqual(Connection.GetAvailablePorts().Concat(new[] { "COMx (autodetect)", "USB" }))));
            Assert.Equal(BoudrateConst.BoudrateName, Ui(() => Find<ComboBox>(dialog, "comboBoxSerialSpeed").Items.Cast<string>().ToArray()));
            Assert.Contains("127.0.0.1", Ui(() => Find<ComboBox>(dialog, "comboBoxLocalAddr").Items.Cast<string>().ToArray()));
            Set(dialog, "comboBoxComMode", "TCPUDP");
            Set(dialog, "comboBoxTcpUdpMode", "TCP_Client");
            Set(dialog, "checkBoxEncapsulation", true);
            Set(dialog, "textBoxRemoteAddr", "127.0.0.2");
            Set(dialog, "numericUpDownTcpUdpPort", Port);
            Set(dialog, "numericUpDownTcpUdpTimeout", 700);
            Set(dialog, "numericUpDownDeviceAddr", 2);
            Set(dialog, "comboBoxSerialSpeed", "19.2k");
            Click(dialog, "buttonOK");
            Assert.True(Wait(() => Ui(() => !dialog.Visible)));
            // The device address chosen in the dialog also reaches the main window's address box
            // after OK.
            Assert.Equal(2m, Ui(() => Find<NumericUpDown>(form, "numericUpDownAddress").Value));

            // Reading the file back shows that OK saved every choice, with the speed "19.2k"
            // stored as the byte 4.
            Configuration.readConfiguration("Communication.cnf");
            CurrentConfiguration c = Configuration.Current;
            Assert.Equal(new object[] { ComModeType.TCPUDP, TCPUDPModeType.TCP_Client, "127.0.0.2", Port, 700, (byte)2, (byte)4 },
                new object[] { c.ComMode, c.TcpUdpMode, c.RemoteAddr, c.TcpUdpPort, c.TcpUdpTimeout, c.DeviceAddr, c.SerialSpeed });
            Ui(() => Find<Button>(form, "buttonStart").PerformClick());
            Assert.True(Wait(() => Ui(() => Find<Label>(form, "labelConnection").Text) == "Connected to STANDIN 2 ver:2.5 date:13-12-26"));
        }

        [Fact]
        public void FindListsTheDeviceKeepsItsMarkAndComOpenUsesIt()
        {
            SettingsForm dialog = OpenSettings();
            Set(dialog, "comboBoxLocalAddr", "127.0.0.1");
            Set(dialog, "numericUpDownBACnetPort", Port);
            Set(dialog, "numericUpDownBACnetTimeout", 400);
            Set(dialog, "textBoxBroadcastIPs", "127.0.0.2");
            Func<ListView> list = () => Find<ListView>(dialog, "listViewDevices");
            // Find sends to the broadcast address over BACnet and must list exactly one device,
            // with these seven column texts.
            Click(dialog, "buttonFind");
            Assert.Equal(new[] { "STANDIN 1", "2.5", "HMI stand-in", "1.0", "stand-in controller on loopback", "1001", "127.0.0.2" },
                Ui(() => list().Items.Cast<ListViewItem>().Single().SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).ToArray()));
            // A checked device must still be checked after Find runs again.
            Ui(() => list().Items[0].Checked = true);
            Click(dialog, "buttonFind");
            Assert.True(Ui(() => list().Items.Cast<ListViewItem>().Single().Checked));
            Set(dialog, "comboBoxComMode", "BACnetIP");
            Click(dialog, "buttonOK");
            Assert.True(Wait(() => Ui(() => !dialog.Visible)));
            // The check is saved as Marked on the single configured device.
            Assert.True(Configuration.Current.Devices.Single().Marked);

            Ui(() => Find<Button>(form, "buttonStart").PerformClick());   // BACnet/IP from the window
            Assert.True(Wait(() => Ui(() => Find<Label>(form, "labelConnection").Text) == "Connected to STANDIN 1 ver:2.5 date:13-12-26"));
        }
    }
}
