/*
 * Polls a device through Communication.Connection on a worker thread and mirrors its menu, alarm
 * lists and status into MainForm. Start launches run, which first reads the device info, retrying
 * until the device answers. It then loops every ComInterval seconds: it writes the configured
 * temperature, reads the alarm state, fetches logs when asked, and reads either the alarm list or
 * history or the menu at the path held in menuLocation. UI-thread methods such as ClickItem,
 * BackItem, StateChanged and ClickAlarms only change shared fields (menuLocation, isAlarmMenu,
 * change, sendRequest); the worker acts on them in its next cycle, and sendCom sends queued writes
 * during the wait between cycles. Results reach the form through form.Invoke of the update
 * delegate.
 */
namespace VirtualHMI
{

    using System;
    using System.Collections;
    using System.Threading;
    using Communication;

    public class CommThread
    {
        /// <summary>
        /// The worker calls this on the form's thread through form.Invoke. The flag is true after
        /// Menu was cleared and refilled or replaced, so the form must recreate its rows. It is
        /// false when only values or status text changed.
        /// </summary>
        public delegate void UpdateForm(bool change);
        private UpdateForm update;
        private MainForm form;

        /// <summary>
        /// Path from the root menu to the current one, one byte index per level. It is sent with
        /// every menu read, pushed by ClickItem, and popped by BackItem and by the device's go-back
        /// replies.
        /// </summary>
        private ArrayList menuLocation;
        /// <summary>
        /// Requests a full rebuild of Menu on the next cycle. The worker copies it into chg at the
        /// start of each cycle and clears it only if it still equals that copy, so a request raised
        /// in mid-cycle survives to the next one.
        /// </summary>
        private bool change;
        /// <summary>
        /// Value the edited item had when its edit form arrived from the device; BackItem passes it
        /// to SendValue.
        /// </summary>
        private int oldValue;
        /// <summary>
        /// True while the last menu read came back as a single item in edit form (reply count
        /// 0xFF).
        /// </summary>
        public bool isEditMode;
        /// <summary>
        /// True while Menu holds a password item in place of the real menu; during that time the
        /// real menu is kept in TempMenu.
        /// </summary>
        private bool isPass;
        /// <summary>
        /// 0 for the normal menu, 1 for the alarm list, 2 for the alarm history. ClickAlarms sets
        /// 1, the history entry sets 2, and BackItem steps it down by one.
        /// </summary>
        private int isAlarmMenu;
        public bool isAlarm;

        /// <summary>
        /// True whenever no worker is running. It is set at construction, on a failed connect and
        /// by run's outer catch, and Stop waits for it.
        /// </summary>
        public bool abort;
        public string Log;
        public string ConnectionLog;

        public ArrayList Menu;
        private ArrayList TempMenu;

        /// <summary>
        /// Payload, type code and alarm number of the write that is waiting for sendCom;
        /// sendRequest marks it as pending.
        /// </summary>
        private byte[] send_buff;
        private byte set_type;
        private byte al_no;

        private bool sendRequest;
        /// <summary>
        /// Set by the UI to fetch logs once. The worker clears it after a reply to that request, or
        /// after more than three failing cycles, and leaves the data in Logs.
        /// </summary>
        public bool GetLogs;
        public byte[] Logs;

        private Thread thread;

        /// <summary>
        /// The thread is not started here; abort starts as true so that the first Start call
        /// launches it.
        /// </summary>
        public CommThread(UpdateForm ud, MainForm f)
        {
            this.update = ud;
            this.form = f;
            this.isEditMode = false;
            this.isAlarmMenu = 0;
            this.isPass = false;

            this.abort = true;
            this.change = false;
            this.Log = "Stop";

            this.menuLocation = new ArrayList();
            this.Menu = new ArrayList();

            this.sendRequest = false;
            this.isAlarm = false;

            this.GetLogs = false;
        }

        /// <summary>
        /// Does nothing while a worker runs. Otherwise it resets the navigation and edit state and
        /// sets change, so the first cycle builds Menu from scratch.
        /// </summary>
        public void Start()
        {
            if (this.abort)
            {
                this.menuLocation.Clear();
                this.abort = false;
                this.isEditMode = false;
                this.isPass = false;
                this.Menu.Clear();
                this.sendRequest = false;
                this.isAlarm = false;
                this.change = true;
                ThreadStart ts = new ThreadStart(this.run);
                this.thread = new Thread(ts);
                this.thread.Start();
            }
        }

        /// <summary>
        /// Aborts the worker, then polls every 100 ms until run's outer catch has set abort. After
        /// that it clears the status, redraws the form directly and closes the connection.
        /// </summary>
        public void Stop()
        {
            if (this.thread != null)
            {
                this.thread.Abort();
                while (!this.abort)
                {
                    Thread.Sleep(100);
                }
                this.Log = "Stop";
                this.isAlarm = false;
                this.ConnectionLog = "";
                form.UpdateForm(false);
                Connection.Close();
            }
        }

        /// <summary>
        /// Worker body: connect, identify the device, then poll without end. It leaves only by
        /// returning after a failed connect or through the outer catch.
        /// </summary>
        private void run()
        {
            int err;
            bool isErr;

            int param;
            byte[] buff;
            byte seq;

            string connLog;
            string comLog;

            // Sequence number passed with each Send and Receive pair; it is a byte, so it wraps
            // from 255 to 0.
            seq = 0;

            try
            {
                //connect
                try
                {
                    // A false result and an exception both end the worker with abort set and the
                    // message placed in ConnectionLog.
                    if (!Connection.ComOpen(false))
                    {
                        this.ConnectionLog = "Can't connect to device!\nPlease check connection.";
                        form.Invoke(update, new object[] { false });
                        abort = true;
                        return;
                    }
                }
                catch (Exception e)
                {
                    this.ConnectionLog = e.Message;
                    form.Invoke(update, new object[] { false });
                    abort = true;
                    return;
                }
                err = 0;

                // One buffer serves every request and reply here. Each Receive overwrites it, so
                // reply bytes must be read before the next request is built in it.
                buff = new byte[Connection.MAX_BUFF_LEN];

                //device info
                while (true)
                {
                    // Device info request. It repeats every 500 ms until a valid reply arrives;
                    // from the third failure on, each failure also shows a communication error,
                    // but the loop keeps trying.
                    buff[0] = Communication.Configuration.Current.DeviceAddr;
                    buff[1] = 0x11;
                    try
                    {
                        Connection.Send(buff, 2, seq);
                        param = Connection.Receive(ref buff, seq);
                    }
                    catch (Exception)
                    {
                        param = 0;
                    }
                    seq++;
                    // A reply is rejected when it is shorter than two bytes or when its second
                    // byte has the top bit set, which marks an error reply.
                    if (param < 2 || buff[1] >= 0x80)
                    {
                        Thread.Sleep(500);
                        ++err;
                    }
                    else
                    {
                        // Bytes 10 and 11 lie inside the name string read below. Their values, and
                        // in one case version bytes 2 and 3, select MenuItem.DeviceVersion 0 to 3,
                        // which later decides how types 134 and 135 are sent.
                        if (buff[10] == 0x30 && (buff[11] == 0x37 || buff[11] == 0x39))
                            MenuItem.DeviceVersion = 0;
                        else if (buff[10] == 0x31 && buff[11] == 0x30)
                        {
                            if (buff[2] == 0x01 || (buff[2] == 0x02 && buff[3] == 0x00))
                                MenuItem.DeviceVersion = 1;
                            else
                                MenuItem.DeviceVersion = 2;
                        }
                        else
                            MenuItem.DeviceVersion = 3;

                        System.Text.ASCIIEncoding encoding = new System.Text.ASCIIEncoding();
                        int j;
                        // The name runs from byte 7 up to the first 0 or 0xFF byte, so it is at
                        // most eleven bytes long (bytes 7 to 17).
                        for (j = 7; j < 18; j++)
                        {
                            if (buff[j] == 0xff || buff[j] == 0)
                                break;
                        }
                        connLog = encoding.GetString(buff, 7, j - 7);
                        // The version prints as byte 2 and byte 3 joined by a dot, so bytes 1 and
                        // 4 give " ver:1.4". The next line prints bytes 4 to 6 as two digits each.
                        connLog += " ver:" + buff[2].ToString() + "." + buff[3].ToString();
                        connLog += " date:" + buff[4].ToString("00") + "-" + buff[5].ToString("00") + "-" + buff[6].ToString("00");
                        break;
                    }
                    if (err >= 3)
                    {
                        this.ConnectionLog = "Communication error!";
                        form.Invoke(update, new object[] { false });
                    }
                }
                comLog = "";

                //main loop
                while (true)
                {
                    isErr = false;
                    // Snapshot of change for this cycle; every rebuild decision below uses chg,
                    // not the live field.
                    bool chg = change;

                    //send temperature
                    buff[0] = Communication.Configuration.Current.DeviceAddr;
                    // In WorkAsSimple mode each command code is 16 lower, here 102 against 118;
                    // the same offset holds for every command below.
                    if (Configuration.Current.WorkAsSimple)
                        buff[1] = 102;
                    else
                        buff[1] = 118;
                    // Byte 2 is the value type, the same slot that holds set_type in sendCom's
                    // writes.
                    buff[2] = 15;
                    // The temperature goes as 8.8 fixed point, low byte first. For example, 25.5
                    // gives 6528 = 0x1980, sent as 0x80 then 0x19; a negative value keeps its
                    // two's-complement bytes.
                    param = (int)(Configuration.Current.Temperature * 256);
                    buff[3] = (byte)(param & 0x000000ff);
                    buff[4] = (byte)((param >> 8) & 0x000000ff);

                    try
                    {
                        Connection.Send(buff, 5, seq);
                        param = Connection.Receive(ref buff, seq);
                    }
                    catch (Exception)
                    {
                        param = 0;
                    }

                    seq++;
                    // A failed write only marks the cycle as failed; the reads below still run.
                    if (param < 2 || buff[1] >= 0x80)
                    {
                        comLog = "Communication error! (Write temp)";
                        isErr = true;
                    }

                    //alam state
                    buff[0] = Communication.Configuration.Current.DeviceAddr;
                    if (Configuration.Current.WorkAsSimple)
                        buff[1] = 101;
                    else
                        buff[1] = 117;

                    try
                    {
                        Connection.Send(buff, 2, seq);
                        param = Connection.Receive(ref buff, seq);
                    }
                    catch (Exception)
                    {
                        param = 0;
                    }

                    seq++;
                    // The alarm state needs a third byte. 0 means no alarm, bit 0 set means a hard
                    // alarm, and any other nonzero value means a soft alarm; the text reaches Log
                    // at the end of the cycle.
                    if (param < 3 || buff[1] >= 0x80)
                    {
                        comLog = "Communication error! (Read al.state)";
                        isErr = true;
                    }
                    else
                    {
                        if (buff[2] == 0)
                        {
                            this.isAlarm = false;
                            comLog = "";
                        }
                        else if ((buff[2] & 1) == 1)
                        {
                            this.isAlarm = true;
                            comLog = "HARD ALARM!!!";
                        }
                        else
                        {
                            this.isAlarm = true;
                            comLog = "SOFT ALARM!!!";
                        }
                    }


                    //logs
                    if (GetLogs)
                    {
                        // Log request. After a short reply GetLogs stays set, so the next cycle
                        // asks again.
                        buff[0] = Communication.Configuration.Current.DeviceAddr;
                        buff[1] = 0x4f;

                        try
                        {
                            Connection.Send(buff, 2, seq);
                            param = Connection.Receive(ref buff, seq);
                        }
                        catch (Exception)
                        {
                            param = 0;
                        }
                        seq++;

                        if (param < 3)
                        {
                            comLog = "Communication error!";
                            isErr = true;
                        }
                        else if (buff[1] > 0x80)
                        {
                            switch (buff[2])
                            {
                                case 0x01: comLog = "Not supported"; break;
                                case 0x02: comLog = "Illegal address"; break;
                                case 0x03: comLog = "Illegal value"; break;
                                case 0x04: comLog = "Command not allowed"; break;
                                case 0x05: comLog = "Out of range"; break;
                            }
                            isErr = true;
                        }
                        else if (buff[1] == 0x4f)
                        {
                            // A new 1024-byte array for each fetch, filled with the reply after
                            // its first two bytes, that is param - 2 bytes.
                            this.Logs = new byte[1024];
                            for (int i = 0; i < param - 2; i++)
                            {
                                this.Logs[i] = buff[i + 2];
                            }
                            GetLogs = false;
                        }
                        else
                        {
                            GetLogs = false;
                        }
                    }
                    // While isAlarmMenu is nonzero, the alarm list or history is read instead of
                    // the menu.
                    if (isAlarmMenu > 0)
                    {
                        buff[0] = Communication.Configuration.Current.DeviceAddr;
                        if (Configuration.Current.WorkAsSimple)
                            buff[1] = 103;
                        else
                            buff[1] = 119;
                        // History uses codes 6 lower: 103 and 119 become 97 and 113, and the
                        // replies are told apart by their low nibble.
                        if (isAlarmMenu > 1)
                            buff[1] -= 6;

                        try
                        {
                            Connection.Send(buff, 2, seq);
                            param = Connection.Receive(ref buff, seq);
                        }
                        catch (Exception)
                        {
                            param = 0;
                        }

                        seq++;
                        if (param < 3)
                        {
                            comLog = "Communication error! (Read alarms)";
                            isErr = true;
                        }
                        else if (buff[1] > 0x80)
                        {
                            switch (buff[2])
                            {
                                case 0x01: comLog = "Not supported"; break;
                                case 0x02: comLog = "Illegal address"; break;
                                case 0x03: comLog = "Illegal value"; break;
                                case 0x04: comLog = "Command not allowed"; break;
                                case 0x05: comLog = "Out of range"; break;
                            }
                            isErr = true;
                        }
                        else if ((isAlarmMenu == 1 && (buff[1] & 0x0F) == 7) || (isAlarmMenu == 2 && (buff[1] & 0x0F) == 1))
                        {
                            // Low nibble 7 (1 in history) means the whole list came in this reply.
                            // Byte 2 is the entry count, and entries start at byte 3, with each
                            // ParseAlarm call moving idx past its entry.
                            int length = buff[2];
                            int idx = 3;
                            if (chg)
                            {
                                Menu.Clear();
                                for (int j = 0; j < length; j++)
                                {
                                    MenuItem mi = MenuItem.ParseAlarm(buff, ref idx, this.isAlarmMenu == 2);
                                    mi.IsEditable = false;
                                    this.Menu.Add(mi);
                                }
                                // The list ends with an entry whose AlNo is 255; ClickItem treats
                                // that entry as the switch to history.
                                if (isAlarmMenu == 1)
                                {
                                    MenuItem mi1 = new TextItem("Alarms History", 1);
                                    mi1.AlNo = 255;
                                    this.Menu.Add(mi1);
                                }
                            }
                            // The form rebuilds its rows only when chg was set; otherwise it only
                            // redraws.
                            form.Invoke(update, new object[] { chg });
                            if (change == chg)
                                change = false;
                        }
                        else if ((isAlarmMenu == 1 && (buff[1] & 0x0F) == 8) || (isAlarmMenu == 2 && (buff[1] & 0x0F) == 2))
                        {
                            // Low nibble 8 (2 in history) marks a partial list. Pages are parsed
                            // and the next one is asked for with 104/120 (98/114 in history) until
                            // a reply has the final nibble or an error ends the loop.
                            if (chg)
                                Menu.Clear();
                            bool break1 = false;

                            //alams history
                            while (!break1)
                            {
                                // When chg is false, the pages are still fetched through to the
                                // end, but nothing is added to Menu.
                                int length = buff[2];
                                int idx = 3;
                                if (chg)
                                {
                                    for (int j = 0; j < length; j++)
                                    {
                                        MenuItem mi = MenuItem.ParseAlarm(buff, ref idx, this.isAlarmMenu == 2);
                                        mi.IsEditable = false;
                                        this.Menu.Add(mi);
                                    }
                                }

                                // The final page was already parsed above, so the loop stops
                                // before it sends another request.
                                if ((isAlarmMenu == 1 && (buff[1] & 0x0F) == 7) || (isAlarmMenu == 2 && (buff[1] & 0x0F) == 1))
                                {
                                    break1 = true;
                                    break;
                                }

                                //send
                                buff[0] = Communication.Configuration.Current.DeviceAddr;
                                if (Configuration.Current.WorkAsSimple)
                                    buff[1] = 104;
                                else
                                    buff[1] = 120;
                                if (isAlarmMenu > 1)
                                    buff[1] -= 6;


                                try
                                {
                                    Communication.Connection.Send(buff, 2, seq);
                                    param = Communication.Connection.Receive(ref buff, seq);
                                }
                                catch (Exception)
                                {
                                    param = 0;
                                }
                                seq++;

                                // A short reply ends the paging; any entries gathered so far stay
                                // in Menu.
                                if (param < 3)
                                {
                                    comLog = "Communication error! (Read alarms)";
                                    isErr = true;
                                    break1 = true;
                                }
                                else if (buff[1] > 0x80)
                                {
                                    switch (buff[2])
                                    {
                                        case 1: comLog = "Not supported"; break;
                                        case 2: comLog = "Illegal address"; break;
                                        case 3: comLog = "Illegal value"; break;
                                        case 4: comLog = "Command not allowed"; break;
                                        case 5: comLog = "Out of range"; break;
                                    }
                                    isErr = true;
                                    break1 = true;
                                    break;
                                }
                                

                            }


                            // Added only after the last page, so the history entry stays at the
                            // bottom of the list.
                            if (chg && isAlarmMenu == 1)
                            {
                                MenuItem mi1 = new TextItem("Alarms History", 1);
                                mi1.AlNo = 255;
                                this.Menu.Add(mi1);
                            }

                            form.Invoke(update, new object[] { chg });
                            if (change == chg)
                                change = false;
                        }


                    }
                    else
                    {


                        // Menu read: byte 2 holds the path length and the bytes from 3 on hold the
                        // path indexes.
                        buff[0] = Communication.Configuration.Current.DeviceAddr;
                        if (Configuration.Current.WorkAsSimple)
                            buff[1] = 99;
                        else
                            buff[1] = 115;

                        try
                        {
                            // While editing outside a password prompt, the last index (the edited
                            // item) is left off, so the enclosing menu is read and its other rows
                            // keep refreshing. For example, path [2,5] sends count 1 and index 2
                            // in a 4-byte frame.
                            if (isEditMode && !isPass)
                            {
                                buff[2] = (byte)(menuLocation.Count - 1);
                                for (int i = 0; i < menuLocation.Count - 1; i++)
                                {
                                    buff[3 + i] = (byte)menuLocation[i];
                                }
                                Connection.Send(buff, 2 + menuLocation.Count, seq);
                            }
                            else
                            {
                                // Otherwise the full path goes out: path [2,5] gives count 2 and
                                // indexes 2 and 5, in five bytes.
                                buff[2] = (byte)menuLocation.Count;
                                for (int i = 0; i < menuLocation.Count; i++)
                                {
                                    buff[3 + i] = (byte)menuLocation[i];
                                }
                                Connection.Send(buff, 3 + menuLocation.Count, seq);
                            }
                            param = Connection.Receive(ref buff, seq);
                        }
                        catch (Exception)
                        {
                            param = 0;
                        }

                        seq++;
                        if (param < 3)
                        {
                            comLog = "Communication error! (Read menu)";
                            isErr = true;
                        }
                        else if (buff[1] > 0x80)
                        {
                            switch (buff[2])
                            {
                                case 0x01: comLog = "Not supported"; break;
                                case 0x02: comLog = "Illegal address"; break;
                                case 0x03: comLog = "Illegal value"; break;
                                case 0x04: comLog = "Command not allowed"; break;
                                case 0x05: comLog = "Out of range"; break;
                            }
                            isErr = true;
                        }
                        else
                        {
                            // Byte 2 picks the case. 0 with one more byte is an order to go back
                            // that many levels; 0xFF is one item in edit form; any other value is
                            // an item count, with the reply kind in the low nibble of byte 1.
                            int length = buff[2];
                            int idx = 3;
                            if (length == 0 && param > 3)
                            {
                                //back item from MenuItem
                                for (byte i = 0; i < buff[3]; i++)
                                {
                                    // Pops at most as many levels as the path holds, and each pop
                                    // forces a rebuild.
                                    if (menuLocation.Count > 0)
                                    {
                                        menuLocation.RemoveAt(menuLocation.Count - 1);
                                        this.change = true;
                                    }
                                }
                                isPass = false;
                            }
                            else if (length == 0xff)
                            {
                                // The edit form is handled only on a rebuild cycle; later cycles
                                // in edit mode read the enclosing menu instead.
                                if (chg)
                                {
                                    MenuItem cmi;
                                    // The edited item is the row at the last path index, or the
                                    // first row when that index is past the end of Menu.
                                    if ((byte)menuLocation[menuLocation.Count - 1] < Menu.Count)
                                        cmi = (MenuItem)Menu[(byte)menuLocation[menuLocation.Count - 1]];
                                    else
                                        cmi = (MenuItem)Menu[0];
                                    //read one item only
                                    isEditMode = true;
                                    // Update returns false when the reply's item does not fit cmi,
                                    // which is handled as a password prompt or, while a prompt is
                                    // shown, as a failed login. When it fits outside a prompt, the
                                    // item's value is kept in oldValue for BackItem.
                                    if (!cmi.Update(buff, ref idx, true))
                                    {
                                        if (isPass)
                                        {
                                            //edit failed, return prev. menu
                                            isPass = false;
                                            // Restores the menu saved when the prompt appeared and
                                            // refreshes the edited item from this same reply.
                                            Menu = TempMenu;
                                            TempMenu = null;
                                            cmi = (MenuItem)Menu[(byte)menuLocation[menuLocation.Count - 1]];
                                            this.oldValue = cmi.GetValue();
                                            cmi.Update(buff, ref idx, true);
                                        }
                                        else
                                        {
                                            //user login
                                            this.isPass = true;
                                            // Keeps the first saved menu when prompts follow one
                                            // another, so the real menu is the one that comes
                                            // back.
                                            if (TempMenu == null)
                                                TempMenu = Menu;
                                            MenuItem newCmi = MenuItem.Parse(buff, ref idx);
                                            Menu = new ArrayList();
                                            Menu.Add(newCmi);
                                        }
                                        form.Invoke(update, new object[] { true });
                                    }
                                    else if (isPass)
                                    {
                                        //password (big menu)
                                        MenuItem newCmi = MenuItem.Parse(buff, ref idx);
                                        // A fitting reply while a prompt is shown replaces the
                                        // single-row menu with the newly parsed item.
                                        Menu = new ArrayList();
                                        Menu.Add(newCmi);
                                        form.Invoke(update, new object[] { true });
                                    }
                                    else
                                        this.oldValue = cmi.GetValue();
                                    if (change == chg)
                                        change = false;
                                }
                            }
                            else if ((buff[1] & 0x0F) == 3)
                            {
                                //1 item menu
                                // A list of another length is built anew, and the form must list
                                // the new rows too.
                                bool rebuild = chg || length != this.Menu.Count;
                                if (rebuild)
                                {
                                    this.Menu.Clear();
                                    for (int j = 0; j < length; j++)
                                    {
                                        MenuItem mi = MenuItem.Parse(buff, ref idx);
                                        mi.IsEditable = false;
                                        this.Menu.Add(mi);
                                    }
                                }
                                else
                                {
                                    // Same length and no change requested: rows are updated in
                                    // place in reply order, so each row must match the item at the
                                    // same position.
                                    foreach (MenuItem mi in this.Menu)
                                    {
                                        mi.Update(buff, ref idx, false);
                                    }
                                }
                                form.Invoke(update, new object[] { rebuild });
                                if (change == chg)
                                    change = false;
                            }
                            else if ((buff[1] & 0x0F) == 4)
                            {
                                //some items menu
                                if (chg)
                                    Menu.Clear();
                                // Low nibble 4 means the menu spans several replies. Each further
                                // page is asked for with code 100/116, and the last page arrives
                                // with low nibble 3.
                                bool break1 = false;
                                // Number of rows already refreshed while updating in place; rows
                                // past Menu.Count are skipped.
                                int menuC = 0;
                                while (!break1)
                                {
                                    length = buff[2];
                                    idx = 3;
                                    if (chg)
                                    {
                                        for (int j = 0; j < length; j++)
                                        {
                                            MenuItem mi = MenuItem.Parse(buff, ref idx);
                                            mi.IsEditable = false;
                                            this.Menu.Add(mi);
                                        }
                                    }
                                    else
                                    {
                                        for (int i = menuC; i < length + menuC; i++)
                                        {
                                            if (i < Menu.Count)
                                                ((MenuItem)Menu[i]).Update(buff, ref idx, false);
                                        }
                                        menuC += length;
                                    }

                                    if ((buff[1] & 0x0F) == 3)
                                    {
                                        //1 item menu
                                        break1 = true;
                                        // If the pages held a different number of rows than Menu,
                                        // a rebuild is requested for the next cycle. For example,
                                        // 12 rows read against 10 in Menu sets change.
                                        if (menuC == Menu.Count)
                                            break;
                                        this.change = true;
                                        break;
                                    }


                                    //send
                                    buff[0] = Communication.Configuration.Current.DeviceAddr;
                                    if (Configuration.Current.WorkAsSimple)
                                        buff[1] = 100;
                                    else
                                        buff[1] = 116;

                                    try
                                    {
                                        Connection.Send(buff, 2, seq);
                                        param = Connection.Receive(ref buff, seq);
                                    }
                                    catch (Exception)
                                    {
                                        param = 0;
                                    }
                                    seq++;

                                    if (param < 3)
                                    {
                                        comLog = "Communication error! (Read sepMenu)";
                                        isErr = true;
                                        break1 = true;
                                    }
                                    else if (buff[1] > 0x80)
                                    {
                                        switch (buff[2])
                                        {
                                            case 1: comLog = "Not supported"; break;
                                            case 2: comLog = "Illegal address"; break;
                                            case 3: comLog = "Illegal value"; break;
                                            case 4: comLog = "Command not allowed"; break;
                                            case 5: comLog = "Out of range"; break;
                                        }
                                        isErr = true;
                                        break1 = true;
                                        break;
                                    }
                                }

                                form.Invoke(update, new object[] { chg });
                                if (change == chg)
                                    change = false;
                            }
                        }
                    }
                    // err counts failed cycles in a row; a clean cycle resets it to zero.
                    if (isErr)
                    {
                        err++;
                    }
                    else
                    {
                        err = 0;
                    }
                    // After four failing cycles in a row, pending log fetches are dropped and Menu
                    // is rebuilt on the next good cycle.
                    if (err > 3)
                    {
                        GetLogs = false;
                        this.change = true;
                    }
                    // Status and connection text are pushed every cycle with false, so the form
                    // only redraws.
                    Log = comLog;
                    this.ConnectionLog = "Connected to " + connLog;
                    form.Invoke(update, new object[] { false });

                    // Waits ComInterval seconds (1.0 gives 1000 ms, about 100 checks) and sends
                    // any queued write, checking every 10 ms.
                    DateTime time = DateTime.Now;
                    do
                    {
                        if (sendRequest)
                        {
                            // Cleared first, so a write queued while this one is sent goes next.
                            sendRequest = false;
                            sendCom();
                        }
                        Thread.Sleep(10);
                    } while ((int)(DateTime.Now - time).TotalMilliseconds < Configuration.Current.ComInterval * 1000);
                }
            }
            catch (Exception)
            {
                // Any uncaught exception, including the abort raised by Stop, ends the worker
                // here. Setting abort lets Stop's wait finish and lets Start launch a new thread.
                this.abort = true;
            }
        }

        /// <summary>
        /// Runs on the UI thread when a row is activated; it only changes state, and the worker
        /// does the device I/O.
        /// </summary>
        public void ClickItem(MenuItem mi)
        {
            // A past alarm in the history has no action and no submenu.
            if (isAlarmMenu == 2)
                return;
            if (isAlarmMenu == 1)
            {
                if (mi.AlNo == 255)
                {
                    isAlarmMenu = 2;
                    change = true;
                }
                else
                {
                    // Selecting an alarm queues sendCom's alarm command with this number; sendCom
                    // then sets change so the list reloads.
                    this.al_no = mi.AlNo;
                    sendRequest = true;
                }
                return;
            }
            if (mi.IsEditable)
            {
                // A row in edit form is committed: its encoded value is queued and the edit and
                // password state end.
                this.send_buff = mi.SendValue(menuLocation, false, 0);
                mi.IsEditable = false;
                this.isPass = false;

                this.isEditMode = false;
                this.set_type = mi.Type;
                // Devices with DeviceVersion 0 or 1 get types 134 and 135 with the top bit
                // cleared, that is 6 and 7.
                if (MenuItem.DeviceVersion < 2)
                {
                    if (this.set_type == 134 || this.set_type == 135)
                        this.set_type &= 0x7F;
                }
                this.sendRequest = true;

                // Type 32 keeps its index on the path; every other type returns the path to the
                // enclosing menu.
                if (mi.Type != 32)
                {
                    menuLocation.RemoveAt(menuLocation.Count - 1);
                }
            }
            else
            {
                // A click on another row during an edit first leaves the edit as Back would, then
                // descends into the clicked row by its position in Menu.
                if (isEditMode)
                    BackItem();
                int idx = this.Menu.IndexOf(mi);
                menuLocation.Add((byte)idx);
                change = true;
            }
        }
        /// <summary>
        /// With ChangeImmediately, every value change is queued as a write at once; otherwise
        /// values wait for ClickItem.
        /// </summary>
        public void StateChanged(MenuItem mi)
        {
            if (Configuration.Current.ChangeImmediately)
            {
                send_buff = mi.SendValue(menuLocation, false, 0);
                this.set_type = mi.Type;

                if (MenuItem.DeviceVersion < 2)
                {
                    if (this.set_type == 134 || this.set_type == 135)
                        this.set_type &= 0x7F;
                }

                this.sendRequest = true;
            }
        }
        /// <summary>
        /// Steps back one level: history to alarm list to normal menu, otherwise it pops the path.
        /// </summary>
        public void BackItem()
        {
            if (isAlarmMenu > 0)
            {
                isAlarmMenu--;
                change = true;
                return;
            }
            if (menuLocation.Count > 0)
            {
                // Leaving an edit with ChangeImmediately calls SendValue with true and oldValue,
                // the value read when the edit began; a null result queues nothing.
                if (isEditMode && !isPass)
                {
                    MenuItem mi;
                    if ((byte)menuLocation[menuLocation.Count - 1] < Menu.Count)
                    {
                        mi = (MenuItem)Menu[(byte)this.menuLocation[menuLocation.Count - 1]];
                    }
                    else
                    {
                        mi = (MenuItem)Menu[0];
                    }
                    if (Configuration.Current.ChangeImmediately)
                    {
                        this.send_buff = mi.SendValue(menuLocation, true, this.oldValue);
                        if (this.send_buff != null)
                        {
                            this.set_type = mi.Type;

                            if (MenuItem.DeviceVersion < 2)
                            {
                                if (this.set_type == 134 || this.set_type == 135)
                                    this.set_type &= 0x7F;
                            }

                            this.sendRequest = true;
                        }
                    }
                    mi.IsEditable = false;
                    // change is not set here: after the pop, the path is the one already read
                    // during the edit, so the next cycle can update in place.
                    this.TempMenu = null;
                }
                else
                    change = true;
                isEditMode = false;
                this.isPass = false;
                menuLocation.RemoveAt(menuLocation.Count - 1);
            }
        }

        /// <summary>
        /// Runs on the worker between cycles, with its own buffers and a sequence number that
        /// starts at 0. Each command is tried up to three times, and every failure is reported in
        /// Log.
        /// </summary>
        private void sendCom()
        {
            byte[] buff = new byte[Connection.MAX_BUFF_LEN];
            byte seq = 0;

            buff[0] = Communication.Configuration.Current.DeviceAddr;

            // In the alarm list, the queued request is the alarm command (105/121) with the
            // selected AlNo in byte 2.
            if (this.isAlarmMenu == 1)
            {
                if (Configuration.Current.WorkAsSimple)
                    buff[1] = 105;
                else
                    buff[1] = 121;

                buff[2] = this.al_no;

                int isErr = 0;

                bool error;
                byte[] rec_buff = new byte[Connection.MAX_BUFF_LEN];
                do
                {
                    error = false;
                    int param;
                    try
                    {
                        Connection.Send(buff, 3, seq);
                        param = Connection.Receive(ref rec_buff, seq);
                    }
                    catch (Exception)
                    {
                        param = 0;
                    }
                    seq++;
                    if (param < 3)
                    {
                        this.Log = "Communication error!";
                        form.Invoke(update, new object[] { false });
                        isErr++;
                        error = true;
                    }
                    else if (rec_buff[1] > 0x80)
                    {
                        switch (rec_buff[2])
                        {
                            case 0x01: Log = "Not supported"; break;
                            case 0x02: Log = "Illegal address"; break;
                            case 0x03: Log = "Illegal value"; break;
                            case 0x04: Log = "Command not allowed"; break;
                            case 0x05: Log = "Out of range"; break;
                        }
                        form.Invoke(update, new object[] { false });
                        isErr++;
                        error = true;
                    }
                } while (error && isErr < 3);
                // The list reloads on the next cycle whether or not the command succeeded.
                this.change = true;
                return;
            }
            // The UI may queue the next write meanwhile; this one is sent from its own reference.
            byte[] send_buff = this.send_buff;
            // Write frame: address, code 102/118, set_type, then the SendValue payload; its length
            // is the payload length plus 3.
            if (Configuration.Current.WorkAsSimple)
                buff[1] = 102;
            else
                buff[1] = 118;
            buff[2] = set_type;
            for (int i = 0; i < send_buff.Length; i++)
            {
                buff[3 + i] = send_buff[i];
            }

            int err = 0;

            bool err_f;
            byte[] buff2 = new byte[Connection.MAX_BUFF_LEN];
            do
            {
                err_f = false;
                int param;
                try
                {
                    Connection.Send(buff, send_buff.Length + 3, seq);
                    param = Connection.Receive(ref buff2, seq);
                }
                catch (Exception)
                {
                    param = 0;
                }
                seq++;

                if (param < 3)
                {
                    this.Log = "Communication error!";
                    form.Invoke(update, new object[] { false });
                    err++;
                    err_f = true;
                }
                else if (buff2[1] > 0x80)
                {
                    switch (buff2[2])
                    {
                        case 0x01: Log = "Not supported"; break;
                        case 0x02: Log = "Illegal address"; break;
                        case 0x03: Log = "Illegal value"; break;
                        case 0x04: Log = "Command not allowed"; break;
                        case 0x05: Log = "Out of range"; break;
                    }
                    form.Invoke(update, new object[] { false });
                    err++;
                    err_f = true;
                }
            } while (err_f && err < 3);

            // An acknowledgement with low nibble 6 for a type 32 write triggers a rebuild of the
            // current menu.
            if ((buff2[1] & 0x0f) == 6)
            {
                if (this.set_type == 32)
                {
                    this.change = true;
                }

            }
            else if ((buff2[1] & 0x0f) == 3)
            {
                // The reply carries a menu: a count of 0xFF is one item in edit form, such as the
                // password prompt of an item that has locked again.
                byte idx = buff2[2];
                int i = 3;
                // Menu is replaced with the single item at once, and change is cleared so the next
                // cycle does not rebuild over it; other counts are ignored.
                if (idx == 0xff)
                {
                    Menu.Clear();
                    MenuItem mi = MenuItem.Parse(buff2, ref i);
                    Menu.Add(mi);
                    form.Invoke(update, new object[] { true });
                    this.change = false;
                }
            }


        }

        /// <summary>
        /// The alarm list replaces the menu from the next cycle on.
        /// </summary>
        public void ClickAlarms()
        {
            this.isAlarmMenu = 1;
            this.change = true;
        }

        /// <summary>
        /// Only forces a rebuild; every request reads the device address from
        /// Communication.Configuration again.
        /// </summary>
        public void AddressChanged()
        {
            this.change = true;
        }
    }
}
