/*
 * Builds menu records byte by byte and checks that MenuItem.Parse turns them into the expected row
 * types, that Update reads the same bytes back into the existing rows, and what SendValue returns
 * for each kind. The static MenuItem.DeviceVersion is set before each buffer is built and parsed,
 * because both the record layout written here and the parsing depend on it. Show parses the rows
 * and puts them on a shown Form, and the tests then read values from the rows' named child
 * controls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using VirtualHMI;
using Xunit;
using static Tests.Harness;
using MenuItem = VirtualHMI.MenuItem;

namespace Tests
{
    /// <summary>
    /// MenuItem.Parse, the items' in-place Update and SendValue, on the record layouts written in
    /// MenuItem's header comment.
    /// </summary>
    public class MenuItemTests
    {
        /// <summary>
        /// Length-prefixed ASCII: one count byte, then the characters, so "Sub" becomes 3, 'S',
        /// 'u', 'b'. The count byte holds lengths only up to 255.
        /// </summary>
        private static IEnumerable<byte> S(string s)
        {
            return new[] { (byte)s.Length }.Concat(Encoding.ASCII.GetBytes(s));
        }

        /// <summary>
        /// Four bytes in the machine's byte order, least significant first on little-endian hosts,
        /// so 384 gives 0x80, 0x01, 0, 0.
        /// </summary>
        private static IEnumerable<byte> I(int v)
        {
            return BitConverter.GetBytes(v);
        }

        /// <summary>A submenu, fixed and hex registers, an enum, a time and a day.</summary>
        private static byte[] Records(byte dv)
        {
            List<byte> b = new List<byte>();
            b.Add(1); b.AddRange(S("Sub"));
            // Two register records that differ only in this byte. The 0x20 one carries one extra
            // byte after it, and the test expects both to parse as RegValueItem.
            foreach (byte vis in new byte[] { 0x20, 0x01 })
            {
                b.Add(2); b.AddRange(S("Reg")); b.Add(1);
                // The extra zero byte is written only when the version is above 2, so version 0
                // and version 3 get different layouts.
                if (dv > 2) b.Add(0);
                b.AddRange(I(384)); b.AddRange(S("C")); b.Add(1); b.Add(vis);
                if (vis == 0x20) b.Add(1);
                b.AddRange(S("RReg")); b.AddRange(S("--"));
                // The three ints are written only when the version is above 0. With them, the
                // first register parses as editable; without them, it does not.
                if (dv > 0) { b.AddRange(I(-2560)); b.AddRange(I(10240)); b.AddRange(I(128)); }
            }
            b.Add(2); b.AddRange(S("Mode")); b.Add(1);
            if (dv > 2) b.Add(0);
            // The enum record holds the value 1 and a single text, "Auto", which the test later
            // expects in the row's combo box.
            b.AddRange(I(1)); b.AddRange(S("RMod")); b.Add(0); b.Add(3); b.AddRange(S("Auto"));
            // Time record: the test expects the bytes 0x12, 0x30, 0x45 to show as 12 in the hour
            // box, with the hex digits read as decimal. The day record below likewise shows 0x25
            // as 25.
            b.Add(135); b.AddRange(S("Clock")); b.Add(0x12); b.Add(0x30); b.Add(0x45); b.Add(0);
            b.Add(134); b.AddRange(S("Day")); b.Add(0x25); b.Add(0);
            return b.ToArray();
        }

        /// <summary>Parses every record into rows shown on a form, as the program shows them.</summary>
        private static List<MenuItem> Show(byte[] buff, ref int index, int count)
        {
            // A lambda cannot capture a ref parameter, so the position is copied in and written
            // back after the UI call returns.
            int i = index;
            List<MenuItem> rows = Ui(() =>
            {
                Form f = new Form();
                List<MenuItem> list = new List<MenuItem>();
                for (int n = 0; n < count; n++)
                    list.Add(MenuItem.Parse(buff, ref i));
                f.Controls.AddRange(list.ToArray());
                f.Show();
                return list;
            });
            index = i;
            return rows;
        }

        /// <summary>
        /// Version 0 covers the layout with neither the limits nor the extra byte; version 3 covers
        /// the layout with both.
        /// </summary>
        [Theory]
        [InlineData(0)]
        [InlineData(3)]
        public void AMenuOfEveryKindParsesAndUpdatesInPlaceAligned(byte dv)
        {
            MenuItem.DeviceVersion = dv;
            byte[] buff = Records(dv);
            int index = 0;
            List<MenuItem> rows = Show(buff, ref index, 6);
            // Parsing six records must consume exactly the whole buffer, because a short or long
            // read would shift every later record.
            Assert.Equal(buff.Length, index);
            Assert.Equal(new[] { typeof(TextItem), typeof(RegValueItem), typeof(RegValueItem), typeof(RegEnumItem), typeof(TimeItem), typeof(DateDDItem) },
                rows.Select(r => r.GetType()));
            Assert.Equal(dv > 0, rows[1].IsEditable);                 // ready to edit with its limits
            rows.ForEach(r => r.IsEditable = false);

            // Update runs over the same buffer from the start. Each row must accept its own record
            // and move the index past it.
            index = 0;
            foreach (MenuItem row in rows)
                Assert.True(row.Update(buff, ref index, false));
            Assert.Equal(buff.Length, index);
            Assert.Equal(384, Ui(() => rows[1].GetValue()));           // 1.5 in 8.8 fixed point
            Assert.Equal(1.5m, Ui(() => ((NumericUpDown)rows[1].Controls.Find("numericUpDownValue", true)[0]).Value));
            Assert.Equal("Auto", Ui(() => rows[3].Controls.Find("comboBoxEnum", true)[0].Text));
            Assert.Equal(12m, Ui(() => ((NumericUpDown)rows[4].Controls.Find("numericUpDownHH", true)[0]).Value));
            Assert.Equal(25m, Ui(() => ((NumericUpDown)rows[5].Controls.Find("numericUpDownDD", true)[0]).Value));
        }

        [Fact]
        public void SendValueIsThePathAndTheValueOfEachKind()
        {
            MenuItem.DeviceVersion = 3;
            byte[] buff = Records(3);
            int index = 0;
            List<MenuItem> rows = Show(buff, ref index, 6);
            // The same two-byte path is passed for every kind, and every non-null answer begins
            // with 2, 0, 3.
            ArrayList path = new ArrayList { (byte)0, (byte)3 };
            // A text row has nothing to send, so its answer is null.
            Assert.Null(Ui(() => rows[0].SendValue(path, false, 0)));
            // 384 is 0x0180, sent as the four little-endian bytes 0x80, 1, 0, 0 after the prefix.
            Assert.Equal(new byte[] { 2, 0, 3, 0x80, 1, 0, 0 }, Ui(() => rows[1].SendValue(path, false, 0)));
            // With the second argument true, the third argument 7 is sent in place of the row's
            // own value.
            Assert.Equal(new byte[] { 2, 0, 3, 7, 0, 0, 0 }, Ui(() => rows[2].SendValue(path, true, 7)));
            Assert.Equal(new byte[] { 2, 0, 3, 0, 0, 0, 0 }, Ui(() => rows[3].SendValue(path, false, 0)));
            Assert.Equal(new byte[] { 2, 0, 3, 0x12, 0x30, 0x45 }, Ui(() => rows[4].SendValue(path, false, 0)));
            // Time and day rows answer null when the second argument is true.
            Assert.Null(Ui(() => rows[4].SendValue(path, true, 0)));
            Assert.Equal(new byte[] { 2, 0, 3, 0x25 }, Ui(() => rows[5].SendValue(path, false, 0)));
            Assert.Null(Ui(() => rows[5].SendValue(path, true, 0)));
        }

        [Fact]
        public void APasswordPromptIsNoUpdateOfTheItemButParsesAsARegisterOfType32()
        {
            MenuItem.DeviceVersion = 0;
            byte[] buff = Records(0);
            int index = 0;
            MenuItem register = Show(buff, ref index, 2)[1];
            List<byte> b = new List<byte> { 32 };
            b.AddRange(S("Password")); b.Add(1); b.AddRange(I(0)); b.AddRange(S("")); b.Add(0); b.Add(2);
            b.AddRange(S("RPas")); b.AddRange(S("")); b.AddRange(I(0)); b.AddRange(I(9999)); b.AddRange(I(1));
            byte[] prompt = b.ToArray();
            index = 0;
            // An existing register row refuses a record of type 32: Update returns false and
            // leaves the index at 0.
            Assert.False(register.Update(prompt, ref index, true));
            Assert.Equal(0, index);
            // The same bytes parsed fresh give a new row of type 32, whose limits set the box's
            // maximum to 9999.
            MenuItem row = Show(prompt, ref index, 1)[0];
            Assert.Equal(prompt.Length, index);                       // limits read in edit form
            Assert.Equal(32, row.Type);
            Assert.Equal(9999m, Ui(() => ((NumericUpDown)row.Controls.Find("numericUpDownValue", true)[0]).Maximum));
        }
    }
}
