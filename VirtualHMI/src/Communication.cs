/*
 * Runs a background thread that polls a device over SerialCom in a fixed cycle and mirrors its
 * menu and alarm state into Menu for MainForm. Start launches run, which opens the link and checks
 * the device type. It then loops: write Temperature, read the alarm state, fetch logs if asked,
 * read either the alarm list or the menu at the path in menuLocation, then wait ComPeriod
 * milliseconds while sending any queued write through sendCom. ClickItem, StateChanged, BackItem
 * and ClickAlarms make no device calls; they only change menuLocation, the mode flags and change,
 * or queue a write with sendRequest, and the next cycle acts on them. Cycle results reach the form
 * by Invoke of the update delegate, whose argument says whether Menu was rebuilt.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.Collections;

namespace VirtualHMI
{
    public class Communication
    {
        /// <summary>
        /// Callback run on the UI thread through form.Invoke; its flag is true when Menu was
        /// rebuilt and false when only item values or Log changed.
        /// </summary>
        public delegate void UpdateForm(bool change);

        UpdateForm update;
        //
        MainForm form;
        //
        ArrayList menuLocation;
        /// <summary>
        /// Holds the real Menu while the isPass state replaces it with one parsed item, so it can
        /// be put back when that state ends; null otherwise.
        /// </summary>
        ArrayList TempMenu;
        /// <summary>
        /// Set by UI calls and by repeated errors to make the next cycle rebuild Menu from scratch
        /// instead of updating values in place; run snapshots it into change_copy at the start of
        /// each cycle.
        /// </summary>
        bool change;
        /// <summary>
        /// Value of the edited item taken from GetValue when its edit reply is applied; BackItem
        /// sends it back when changeImmed is set.
        /// </summary>
        int oldValue;
        /// <summary>
        /// True while the device answers the menu request with an edit reply (count 255); while set
        /// without isPass, the request leaves the last path index off.
        /// </summary>
        public bool isEditMode;
        /// <summary>
        /// When true, each state change of an item is written at once through StateChanged, and
        /// BackItem writes oldValue back on leaving an edit.
        /// </summary>
        public bool changeImmed;
        /// <summary>
        /// True while Menu shows the single item the device sent in place of the edit value; the
        /// request then carries the full path.
        /// </summary>
        bool isPass;
        /// <summary>
        /// 0 shows the normal menu, 1 the alarm list, 2 the alarm history; ClickAlarms sets 1, the
        /// history entry sets 2, and BackItem steps down by one.
        /// </summary>
        int isAlarmMenu;
        /// <summary>
        /// Set from the alarm state byte each cycle; while true, Log shows the alarm text instead
        /// of Run.
        /// </summary>
        public bool isAlarm;
        //
        public bool abort;
        /// <summary>
        /// Status text for the form; run, Stop and sendCom all overwrite it.
        /// </summary>
        public string Log;
        /// <summary>
        /// Items the form shows; run and sendCom clear, replace or update them in place.
        /// </summary>
        public ArrayList Menu;
        /// <summary>
        /// Written to the device at the start of every cycle as a 16-bit value in steps of 1/256.
        /// </summary>
        public decimal Temperature;
        //
        byte[] send_buff;
        /// <summary>
        /// Type byte of the write frame, taken from the item whose packed value is in send_buff.
        /// </summary>
        byte set_type;
        /// <summary>
        /// Alarm number picked in the alarm list; sendCom sends it when isAlarmMenu is 1.
        /// </summary>
        byte al_no;
        /// <summary>
        /// Set by UI calls to queue one write; the wait phase of run clears it and calls sendCom.
        /// </summary>
        bool sendRequest;
        /// <summary>
        /// One-shot request: the next cycle reads logs into Logs and then clears this flag, whether
        /// or not the read worked.
        /// </summary>
        public bool GetLogs;
        /// <summary>
        /// Receives the log bytes that follow the two-byte reply header; bytes past the new length
        /// keep their earlier contents.
        /// </summary>
        public byte[] Logs;
        //
        Thread thread;

        /// <summary>
        /// abort starts true, which marks that no poll thread is running and lets the first Start
        /// go ahead.
        /// </summary>
        public Communication(UpdateForm ud, MainForm f)
        {
            update = ud;
            form = f;
            isEditMode = false;
            changeImmed = false;
            //
            isAlarmMenu = 0;
            isPass = false;
            //
            abort = true;
            change = false;
            Log = "Stop";
            //
            menuLocation = new ArrayList();
            Menu = new ArrayList();
            //
            sendRequest = false;
            isAlarm = false;
            //
            GetLogs = false;
            Logs = new byte[1024];
        }

        /// <summary>
        /// Does nothing while a poll thread runs (abort false). It resets the path and the mode
        /// flags and sets change, so the first cycle builds Menu from scratch.
        /// </summary>
        public void Start()
        {
            if (abort == true)
            {
                menuLocation.Clear();
                abort = false;
                isEditMode = false;
                isPass = false;
                //
                Menu.Clear();
                sendRequest = false;
                isAlarm = false;
                //
                change = true;
                ThreadStart threadStart = new ThreadStart(run);
                thread = new Thread(threadStart);
                thread.Start();
            }
        }

        /// <summary>
        /// Aborts the poll thread, then waits in 100 ms steps until run's outer catch has set
        /// abort. Only after that are Log and the form updated and the port closed.
        /// </summary>
        public void Stop()
        {
            if (thread != null)
            {
                thread.Abort();
                while (abort == false)
                {
                    Thread.Sleep(100);
                }
                Log = "Stop";
                // Called directly, not through Invoke, so it runs on the thread that called Stop.
                form.UpdateForm(false);
                SerialCom.Close();
            }
        }

        /// <summary>
        /// Body of the poll thread. Any exception, including the abort raised by Stop, lands in the
        /// outer catch and sets abort, the flag that Stop waits on and Start checks.
        /// </summary>
        void run()
        {
            try
            {
                try
                {
                    // A failed open, by a false return or an exception, is reported to the form
                    // and ends the thread with abort set, so Start can be called again.
                    if (SerialCom.Open(Config.ComPort, Config.LocalAddr, Config.RemoteAddr, Config.EthPort, Config.isServer, GlobalConst.Boudrate[Config.BoudrateIndex], Config.Timeout) == false)
                    {
                        Log = "Can't connected to device!\nPlease check connection.";
                        form.Invoke(update, new object[1] { false });
                        abort = true;
                        return;
                    }
                }
                catch (Exception ex)
                {
                    Log = ex.Message;
                    form.Invoke(update, new object[1] { false });
                    abort = true;
                    return;
                }

                //Ckeck device type
                int id_try = 0;
                // One 265-byte buffer serves every request and reply of the loop. Recive writes
                // the reply into it, so each request rebuilds its bytes first.
                byte[] rec = new byte[265];
                while (true)
                {
                    // Identification request of two bytes: device address, then 17. A reply
                    // shorter than 2 bytes, or with bit 7 of byte 1 set, counts as a failure and
                    // is retried after 500 ms.
                    rec[0] = Config.DeviceAddr;
                    rec[1] = 17;
                    SerialCom.Send(rec, 2);
                    uint rxlen = SerialCom.Recive(ref rec);
                    if (rxlen < 2 || rec[1] >= 128)
                    {
                        System.Threading.Thread.Sleep(500);
                        id_try++;
                    }
                    else
                    {
                        // Reply bytes 10 and 11 decide MenuItem.OldDevice: the characters '0' then
                        // '7' or '9' set it, and anything else clears it.
                        if (rec[10] == '0')
                        {
                            if (rec[11] == '7' || rec[11] == '9')
                            {
                                MenuItem.OldDevice = true;
                                break;
                            }
                        }
                        MenuItem.OldDevice = false;
                        break;
                    }
                    // From the third failed try on, each further failure reports a communication
                    // error, but the loop keeps trying.
                    if (id_try >= 3)
                    {
                        Log = "Communication error!";
                        form.Invoke(update, new object[1] { false });
                    }
                }

                //
                int error_count = 0;
                // Text of the latest failure or alarm in this cycle; the form sees it only when
                // error_count passes 3 or an alarm is active.
                string errorLog = "";
                while (true)
                {
                    bool Error = false;
                    // UI calls may set change while this cycle runs. The clears below reset it
                    // only when it still equals this snapshot, so a request made after a false
                    // snapshot lives on to the next cycle.
                    bool change_copy = change;
                    //write temperature
                    rec[0] = Config.DeviceAddr;
                    if (Config.WorkAsSimple == true)
                        rec[1] = (byte)'f';
                    else
                        rec[1] = (byte)'v';//118;
                    rec[2] = 15;
                    //
                    int t = (int)((Decimal.Floor(Temperature) * 256) + ((Temperature - Decimal.Floor(Temperature))*256));
                    rec[3] = (byte)t;
                    rec[4] = (byte)(t >> 8);
                    //
                    SerialCom.Send(rec, 5);
                    uint len = SerialCom.Recive(ref rec);
                    // A failed write is noted and the cycle goes on; a later message in the same
                    // cycle overwrites errorLog.
                    if (len < 2 || rec[1] >= 128)
                    {
                        errorLog = "Communication error! (Write temp)";
                        Error = true;
                    }
                    //read alarm state
                    rec[0] = Config.DeviceAddr;
                    if (Config.WorkAsSimple == true)
                        rec[1] = (byte)'e';
                    else
                        rec[1] = (byte)'u';
                    SerialCom.Send(rec, 2);
                    len = SerialCom.Recive(ref rec);
                    if (len < 3 || rec[1] >= 128)
                    {
                        errorLog = "Communication error! (Read al.state)";
                        Error = true;
                    }
                    else
                    {
                        // Byte 2 of 0 means no alarm and also empties errorLog; bit 0 set gives
                        // the hard alarm text, and any other nonzero value gives the soft alarm
                        // text.
                        if (rec[2] == 0)
                        {
                            isAlarm = false;
                            errorLog = "";
                        }
                        else if ((rec[2] & 1) == 1)
                        {
                            isAlarm = true;
                            errorLog = "HARD ALARM!!!";
                        }
                        else
                        {
                            isAlarm = true; //Send or not SOFT ALARM
                            errorLog = "SOFT ALARM!!!";
                        }
                    }

                    // Log read with command 'O'. Error replies have byte 1 above 128 and a code in
                    // byte 2; codes 1 to 5 become text, and other codes leave errorLog as it was.
                    if (GetLogs == true)
                    {
                        rec[0] = Config.DeviceAddr;
                        rec[1] = (byte)'O';
                        SerialCom.Send(rec, 2);
                        len = SerialCom.Recive(ref rec);
                        if (len < 3)
                        {
                            errorLog = "Communication error!";
                            Error = true;
                        }
                        else if (rec[1] > 128)
                        {
                            switch (rec[2])
                            {
                                case 1: errorLog = "Not supported"; break;
                                case 2: errorLog = "Illegal address"; break;
                                case 3: errorLog = "Illegal value"; break;
                                case 4: errorLog = "Command not allowed"; break;
                                case 5: errorLog = "Out of range"; break;
                            }
                            Error = true;
                        }
                        else if (rec[1] == 'O')
                        {
                            // Copies the len - 2 bytes after address and command into Logs,
                            // starting at index 0.
                            for (int n = 0; n < len - 2; n++)
                            {
                                Logs[n] = rec[n + 2];
                            }
                        }
                        GetLogs = false;
                    }

                    // At an alarm level the alarm list is read in place of the menu, with 'g' or
                    // 'w' asking for the first reply.
                    if (isAlarmMenu > 0)
                    {
                        rec[0] = Config.DeviceAddr;
                        if (Config.WorkAsSimple == true)
                            rec[1] = (byte)'g';
                        else
                            rec[1] = (byte)'w';
                        // At the history level the command byte is lowered by 6; for example, 'w'
                        // (119) becomes 'q' (113).
                        if (isAlarmMenu > 1)
                            rec[1] -= 6;

                        SerialCom.Send(rec, 2);
                        len = SerialCom.Recive(ref rec);
                        if (len < 3)
                        {
                            errorLog = "Communication error! (Read alarms)";
                            Error = true;
                        }
                        else if (rec[1] > 128)
                        {
                            switch (rec[2])
                            {
                                case 1: errorLog = "Not supported"; break;
                                case 2: errorLog = "Illegal address"; break;
                                case 3: errorLog = "Illegal value"; break;
                                case 4: errorLog = "Command not allowed"; break;
                                case 5: errorLog = "Out of range"; break;
                            }
                            Error = true;
                        }
                        else if ((isAlarmMenu == 1) && ((rec[1] & 0x0f) == 7) || (isAlarmMenu == 2) && ((rec[1] & 0x0f) == 1))
                        {
                            int count = rec[2];
                            int ptr = 3;
                            if (change_copy == true)
                            {
                                Menu.Clear();
                                for (int n = 0; n < count; n++)
                                {
                                    MenuItem mi = MenuItem.ParseAlarm(rec, ref ptr);
                                    mi.IsEditable = false;
                                    Menu.Add(mi);
                                }
                                // Level 1 ends with a text entry whose AlNo of 255 ClickItem
                                // treats as the switch to the history.
                                if (isAlarmMenu == 1)
                                {
                                    MenuItem mi = new TextItem("Alarms History");
                                    mi.AlNo = 255;
                                    Menu.Add(mi);
                                }
                            }
                            //
                            form.Invoke(update, new object[1] { change_copy });
                            //
                            if (change == change_copy)
                                change = false;
                        }
                        else if ((isAlarmMenu == 1) && ((rec[1] & 0x0f) == 8) || (isAlarmMenu == 2) && ((rec[1] & 0x0f) == 2))
                        {
                            // Nibble 8 at level 1, or 2 at level 2, means more parts follow. Each
                            // part is parsed, then the next one is asked for with 'h' or 'x'
                            // (lowered by 6 at level 2), until a reply carries the final nibble or
                            // an error ends the loop. Parts are appended only when rebuilding;
                            // otherwise they are read and dropped.
                            if (change_copy == true)
                                Menu.Clear();
                            bool continue_checking = false;
                            while (continue_checking == false)
                            {
                                int count = rec[2];
                                int ptr = 3;
                                if (change_copy == true)
                                {
                                    for (int n = 0; n < count; n++)
                                    {
                                        MenuItem mi = MenuItem.ParseAlarm(rec, ref ptr);
                                        mi.IsEditable = false;
                                        Menu.Add(mi);
                                    }
                                }
                                
                                // Checked after parsing, so the items of the final part are added
                                // too.
                                if ((isAlarmMenu == 1) && ((rec[1] & 0x0f) == 7) || (isAlarmMenu == 2) && ((rec[1] & 0x0f) == 1))
                                {
                                    continue_checking = true;
                                    break;
                                }
                                rec[0] = Config.DeviceAddr;
                                if (Config.WorkAsSimple == true)
                                    rec[1] = (byte)'h';
                                else
                                    rec[1] = (byte)'x';
                                if (isAlarmMenu > 1)
                                    rec[1] -= 6;

                                SerialCom.Send(rec, 2);
                                len = SerialCom.Recive(ref rec);
                                // On a short or error reply the loop ends, the list keeps the
                                // parts read so far, and the form is still updated below.
                                if (len < 3)
                                {
                                    errorLog = "Communication error! (Read alarms)";
                                    Error = true;
                                    continue_checking = true;
                                }
                                else if (rec[1] > 128)
                                {
                                    switch (rec[2])
                                    {
                                        case 1: errorLog = "Not supported"; break;
                                        case 2: errorLog = "Illegal address"; break;
                                        case 3: errorLog = "Illegal value"; break;
                                        case 4: errorLog = "Command not allowed"; break;
                                        case 5: errorLog = "Out of range"; break;
                                    }
                                    Error = true;
                                    continue_checking = true;
                                    break;
                                }
                            }

                            if (isAlarmMenu == 1 && change_copy == true)
                            {
                                MenuItem mi = new TextItem("Alarms History");
                                mi.AlNo = 255;
                                Menu.Add(mi);
                            }
                            //
                            form.Invoke(update, new object[1] { change_copy });
                            //
                            if (change == change_copy)
                                change = false;
                        }
                    }
                    else
                    {
                        //send request!
                        rec[0] = Config.DeviceAddr;
                        // Menu request: address, 'c' or 's', the path length, then the indexes
                        // from menuLocation, one byte each.
                        if (Config.WorkAsSimple == true)
                            rec[1] = (byte)'c';
                        else
                            rec[1] = (byte)'s';//s - 115
                        // While editing outside the isPass state, the last index (the edited item)
                        // is left off. Path [2,0,4] then sends length 2 and bytes 2,0: 2 + 3 = 5
                        // bytes in all, which equals 3 + (Count - 1).
                        if (isEditMode && !isPass)
                        {
                            rec[2] = (byte)(menuLocation.Count - 1);
                            for (int n = 0; n < menuLocation.Count - 1; n++)
                                rec[3 + n] = (byte)menuLocation[n];
                            SerialCom.Send(rec, (uint)(2 + (menuLocation.Count)));
                        }
                        else
                        {
                            // Otherwise the full path is sent; an empty path gives the 3-byte
                            // frame of address, command and 0.
                            rec[2] = (byte)(menuLocation.Count);
                            for (int n = 0; n < menuLocation.Count; n++)
                                rec[3 + n] = (byte)menuLocation[n];
                            SerialCom.Send(rec, (uint)(3 + (menuLocation.Count)));
                        }
                        uint rxlen = SerialCom.Recive(ref rec);

                        if (rxlen < 3)
                        {
                            errorLog = "Communication error! (Read menu)";
                            Error = true;
                        }
                        else if (rec[1] > 128)
                        {
                            switch (rec[2])
                            {
                                case 1: errorLog = "Not supported"; break;
                                case 2: errorLog = "Illegal address"; break;
                                case 3: errorLog = "Illegal value"; break;
                                case 4: errorLog = "Command not allowed"; break;
                                case 5: errorLog = "Out of range"; break;
                            }
                            Error = true;
                        }
                        else
                        {
                            int count = rec[2];
                            int ptr = 3;
                            // Count 0 with at least one more byte: byte 3 says how many levels to
                            // pop off menuLocation, stopping at the root, and each pop asks for a
                            // rebuild. The isPass state ends here too.
                            if (count == 0 && rxlen > 3)
                            {
                                for (byte n = 0; n < rec[3]; n++)
                                {
                                    if (menuLocation.Count > 0)
                                    {
                                        menuLocation.RemoveAt(menuLocation.Count - 1);
                                        change = true;
                                    }
                                }
                                if (isPass == true)
                                    isPass = false;
                            }
                            else if (count == 255) //edit on mode
                            {
                                // The edit reply is applied only on rebuild cycles. The edited
                                // item is the one at the last path index, or the first item if
                                // that index is past the end of Menu.
                                if (change_copy == true)
                                {
                                    MenuItem mi;
                                    if ((byte)menuLocation[menuLocation.Count - 1] < Menu.Count)
                                        mi = (MenuItem)Menu[(byte)menuLocation[menuLocation.Count - 1]];
                                    else
                                        mi = (MenuItem)Menu[0];
                                    isEditMode = true;

                                    {
                                        // Update returning false means the reply does not fit the
                                        // edited item. Outside isPass, Menu is saved in TempMenu
                                        // (only if nothing is saved yet) and replaced by the one
                                        // item parsed from the reply. Inside isPass, the saved
                                        // Menu comes back, oldValue is taken again and the reply
                                        // is applied to the real item.
                                        bool update_result = mi.Update(rec, ref ptr, true);
                                        if (update_result == false)
                                        {
                                            if (isPass == true)
                                            {
                                                isPass = false;
                                                Menu = TempMenu;
                                                TempMenu = null;
                                                mi = (MenuItem)Menu[(byte)menuLocation[menuLocation.Count - 1]];
                                                oldValue = mi.GetValue();
                                                mi.Update(rec, ref ptr, true);
                                            }
                                            else
                                            {
                                                isPass = true;
                                                if (TempMenu == null) TempMenu = Menu;
                                                MenuItem mi_pass = MenuItem.Parse(rec, ref ptr);
                                                Menu = new ArrayList();
                                                Menu.Add(mi_pass);
                                            }
                                            form.Invoke(update, new object[1] { true });
                                        }
                                        else if (isPass == true)
                                        {
                                            // Still in the isPass state and the reply fits: the
                                            // shown item is replaced by a fresh parse of the
                                            // reply.
                                            MenuItem mi_pass = MenuItem.Parse(rec, ref ptr);
                                            Menu = new ArrayList();
                                            Menu.Add(mi_pass);

                                            form.Invoke(update, new object[1] { true });
                                        }
                                        else
                                        {
                                            // Normal edit: keeps the value the device reports, for
                                            // BackItem to send back.
                                            oldValue = mi.GetValue();
                                        }

                                        if (change == change_copy)
                                            change = false;
                                    }
                                }
                            }
                            else if ((rec[1] & 0x0f) == 3)    //Simple menu
                            {
                                // Nibble 3: the whole menu is in this reply. A rebuild parses
                                // fresh items and marks them not editable; otherwise the existing
                                // items read their new values in order from the same layout.
                                if (change_copy == true)
                                {
                                    Menu.Clear();
                                    for (int n = 0; n < count; n++)
                                    {
                                        MenuItem mi = MenuItem.Parse(rec, ref ptr);
                                        mi.IsEditable = false;
                                        Menu.Add(mi);
                                    }
                                }
                                else
                                {
                                    foreach (MenuItem mi in Menu)
                                    {
                                        mi.Update(rec, ref ptr, false);
                                    }
                                }
                                form.Invoke(update, new object[1] { change_copy });
                                if (change == change_copy)
                                    change = false;
                            }
                            else if ((rec[1] & 0x0f) == 4)   //sub menu
                            {
                                // Nibble 4: the menu arrives in parts, fetched with 'd' or 't'
                                // until a part with nibble 3 comes. offset counts the items
                                // already updated, so each part's values reach the right items;
                                // positions past the end of Menu are skipped.
                                if (change_copy == true)
                                    Menu.Clear();
                                bool continue_checking = false;
                                int offset = 0;
                                while (continue_checking == false)
                                {
                                    count = rec[2];
                                    ptr = 3;
                                    if (change_copy == true)
                                    {
                                        for (int n = 0; n < count; n++)
                                        {
                                            MenuItem mi = MenuItem.Parse(rec, ref ptr);
                                            mi.IsEditable = false;
                                            Menu.Add(mi);
                                        }
                                    }
                                    else
                                    {
                                        for (int n = offset; n < count + offset; n++)
                                        {
                                            if (n < Menu.Count)
                                            {
                                                MenuItem mi = (MenuItem)Menu[n];
                                                mi.Update(rec, ref ptr, false);
                                            }
                                        }
                                        offset += count;
                                    }
                                    // Checked after the part is handled, so the last part's items
                                    // count too.
                                    if ((rec[1] & 0x0f) == 3)
                                    {
                                        continue_checking = true;
                                        break;
                                    }
                                    rec[0] = Config.DeviceAddr;
                                    if (Config.WorkAsSimple == true)
                                        rec[1] = (byte)'d';
                                    else
                                        rec[1] = (byte)'t';

                                    SerialCom.Send(rec, 2);
                                    len = SerialCom.Recive(ref rec);
                                    if (len < 3)
                                    {
                                        errorLog = "Communication error! (Read sepMenu)";
                                        Error = true;
                                        continue_checking = true;
                                    }
                                    else if (rec[1] > 128)
                                    {
                                        switch (rec[2])
                                        {
                                            case 1: errorLog = "Not supported"; break;
                                            case 2: errorLog = "Illegal address"; break;
                                            case 3: errorLog = "Illegal value"; break;
                                            case 4: errorLog = "Command not allowed"; break;
                                            case 5: errorLog = "Out of range"; break;
                                        }
                                        Error = true;
                                        continue_checking = true;
                                        break;
                                    }
                                }
                                form.Invoke(update, new object[1] { change_copy });
                                if (change == change_copy)
                                    change = false;
                            }
                        }
                    }
                    //stop device
                    if (Error == true)
                        error_count++;
                    else
                        error_count = 0;
                    // error_count counts failing cycles in a row. Only after four in a row does
                    // the form get errorLog, and change is set so the menu is rebuilt once the
                    // device answers again. One to three failures with no alarm leave Log as it
                    // was.
                    if (error_count > 3)
                    {
                        change = true;
                        Log = errorLog;
                        form.Invoke(update, new object[1] { false });
                    }
                    else if (isAlarm == true)
                    {
                        // The alarm text is stored without calling the form.
                        Log = errorLog;
                    }
                    else if (error_count == 0)
                    {
                        Log = "Run";
                        form.Invoke(update, new object[1] { false });
                    }

                    //Wait.
                    DateTime now_t = DateTime.Now;
                    TimeSpan span;
                    do
                    {
                        if (sendRequest == true)
                        {
                            // Cleared first, so a request queued while this one is sent goes next.
                            sendRequest = false;
                            //send to device. if error repeat max 3, if error then device has been stopped
                            sendCom();
                        }
                        Thread.Sleep(10);
                        DateTime end_t = DateTime.Now;
                        span = end_t - now_t;
                    } while ((int)span.TotalMilliseconds < Config.ComPeriod);
                    //Wait end
                }
                //

            }
            catch (System.Exception)
            {
                abort = true;
            }
        }

        /// <summary>
        /// Turns a click on mi into state for the poll thread. In the alarm list, the history entry
        /// (AlNo 255) moves to level 2, and any other alarm queues a write of its number through
        /// sendCom.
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
                    return;
                }
                al_no = mi.AlNo;
                sendRequest = true;
                return;
            }

            //change value
            if (mi.IsEditable)
            {
                // An item already in edit is committed: SendValue packs its value, which is
                // queued, and edit mode ends. For types other than 32 the edited item's index is
                // popped; for type 32 it stays on the path.
                send_buff = mi.SendValue(menuLocation, false, 0);
                if (mi.Type != 32)
                    menuLocation.RemoveAt(menuLocation.Count - 1);
                mi.IsEditable = false;
                isPass = false;
                isEditMode = false;
                set_type = mi.Type;
                sendRequest = true;
                return;
            }

            //if edit one item < 20080328 have bug >>
            if (isEditMode == true)
            {
                // A click made while another item is in edit first leaves that edit, as the back
                // step would.
                BackItem();
            }
            //select item
            int index = Menu.IndexOf(mi);
            // The clicked item's position joins the path, and change makes the next cycle request
            // that submenu and rebuild Menu.
            menuLocation.Add((byte)index);
            change = true;
        }

        /// <summary>
        /// With changeImmed set, each state change is queued as a write at once while the item
        /// stays in edit; otherwise this does nothing, and the value goes out when ClickItem
        /// commits it.
        /// </summary>
        public void StateChanged(MenuItem mi)
        {
            if (changeImmed == true)
            {
                //change value;
                send_buff = mi.SendValue(menuLocation, false, 0);
                set_type = mi.Type;
                sendRequest = true;
            }
        }

        /// <summary>
        /// Steps back one level, alarm levels first: level 2 goes to 1, and level 1 goes to the
        /// normal menu. Otherwise the last path index is popped. Leaving an edit with changeImmed
        /// queues oldValue, but only if SendValue returns a buffer, and drops TempMenu without
        /// setting change. With an empty path and no alarm level it does nothing.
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
                if (isEditMode == true && isPass == false)
                {
                    MenuItem mi;
                    if ((byte)menuLocation[menuLocation.Count - 1] < Menu.Count)
                        mi = (MenuItem)Menu[(byte)menuLocation[menuLocation.Count - 1]];
                    else
                        mi = (MenuItem)Menu[0];
                    if (changeImmed == true)
                    {
                        send_buff = mi.SendValue(menuLocation, true, oldValue);
                        if (send_buff != null)
                        {
                            set_type = mi.Type;
                            sendRequest = true;
                        }
                    }
                    menuLocation.RemoveAt(menuLocation.Count - 1);
                    mi.IsEditable = false;
                    TempMenu = null;
                }
                else
                {
                    change = true;
                    menuLocation.RemoveAt(menuLocation.Count - 1);
                }
                isEditMode = false;
                isPass = false;
            }
        }

        /// <summary>
        /// Runs on the poll thread during the wait phase and sends the one queued write. It tries
        /// up to three times in all while the reply is short or an error, and each failure sets Log
        /// and tells the form.
        /// </summary>
        void sendCom()
        {
            byte[] rec = new byte[265];
            rec[0] = Config.DeviceAddr;
            int error_count;
            bool Error;
            if (isAlarmMenu == 1)
            {
                if (Config.WorkAsSimple == true)
                    rec[1] = (byte)'i';
                else
                    rec[1] = (byte)'y';
                rec[2] = al_no;
                error_count = 0;
                Error = false;
                // Replies go to a separate buffer, so rec keeps the request bytes for each retry.
                byte[] rec1 = new byte[265];
                do
                {
                    Error = false;
                    SerialCom.Send(rec, 3);
                    uint rxlen = SerialCom.Recive(ref rec1);
                    if (rxlen < 3)
                    {
                        Log = "Communication error!";
                        form.Invoke(update, new object[1] { false });
                        error_count++;
                        Error = true;
                    }
                    else if (rec1[1] > 128)
                    {
                        switch (rec1[2])
                        {
                            case 1: Log = "Not supported"; break;
                            case 2: Log = "Illegal address"; break;
                            case 3: Log = "Illegal value"; break;
                            case 4: Log = "Command not allowed"; break;
                            case 5: Log = "Out of range"; break;
                        }
                        form.Invoke(update, new object[1] { false });
                        error_count++;
                        Error = true;
                    }
                } while (Error == true && error_count < 3);
                // The alarm list is rebuilt on the next cycle, whatever the outcome.
                change = true;
                return;
            }
            
            // Value write frame: address, 'f' or 'v', set_type, then send_buff; a 2-byte send_buff
            // gives a 5-byte frame.
            if (Config.WorkAsSimple == true)
                rec[1] = (byte)'f';
            else
                rec[1] = (byte)'v';//118;
            rec[2] = set_type;
            // The UI may queue the next request meanwhile; this one is sent from its own reference.
            byte[] send_buff = this.send_buff;
            for (int n = 0; n < send_buff.Length; n++)
                rec[3 + n] = send_buff[n];
            error_count = 0;
            Error = false;
            byte[] rec_buff = new byte[265];
            do
            {
                Error = false;
                SerialCom.Send(rec, (uint)(send_buff.Length + 3));
                uint rxlen = SerialCom.Recive(ref rec_buff);
                if (rxlen < 3)
                {
                    Log = "Communication error!";
                    form.Invoke(update, new object[1] { false });
                    error_count++;
                    Error = true;
                }
                else if (rec_buff[1] > 128)
                {
                    switch (rec_buff[2])
                    {
                        case 1: Log = "Not supported"; break;
                        case 2: Log = "Illegal address"; break;
                        case 3: Log = "Illegal value"; break;
                        case 4: Log = "Command not allowed"; break;
                        case 5: Log = "Out of range"; break;
                    }
                    form.Invoke(update, new object[1] { false });
                    error_count++;
                    Error = true;
                }
            } while (Error == true && error_count < 3);
            //below turn just for new refrigeration.
            if ((rec_buff[1] & 0x0f) == 6 && set_type == 32)
            {
                // A reply with low nibble 6 to a type-32 write asks for a rebuild on the next
                // cycle.
                change = true;
                return;
            }
            //new refrigeration.
            else if ((rec_buff[1] & 0x0f) == 3)
            {
                // The reply carries the menu, here one item in edit form.
                int count = rec_buff[2];
                int ptr2 = 3;
                // Only the edit form (count 255) is handled here: Menu becomes that one item and
                // the form redraws at once. change is cleared, so the next cycle does not rebuild
                // over it.
                if (count == 255) //edit on mode
                {
                    Menu.Clear();
                    MenuItem mi_pass = MenuItem.Parse(rec_buff, ref ptr2);
                    Menu.Add(mi_pass);

                    form.Invoke(update, new object[1] { true });
                    change = false;
                }
                
            }
        }

        /// <summary>
        /// Opens the alarm list: the next cycle reads alarms instead of the menu and rebuilds Menu.
        /// </summary>
        public void ClickAlarms()
        {
            isAlarmMenu = 1;
            change = true;
        }
    }
}
