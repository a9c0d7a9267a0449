namespace VirtualHMI
{
    using System;
    using System.Collections;
    using System.Windows.Forms;

    /// <summary>
    /// Base of every menu row. The record layouts below are the one place where the choices the
    /// item classes leave open are made; the controller stand-in (stubs/device) and the tests
    /// follow them. Strings are [length][chars in the LCD code], ints 4 bytes low byte first, DV is
    /// DeviceVersion, "edit" marks the form a device sends after a count of 0xFF.
    ///   text row, submenu (type 0 or 1): [type][name]
    ///   register (type 2): [2][name][access][DV > 2: can send on event][value][SI unit]
    ///     [digits after the dot][vis_type][Fixed only: digits after the dot][register name]
    ///     [unstable text] then, in edit form or for DV > 0: [min][max][step]
    ///   enum register (type 2, vis_type low nibble 3): [2][name][access][DV > 2: 1 byte][value]
    ///     [register name][1 byte][vis_type][current choice] then, in edit form only:
    ///     [count] count x ([value][choice])
    ///   password prompt (type 32, edit form only): laid out as a register
    ///   time (3 or 7, top bit may be set): [type][name][hours][minutes][seconds, BCD][info type]
    ///   day of month (134): [134][name][day, BCD][1 byte]
    ///   alarm: [alarm no][text]; a history record adds [day][month][year][hour][minute], BCD
    ///   write (after [address][118][type]): [n][path, n bytes as in the menu request][value]:
    ///     register, enum and password an int, time [hours][minutes][seconds], day [day]
    /// </summary>
    public class MenuItem : UserControl
    {
        /// <summary>
        /// Set by CommThread from the identification reply; changes the register layouts.
        /// </summary>
        public static byte DeviceVersion;

        protected byte type;
        protected byte visualType;
        protected bool isEditable;

        /// <summary>
        /// Alarm number of an alarm row; 255 marks the "Alarms History" row.
        /// </summary>
        public byte AlNo;

        public MenuItem(byte type, byte visualType)
        {
            this.type = type;
            this.visualType = visualType;
        }

        public byte Type
        {
            get { return type; }
        }

        public virtual bool IsEditable
        {
            get { return isEditable; }
            set { isEditable = value; }
        }

        /// <summary>
        /// Checks the record's type byte and leaves index on it; false means the record is of
        /// another kind (a password prompt in place of the item, for example).
        /// </summary>
        public virtual bool Update(byte[] buff, ref int index, bool ie)
        {
            return buff[index] == type || (buff[index] == 0 && type == 1);
        }

        public virtual int GetValue()
        {
            return 0;
        }

        /// <summary>
        /// Builds the row for the record at index and moves index past it, reading it as the
        /// row's own Update reads a list record (a password prompt as an edit-form record). The
        /// row is returned ready to edit when the record holds what editing needs.
        /// </summary>
        public static MenuItem Parse(byte[] buff, ref int index)
        {
            byte t = buff[index++];
            string name = ReadString(buff, ref index);
            MenuItem mi;
            switch (t)
            {
                case 2:
                case 32:
                    mi = ParseRegister(buff, ref index, name, t == 32);
                    mi.type = t;
                    break;
                case 3:
                case 7:
                case 131:
                case 135:
                    mi = new TimeItem(name, buff[index], buff[index + 1], buff[index + 2], t);
                    index += 4;
                    break;
                case 134:
                    mi = new DateDDItem(name, buff[index]);
                    index += 2;
                    break;
                default:
                    mi = new TextItem(name, t);
                    break;
            }
            // A register without its limits (a list record for DeviceVersion 0) cannot be edited.
            if (!(mi is RegValueItem) || t == 32 || DeviceVersion > 0)
                mi.IsEditable = true;
            return mi;
        }

        private static MenuItem ParseRegister(byte[] buff, ref int index, string name, bool edit)
        {
            index++;                                        // access
            if (DeviceVersion > 2) index++;                 // can send on event
            int val = ReadInt(buff, ref index);
            string text = ReadString(buff, ref index);      // SI unit, or the enum's register name
            byte nad = buff[index++];
            byte vis = buff[index++];
            if ((vis & 0x0F) == VisualType.Enums)
                return new RegEnumItem(name, text, ReadString(buff, ref index));
            if ((vis & 0x0F) == VisualType.Fixed) index++;
            string regname = ReadString(buff, ref index);
            string unstable = ReadString(buff, ref index);
            int min = 0, max = 0, inc = 0;
            if (edit || DeviceVersion > 0)
            {
                min = ReadInt(buff, ref index);
                max = ReadInt(buff, ref index);
                inc = ReadInt(buff, ref index);
            }
            return new RegValueItem(name, regname, val, text, unstable, vis, nad, min, max, inc);
        }

        /// <summary>
        /// The row for one alarm record; history rows show when the alarm happened.
        /// </summary>
        public static MenuItem ParseAlarm(byte[] buff, ref int index, bool history)
        {
            byte no = buff[index++];
            string text = ReadString(buff, ref index);
            if (history)
            {
                text = String.Format("{0:X2}.{1:X2}.{2:X2} {3:X2}:{4:X2} {5}", buff[index], buff[index + 1],
                    buff[index + 2], buff[index + 3], buff[index + 4], text);
                index += 5;
            }
            MenuItem mi = new TextItem(text, 1);
            mi.AlNo = no;
            return mi;
        }

        /// <summary>
        /// The bytes that follow [address][118][type] in a write of this row: its path and its
        /// value. Null when restore is asked of a row that keeps no old value.
        /// </summary>
        public byte[] SendValue(ArrayList menuLocation, bool restore, int oldValue)
        {
            byte[] value;
            if (this is TimeItem)
            {
                if (restore) return null;
                value = new byte[3];
                ((TimeItem)this).GetTime(ref value[0], ref value[1], ref value[2]);
            }
            else if (this is DateDDItem)
            {
                if (restore) return null;
                value = new byte[1];
                ((DateDDItem)this).GetDate(ref value[0]);
            }
            else if (this is RegValueItem || this is RegEnumItem)
            {
                int val = restore ? oldValue : GetValue();
                value = new byte[] { (byte)val, (byte)(val >> 8), (byte)(val >> 16), (byte)(val >> 24) };
            }
            else
                return null;

            byte[] send = new byte[1 + menuLocation.Count + value.Length];
            send[0] = (byte)menuLocation.Count;
            for (int i = 0; i < menuLocation.Count; i++)
                send[1 + i] = (byte)menuLocation[i];
            value.CopyTo(send, 1 + menuLocation.Count);
            return send;
        }

        protected static string ReadString(byte[] buff, ref int index)
        {
            char[] ch = new char[buff[index++]];
            for (int i = 0; i < ch.Length; i++)
                ch[i] = UTFcode.LCD2UTF(buff[index++]);
            return new string(ch);
        }

        private static int ReadInt(byte[] buff, ref int index)
        {
            int val = buff[index++];
            val += buff[index++] << 8;
            val += buff[index++] << 16;
            val += buff[index++] << 24;
            return val;
        }
    }
}
