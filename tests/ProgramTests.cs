/*
 * Runs the whole program against a controller process reached over TCP on a fixed local port,
 * driving MainForm only through its buttons, boxes and menu rows. The constructor moves into a
 * temporary working folder, starts the process and writes both configuration files there, so each
 * MainForm opened reads the same port, address and poll interval. xUnit builds a new instance per
 * test, so each test gets its own process and freshly written files, and Dispose closes the form
 * and stops the process. Writes are checked on the controller's side by asking the process for its
 * own log over a second connection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using Communication;
using VirtualHMI;
using Xunit;
using static Tests.Harness;
using MenuItem = VirtualHMI.MenuItem;

namespace Tests
{
    /// <summary>
    /// The program's jobs: MainForm as Program starts it, with its CommThread polling the
    /// controller stand-in over TCP, used through the window's controls and rows.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// This port differs from the one in SettingsTests, so the two classes' controller
        /// processes do not share a port.
        /// </summary>
        private const int Port = 15100;
        private readonly Process device;
        /// <summary>
        /// Null until Open runs, and Dispose closes the form only when it is set.
        /// </summary>
        private MainForm form;

        public ProgramTests()
        {
            string dir = Path.Combine(Path.GetTempPath(), "hmi-program-tests");
            Directory.CreateDirectory(dir);
            // Both configuration files are named by relative paths, so they are written to, read
            // from and deleted in this folder.
            Environment.CurrentDirectory = dir;
            device = Device("1 2 --tcp-server " + Port);
            // A new configuration object replaces whatever an earlier test left behind, and is
            // then written to the file MainForm reads at start.
            Communication.Configuration.Current = new Communication.CurrentConfiguration();
            Communication.Configuration.Current.ComMode = ComModeType.TCPUDP;
            Communication.Configuration.Current.RemoteAddr = "127.0.0.1";
            Communication.Configuration.Current.TcpUdpPort = Port;
            Communication.Configuration.Current.TcpUdpTimeout = 1000;
            Communication.Configuration.writeConfiguration("Communication.cnf");
            VirtualHMI.Configuration.Current = new VirtualHMI.CurrentConfiguration();
            // 0.2 here, against the default of 1 seen when the file is missing. A short interval
            // keeps the polling Waits short.
            VirtualHMI.Configuration.Current.ComInterval = 0.2f;
            VirtualHMI.Configuration.writeConfiguration("VirtualHMI.cnf");
        }

        public void Dispose()
        {
            if (form != null)
                Ui(() => form.Close());
            Stop(device);
        }

        private void Open()
        {
            form = Ui(() => { MainForm f = new MainForm(); f.Show(); return f; });
        }

        private void Start()
        {
            Open();
            Click("buttonStart");
            // Four rows means the top menu has arrived. If the wait times out, the message shows
            // the connection and log labels to tell why.
            Assert.True(Wait(() => Rows().Length == 4), Text("labelConnection") + " " + Text("labelLog"));
        }

        private void Click(string button)
        {
            Ui(() => Find<Button>(form, button).PerformClick());
        }

        private string Text(string control)
        {
            return Ui(() => Find<Control>(form, control).Text);
        }

        private MenuItem[] Rows()
        {
            // The panel's control order is reversed so that index 0 is the top menu item, which
            // Names lists first.
            return Ui(() => Find<Panel>(form, "panelMenu").Controls.Cast<MenuItem>().Reverse().ToArray());
        }

        private static string Name(MenuItem row)
        {
            return Ui(() => row.Controls.Find("labelName", true)[0].Text);
        }

        private string[] Names()
        {
            return Rows().Select(Name).ToArray();
        }

        private MenuItem Row(string name)
        {
            MenuItem row = null;
            // Rows arrive by polling, so this waits for a row whose label starts with the name.
            // Labels often carry a register suffix, as in "Temperature (RTem)".
            Assert.True(Wait(() => (row = Rows().FirstOrDefault(r => Name(r).StartsWith(name))) != null), name);
            return row;
        }

        /// <summary>Double-click on a row, as its own handlers pass it to MainForm.</summary>
        private void DoubleClick(MenuItem row)
        {
            Ui(() => { form.SelectItem(row); form.ClickItem(); });
        }

        private static decimal Value(MenuItem row, string control = "numericUpDownValue")
        {
            return Ui(() => ((NumericUpDown)row.Controls.Find(control, true)[0]).Value);
        }

        private static void SetValue(MenuItem row, decimal value, string control = "numericUpDownValue")
        {
            Ui(() => ((NumericUpDown)row.Controls.Find(control, true)[0]).Value = value);
        }

        /// <summary>Opens a row for editing and waits until its controller limits are in.</summary>
        private MenuItem Edit(string name)
        {
            MenuItem row = Row(name);
            DoubleClick(row);
            Assert.True(Wait(() => row.IsEditable), name);
            return row;
        }

        /// <summary>The stand-in's own log, asked over a second connection.</summary>
        private static string DeviceLog()
        {
            using (TcpClient c = new TcpClient("127.0.0.1", Port))
            {
                // Address 1, a command byte, and room for the two CRC bytes that Crc fills in over
                // the first two bytes.
                byte[] buff = { 1, 0x4F, 0, 0 };
                Crc(buff, 2);
                c.GetStream().Write(buff, 0, 4);
                byte[] reply = new byte[2048];
                // The reply is taken with a single Read after this pause, so the pause gives the
                // controller time to answer.
                System.Threading.Thread.Sleep(200);
                int n = c.GetStream().Read(reply, 0, reply.Length);
                // The text lies between two leading bytes and the trailing two-byte CRC, hence
                // start 2 and length n - 4.
                return Encoding.ASCII.GetString(reply, 2, n - 4);
            }
        }

        /// <summary>
        /// Reflected CRC-16 over the first l bytes, with initial value 0xFFFF and polynomial
        /// 0xA001. It is written to buff[l] and buff[l + 1], low byte first, so buff needs two
        /// bytes past l.
        /// </summary>
        internal static void Crc(byte[] buff, int l)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < l; i++)
            {
                crc ^= buff[i];
                for (int j = 0; j < 8; j++)
                    crc = (ushort)((crc & 1) == 1 ? (crc >> 1) ^ 0xA001 : crc >> 1);
            }
            buff[l] = (byte)crc;
            buff[l + 1] = (byte)(crc >> 8);
        }

        [Fact]
        public void SettingsAreReadAtStartAndWrittenBackOnClose()
        {
            // Without VirtualHMI.cnf the window starts from its defaults, interval 1 and address
            // 1.
            File.Delete("VirtualHMI.cnf");
            Open();
            Assert.Equal(1m, Ui(() => Find<NumericUpDown>(form, "numericUpDownInterval").Value));
            Assert.Equal(1m, Ui(() => Find<NumericUpDown>(form, "numericUpDownAddress").Value));
            Ui(() =>
            {
                Find<NumericUpDown>(form, "numericUpDownInterval").Value = 0.5m;
                Find<NumericUpDown>(form, "numericUpDownAddress").Value = 2;
                Find<CheckBox>(form, "checkBoxSimple").Checked = true;
                Find<CheckBox>(form, "checkBoxImmediately").Checked = true;
                // Closing writes the changed values back to VirtualHMI.cnf, which the second Open
                // then reads.
                form.Close();
            });
            Open();
            Assert.Equal(0.5m, Ui(() => Find<NumericUpDown>(form, "numericUpDownInterval").Value));
            Assert.Equal(2m, Ui(() => Find<NumericUpDown>(form, "numericUpDownAddress").Value));
            Assert.True(Ui(() => Find<CheckBox>(form, "checkBoxSimple").Checked));
            Assert.True(Ui(() => Find<CheckBox>(form, "checkBoxImmediately").Checked));
            // The communication settings still hold the constructor's port after the close and
            // reopen.
            Assert.Equal(Port, Communication.Configuration.Current.TcpUdpPort);
        }

        [Fact]
        public void ConnectBrowseAndStop()
        {
            Start();
            Assert.Equal("Connected to STANDIN 1 ver:2.5 date:13-12-26", Text("labelConnection"));
            Assert.Equal(new[] { "Settings", "Temperature (RTem)", "Counter (RCou)", "Inputs" }, Names());

            DoubleClick(Row("Inputs"));
            Assert.True(Wait(() => Rows().Length == 12));              // sent in two parts
            Assert.Equal("Input 12 (RInp)", Names()[11]);
            // Back returns to the top menu before the next submenu is opened.
            Click("buttonBack");
            DoubleClick(Row("Settings"));
            Assert.True(Wait(() => Names().SequenceEqual(new[] { "Setpoint (RSet)", "Delay (RDel)", "Mask (RMas)",
                "Mode (RMod)", "Clock", "Day", "Code (RCod)" })));
            Click("buttonBack");
            Assert.True(Wait(() => Rows().Length == 4 && Name(Rows()[0]) == "Settings"));

            // Stop clears the connection label and logs "Stop", and Start right after must connect
            // again.
            Click("buttonStop");
            Assert.Equal("Stop", Text("labelLog"));
            Assert.Equal("", Text("labelConnection"));
            Click("buttonStart");                                      // the link was released
            Assert.True(Wait(() => Text("labelConnection").StartsWith("Connected to STANDIN 1")));
        }

        [Fact]
        public void NothingAnsweringShowsTheCodesErrorText()
        {
            // Nothing answers at address 5, so the connection label must turn to the error text.
            Communication.Configuration.Current.DeviceAddr = 5;
            Communication.Configuration.writeConfiguration("Communication.cnf");
            Open();
            Click("buttonStart");
            Assert.True(Wait(() => Text("labelConnection") == "Communication error!", 15));
        }

        [Fact]
        public void LiveValueChangesWithoutRebuildingTheList()
        {
            Start();
            MenuItem counter = Row("Counter");
            decimal first = Value(counter);
            // The controller's counter keeps rising, so a later poll shows a value more than 1
            // above the first.
            Assert.True(Wait(() => Value(counter) > first + 1));
            // The same row object is still at position 2, so polling updated it in place rather
            // than rebuilding the list.
            Assert.Same(counter, Rows()[2]);
        }

        [Fact]
        public void EditEachKindAndARefusedValue()
        {
            Start();
            DoubleClick(Row("Settings"));
            MenuItem setpoint = Edit("Setpoint");
            // The controller's limits cap the setpoint box at 40.
            Assert.Equal(40m, Ui(() => ((NumericUpDown)setpoint.Controls.Find("numericUpDownValue", true)[0]).Maximum));
            List<string> seen = new List<string>();
            // Every change of the log label is collected, because "Illegal value" may be replaced
            // before a Wait poll would read it.
            Ui(() => Find<Label>(form, "labelLog").TextChanged += (s, e) => seen.Add(((Label)s).Text));
            SetValue(setpoint, 4.3m);                                  // off the 0.5 step
            // A second double-click on an open row sends its value, and the controller refuses
            // 4.3.
            DoubleClick(setpoint);
            Assert.True(Wait(() => seen.Contains("Illegal value")));

            // 12.5 is held as 3200 on the controller, which is 12.5 times 256 in the same 8.8
            // fixed point as 384 for 1.5. Mask 0xA5 is held as 165.
            Write("Setpoint", row => SetValue(row, 12.5m), "Setpoint = 3200");
            Write("Delay", row => SetValue(row, 45), "Delay = 45");
            Write("Mask", row => SetValue(row, 0xA5), "Mask = 165");
            Write("Mode", row => Ui(() => ((ComboBox)row.Controls.Find("comboBoxEnum", true)[0]).SelectedItem = "Manual"), "Mode = 2");
            // Only the hour box changes, so the 30 and 0 held with it are the row's other fields
            // as they were read.
            Write("Clock", row => SetValue(row, 7, "numericUpDownHH"), "Clock = [7, 30, 0]");
            Write("Day", row => SetValue(row, 28, "numericUpDownDD"), "Day = 28");
            // After the writes, polling shows the new Delay and the new hour in the rows.
            Assert.True(Wait(() => Value(Row("Delay")) == 45 && Value(Row("Clock"), "numericUpDownHH") == 7));
        }

        private void Write(string name, Action<MenuItem> change, string held)
        {
            MenuItem row = Edit(name);
            change(row);
            DoubleClick(row);
            // The write is checked in the controller's own log, not in the window.
            Assert.True(Wait(() => DeviceLog().Contains(held)), held);
            // A finished write leaves edit mode, and the Settings list of seven rows comes back.
            Assert.True(Wait(() => !row.IsEditable && Rows().Length == 7));
        }

        [Fact]
        public void ChangeImmediatelyWritesAtOnceAndBackRestores()
        {
            Start();
            // With Change immediately checked, a new value is written without the second
            // double-click.
            Ui(() => Find<CheckBox>(form, "checkBoxImmediately").Checked = true);
            DoubleClick(Row("Settings"));
            MenuItem delay = Edit("Delay");
            SetValue(delay, 45);
            Assert.True(Wait(() => DeviceLog().Contains("Delay = 45")));
            Click("buttonBack");
            // Going back from the edited row restores the old value 30, which is the last entry in
            // the controller's log.
            Assert.True(Wait(() => DeviceLog().EndsWith("Delay = 30\n")));

            // A change made while a refused one is still being answered is written too.
            MenuItem setpoint = Edit("Setpoint");
            // The flag lets the handler set the value only the first time "Illegal value" appears,
            // not on later log changes.
            bool once = false;
            Ui(() => Find<Label>(form, "labelLog").TextChanged += (s, e) =>
            {
                if (!once && ((Label)s).Text == "Illegal value")
                {
                    once = true;
                    ((NumericUpDown)setpoint.Controls.Find("numericUpDownValue", true)[0]).Value = 12.5m;
                }
            });
            // 4.3 is refused. The handler then sets 12.5 while that refusal is being answered, and
            // 12.5 must still reach the controller as 3200.
            SetValue(setpoint, 4.3m);
            Assert.True(Wait(() => DeviceLog().Contains("Setpoint = 3200")));
        }

        /// <summary>Opens the protected Code item, which first asks for the password.</summary>
        private MenuItem Prompt()
        {
            DoubleClick(Row("Code"));
            MenuItem prompt = Row("Password");
            // The prompt replaces the list as a single row and opens for editing on its own.
            Assert.True(Wait(() => Rows().Length == 1 && prompt.IsEditable));
            return prompt;
        }

        /// <summary>Gives the right password and returns the Code row, open for editing.</summary>
        private MenuItem Unlock()
        {
            // 1234 unlocks the Code item, and the 1111 used below is refused.
            SetValue(Prompt(), 1234);
            Ui(() => form.ClickItem());                                // Enter in the prompt's box
            MenuItem code = null;
            // Waits for the Code row itself, open for editing, to replace the prompt.
            Assert.True(Wait(() => (code = Rows().FirstOrDefault(r => Name(r) == "Code (RCod)" && r.IsEditable)) != null));
            return code;
        }

        [Fact]
        public void PasswordAsksAgainUntilRight()
        {
            Start();
            DoubleClick(Row("Settings"));
            MenuItem prompt = Prompt();
            SetValue(prompt, 1111);
            DoubleClick(prompt);
            // The wrong value closes the prompt's edit mode at once, before the controller
            // answers.
            Assert.False(prompt.IsEditable);
            Assert.True(Wait(() => DeviceLog().Contains("wrong password")));
            Assert.True(Wait(() => prompt.IsEditable));               // asked again
            Assert.True(Wait(() => Rows().Length == 7));               // then the list is back
            MenuItem code = Unlock();
            // The unlocked Code row takes the controller's limit of 99.
            Assert.Equal(99m, Ui(() => ((NumericUpDown)code.Controls.Find("numericUpDownValue", true)[0]).Maximum));
            SetValue(code, 42);
            DoubleClick(code);
            Assert.True(Wait(() => DeviceLog().Contains("Code = 42")));
            Assert.True(Wait(() => Rows().Length == 7 && Value(Row("Code")) == 42));

            // With Change immediately, a write after the item has locked again is answered with
            // the prompt, which is shown.
            code = Unlock();
            Ui(() => Find<CheckBox>(form, "checkBoxImmediately").Checked = true);
            SetValue(code, 43);
            Assert.True(Wait(() => DeviceLog().Contains("Code = 43")));
            SetValue(code, 44);
            Assert.True(Wait(() => Rows().Length == 1 && Name(Rows()[0]).StartsWith("Password")));
        }

        [Fact]
        public void AlarmsActionAndHistory()
        {
            Start();
            // The controller raises an alarm on its own, and the window shows it in the log label.
            Assert.True(Wait(() => Text("labelLog") == "HARD ALARM!!!"));
            Click("buttonAlarms");
            Assert.True(Wait(() => Names().SequenceEqual(new[] { "High pressure", "Door open", "Alarms History" })));
            // Acting on an alarm removes it from the list, and the log label moves on to the soft
            // alarm.
            DoubleClick(Row("High pressure"));
            Assert.True(Wait(() => Names().SequenceEqual(new[] { "Door open", "Alarms History" })));
            Assert.True(Wait(() => Text("labelLog") == "SOFT ALARM!!!"));
            DoubleClick(Row("Alarms History"));
            Assert.True(Wait(() => Rows().Length == 1 && Name(Rows()[0]).EndsWith(" High pressure")));
            // History entries start with a two-digit date and time, followed by the alarm's name.
            Assert.Matches(@"^\d\d\.\d\d\.\d\d \d\d:\d\d ", Name(Rows()[0]));
            DoubleClick(Rows()[0]);                                    // a past alarm has no action
            Click("buttonBack");
            // Back from the history returns to the alarm list, now two rows, and a second Back
            // returns to the top menu.
            Assert.True(Wait(() => Rows().Length == 2));
            Click("buttonBack");
            Assert.True(Wait(() => Rows().Length == 4));
        }

        [Fact]
        public void TemperatureLogsAndSimpleCodes()
        {
            Start();
            // The window's temperature box reaches the controller, and polling then shows the
            // value in the Temperature row.
            Ui(() => Find<NumericUpDown>(form, "numericUpDownTemperature").Value = 30.5m);
            Assert.True(Wait(() => Value(Row("Temperature")) == 30.5m));
            Ui(() => Find<CheckBox>(form, "checkBoxSimple").Checked = true);
            Ui(() => Find<NumericUpDown>(form, "numericUpDownTemperature").Value = 21m);
            Assert.True(Wait(() => Value(Row("Temperature")) == 21m));
            Click("buttonLogs");
            Assert.True(Wait(() => Text("textBoxLogs") != ""));
            // The dump's text column starts after the offset and 16 hex bytes.
            string logs = String.Concat(Text("textBoxLogs").Split('\n').Select(l => l.Length > 55 ? l.Substring(55).TrimEnd('\r') : ""));
            // The log holds both writes: the first tagged w118, and the one made after Simple
            // codes was checked tagged w102.
            Assert.Contains("w118 temperature 30.5", logs);
            Assert.Contains("w102 temperature 21.0", logs);
        }

        [Fact]
        public void DeviceAddressTalksToTheOtherDevice()
        {
            Start();
            MenuItem settings = Row("Settings");
            // Changing the address switches the window to device 2, and its list arrives as new
            // row objects.
            Ui(() => Find<NumericUpDown>(form, "numericUpDownAddress").Value = 2);
            Assert.True(Wait(() => Rows().Length == 4 && Rows()[0] != settings));
            DoubleClick(Row("Settings"));
            // Device 2 holds its own Delay of 60, unlike the 30 seen on device 1.
            Assert.True(Wait(() => Rows().Length == 7 && Value(Row("Delay")) == 60));
        }
    }
}
