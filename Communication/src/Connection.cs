/*
 * Keeps one static link to field devices and opens it over one of three transports: a serial port
 * (a COM port, or USB through the FTD2XX driver), Modbus over TCP or UDP, or BACnet/IP datagrams.
 * Every open overload calls Close first. ComOpen or SerialComOpen reads the stored settings and
 * calls an open overload. That overload records the mode in comMode, along with the timeout and
 * endpoint fields that Send and both Receive overloads later branch on. Send appends a CRC-16 and,
 * depending on the mode, wraps the frame in a 6-byte header or a BACnet private transfer. Receive
 * waits for data, unwraps it and checks the CRC. All state is static, so every caller shares the
 * same link.
 */
using System;
using System.Runtime.InteropServices;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Threading;

using BACnet;

namespace Communication
{
    public class Connection
    {
        /// <summary>
        /// Native entry points of the FTD2XX driver library. Each returns an FT_STATUS, and each
        /// takes the handle that FT_Open fills in and that is kept in ftdidevice.
        /// </summary>
        [DllImport("FTD2XX.dll", EntryPoint = "FT_Open")]
        private static extern FT_STATUS FT_Open(uint uiPort, ref uint ftHandle);

        [DllImport("FTD2XX.dll", EntryPoint = "FT_Close")]
        private static extern FT_STATUS FT_Close(uint ftHandle);

        [DllImport("FTD2XX.dll", EntryPoint = "FT_Read")]
        private static extern FT_STATUS FT_Read(uint ftHandle, byte[] lpBuffer, uint dwBytesToRead, ref uint lpdwBytesReturned);

        [DllImport("FTD2XX.dll", EntryPoint = "FT_Write")]
        private static extern FT_STATUS FT_Write(uint ftHandle, byte[] lpBuffer, uint dwBytesToRead, ref uint lpdwBytesWritten);

        [DllImport("FTD2XX.dll", EntryPoint = "FT_SetBaudRate")]
        private static extern FT_STATUS FT_SetBaudRate(uint ftHandle, uint dwBaudRate);

        [DllImport("FTD2XX.dll", EntryPoint = "FT_SetDataCharacteristics")]
        private static extern FT_STATUS FT_SetDataCharacteristics(uint ftHandle, byte uWordLength, byte uStopBits, byte uParity);

        [DllImport("FTD2XX.dll", EntryPoint = "FT_GetStatus")]
        private static extern FT_STATUS FT_GetStatus(uint ftHandle, ref uint lpdwAmountInRxQueue, ref uint lpdwAmountInTxQueue, ref uint lpdwEventStatus);

        /// <summary>
        /// Arguments for FT_SetDataCharacteristics. Only FT_BITS_8, FT_STOP_BITS_2 and
        /// FT_PARITY_NONE are passed, matching the 8 data bits, no parity and two stop bits given
        /// to SerialPort for COM ports.
        /// </summary>
        private const byte FT_BITS_8 = 8;
        private const byte FT_BITS_7 = 7;
        private const byte FT_BITS_6 = 6;
        private const byte FT_BITS_5 = 5;

        private const byte FT_STOP_BITS_1 = 0x00;
        private const byte FT_STOP_BITS_1_5 = 0x01;
        private const byte FT_STOP_BITS_2 = 0x02;

        private const byte FT_PARITY_NONE = 0x00;
        private const byte FT_PARITY_ODD = 0x01;
        private const byte FT_PARITY_EVEN = 0x02;
        private const byte FT_PARITY_MARK = 0x03;
        private const byte FT_PARITY_SPACE = 0x04;

        /// <summary>
        /// Receive clamps every read to this size, and calcCRC covers at most MAX_BUFF_LEN-2 bytes
        /// so the two CRC bytes that Send appends still fit in a buffer of this length.
        /// </summary>
        public const int MAX_BUFF_LEN = 2048;

        /// <summary>
        /// Used only when Port is not "USB". Each serial open creates a new one, and Close discards
        /// its buffers before closing it.
        /// </summary>
        private static SerialPort IOPort;  //RS485 port
        /// <summary>
        /// Holds the name given to the serial open. The exact value "USB" routes Send and both
        /// Receive overloads to the FTD2XX calls instead of IOPort.
        /// </summary>
        private static string Port;
        /// <summary>
        /// Timeout in milliseconds from the last open. Receive waits this long for the first byte
        /// or for a matching frame, and it is also set as the serial port, socket and stream
        /// timeout.
        /// </summary>
        private static int Delay;
        /// <summary>
        /// Pause in milliseconds between size polls in Receive: a frame counts as complete once the
        /// pending byte count stays the same across one Interval. ComOpen, SerialComOpen and the
        /// BACnet open set it to 50; it is 0 until one of them or SetInterval runs.
        /// </summary>
        private static int Interval;

        /// <summary>
        /// Set by each open overload; selects the branch taken in Send and in both Receive
        /// overloads. Close does not reset it.
        /// </summary>
        private static ComModeType comMode;

        private static TCPUDPModeType tcpudpMode;
        /// <summary>
        /// When false, Send replaces the CRC with a 6-byte header and Receive strips that header
        /// without checking a CRC. When true, frames travel raw with their CRC over TCP or UDP.
        /// </summary>
        private static bool encapsulation;
        
        private static Socket socket;
        private static TcpListener tcpListener;
        private static TcpClient tcpClient;
        /// <summary>
        /// Destination for UDP and BACnet sends. ReceiveFrom overwrites it with the sender, and
        /// SetBACnetAddress, BACnetSendPDU and BACnetReceivePDU reassign it, so the next Send goes
        /// to whichever of these ran last.
        /// </summary>
        private static EndPoint endPointRemote;
        
        /// <summary>
        /// Passed to EncodePrivateTransfer on every BACnet Send; only SetBACnetAddress assigns it.
        /// </summary>
        private static BACNET_ADDRESS BACnetAddr;
        private static int BACnetPort;

        /// <summary>
        /// FTD2XX handle. 0 means no device is open, which is the value Close tests before calling
        /// FT_Close and restores afterwards.
        /// </summary>
        private static uint ftdidevice = 0;

        /// <summary>
        /// One IPv4 address of a network interface as listed by GetEthernetHardware. An interface
        /// with several IPv4 addresses appears once per address with the same Name and Description.
        /// </summary>
        public class EthernetHardware
        {
            public string IPaddrress;  // the ethernet interface IP-address
            public string Name;        //the ethernet interface name (used to indentify the hardware)
            public string Description; //the description of the ethernet interface

            public EthernetHardware(string ip, string n, string d)
            {
                IPaddrress = ip;
                Name = n;
                Description = d;
            }
        }

        /// <summary>
        /// Driver result codes numbered from 0 in declaration order, so the order has to match the
        /// driver's numeric values. The code here compares only against FT_OK.
        /// </summary>
        private enum FT_STATUS : int
        {
            FT_OK = 0,
            FT_INVALID_HANDLE,
            FT_DEVICE_NOT_FOUND,
            FT_DEVICE_NOT_OPENED,
            FT_IO_ERROR,
            FT_INSUFFICIENT_RESOURCES,
            FT_INVALID_PARAMETER,
            FT_INVALID_BAUD_RATE,
            FT_DEVICE_NOT_OPENED_FOR_ERASE,
            FT_DEVICE_NOT_OPENED_FOR_WRITE,
            FT_FAILED_TO_WRITE_DEVICE,
            FT_EEPROM_READ_FAILED,
            FT_EEPROM_WRITE_FAILED,
            FT_EEPROM_ERASE_FAILED,
            FT_EEPROM_NOT_PRESENT,
            FT_EEPROM_NOT_PROGRAMMED,
            FT_INVALID_ARGS,
            FT_OTHER_ERROR
        };

        //get the list of available ports (such as COM1, COM2 and etc)
        public static string[] GetAvailablePorts()
        {
            string[] ports = SerialPort.GetPortNames();

            //rename COM-ports
            for (int i = 0; i < ports.Length; i++)
            {
                // Keeps "COM" plus the digits right after index 3 and drops anything trailing,
                // which relies on the name starting with "COM". Example: for "COM12x" the loop
                // stops at j=2 on 'x', giving Substring(0,5) = "COM12". For "COM3" the loop runs
                // out at j=1 and the name stays "COM3".
                if (ports[i].Contains("COM"))
                {
                    int j;
                    for (j = 0; j < ports[i].Length - 3; j++)
                    {
                        if (ports[i][j + 3] < '0' || ports[i][j + 3] > '9')
                            break;
                    }
                    ports[i] = ports[i].Substring(0, j + 3);
                }
            }

            return ports;
        }

        public static void SetInterval(int interval)
        {
            Interval = interval;
        }
       
        /// <summary>
        /// Sets the BACnet address and the UDP destination for BACnet Send. The port comes from
        /// BACnetPort, which the BACnet open sets, so this has to follow that open, as it does in
        /// ComOpen. IPAddress.Parse throws on a malformed ip.
        /// </summary>
        public static void SetBACnetAddress(BACNET_ADDRESS addr, string ip)
        {
            BACnetAddr = addr;
            endPointRemote = new IPEndPoint(IPAddress.Parse(ip), BACnetPort);  
        }

        //construct the list of all ethernet interfaces
        public static EthernetHardware[] GetEthernetHardware()
        {
            // Makes two passes over the same interface array: the first counts IPv4 unicast
            // addresses to size the result, and the second fills it in the same order. Interfaces
            // without an IPv4 address are left out, and the result is an empty array when there
            // are none.
            NetworkInterface[] networkInterface = NetworkInterface.GetAllNetworkInterfaces();

            int colInterface = 0;

            foreach (NetworkInterface networkinterface in networkInterface)
            {
                IPInterfaceProperties networkInterfaceProperties = networkinterface.GetIPProperties();
                foreach (UnicastIPAddressInformation unicastIPAddressInformation in networkInterfaceProperties.UnicastAddresses)
                {
                    if (unicastIPAddressInformation.Address.AddressFamily == AddressFamily.InterNetwork)
                        colInterface++;
                }
            }
            EthernetHardware[] deviceFound = new EthernetHardware[colInterface];

            colInterface = 0;
            foreach (NetworkInterface networkinterface in networkInterface)
            {
                IPInterfaceProperties networkInterfaceProperties = networkinterface.GetIPProperties();

                foreach (UnicastIPAddressInformation unicastIPAddressInformation in networkInterfaceProperties.UnicastAddresses)
                {
                    if (unicastIPAddressInformation.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        deviceFound[colInterface] = new EthernetHardware(unicastIPAddressInformation.Address.ToString(),
                            networkinterface.Name, networkinterface.Description);
                        colInterface++;
                    }
                }                
            }
            
            return deviceFound;
        }

        /// <summary>
        /// Computes a reflected CRC-16 starting at 0xFFFF. Each byte is XORed into the low byte,
        /// then shifted right eight times, XORing 0xA001 whenever the bit shifted out was 1. Send
        /// stores the low byte first, and Receive checks buff[tnum-2] against the low byte and
        /// buff[tnum-1] against the high byte.
        /// </summary>
        private static ushort calcCRC(byte[] buff, int l)
        {
            ushort Crc = 0xFFFF;

            // Lengths above 2046 are cut to 2046 so the result always describes a frame that, with
            // its two CRC bytes, fits MAX_BUFF_LEN.
            if (l > MAX_BUFF_LEN-2)
                l = MAX_BUFF_LEN-2;

            for (int i = 0; i < l; i++)
            {
                Crc ^= buff[i];
                for (int j = 0; j < 8; j++)
                {
                    if ((Crc & 1) == 1)
                        Crc = (ushort)((Crc >> 1) ^ 0xA001);
                    else
                        Crc = (ushort)(Crc >> 1);
                }
            }
            // returning the crc value instead of byte array value
            return Crc;
        }

        /// <summary>
        /// Probes serial ports for the configured device. When LastSerialPort contains "COM" it is
        /// tried first via index -1, then every port from GetAvailablePorts, so the remembered port
        /// can be tried twice. The first port that answers correctly is saved to Communication.cnf
        /// and returned closed; null means none answered. Failures to open a port are skipped;
        /// other exceptions propagate.
        /// </summary>
        private static string comDetect(bool lowSpeed)
        {
            try
            {
                string[] deviceFound = GetAvailablePorts();
                string trySerialPort;
                int indexStart = 0;
                if (Configuration.Current.LastSerialPort.Contains("COM"))
                {  //try last serial port on first
                    indexStart = -1;
                }

                for (int index = indexStart; index < deviceFound.Length; index++)
                {
                    if (index < 0)
                    {
                        trySerialPort = Configuration.Current.LastSerialPort;
                    }
                    else
                    {
                        trySerialPort = deviceFound[index];
                    }
                    bool found = false;
                    try
                    {
                        // lowSpeed probes at 9600 baud. Otherwise SerialSpeed indexes
                        // BoudrateConst.Boudrate; for example, 9 gives 115200.
                        if (lowSpeed)
                            found = open(trySerialPort, 9600u, Configuration.Current.SerialTimeout);
                        else
                            found = open(trySerialPort, BoudrateConst.Boudrate[Configuration.Current.SerialSpeed],
                                Configuration.Current.SerialTimeout);
                    }
                    catch (Exception)
                    { }
                    if (found)
                    {
                        byte[] buff_ = new byte[Connection.MAX_BUFF_LEN];

                        // The probe frame is DeviceAddr and 0x11; Send adds the CRC in bytes 2 and
                        // 3. open has already set comMode to Serial, so Send and Receive take the
                        // serial branch.
                        buff_[0] = Configuration.Current.DeviceAddr;

                        buff_[1] = 0x11;

                        Send(buff_, 2, 0);

                        int valid = Receive(ref buff_, 0);

                        // The port is closed before the reply is judged, so it is free whether or
                        // not it matched; the caller reopens the chosen port.
                        Close();

                        // Receive returns the length without the CRC, so a reply passes only with
                        // 0x12 data bytes plus a valid CRC and a second byte below 0x80. A timeout
                        // (0) or a CRC failure (negative) is rejected.
                        if (valid == 0x12 && buff_[1] < 0x80)
                        {
                            Configuration.Current.LastSerialPort = trySerialPort;
                            Configuration.writeConfiguration("Communication.cnf");
                            return trySerialPort;
                        }
                    }
                }
            }
            catch (Exception ex)
            { throw ex; }
            return null;
        }

        /// <summary>
        /// Opens the link chosen by ComMode from the stored settings and returns whether it opened.
        /// lowSpeed forces 9600 baud on serial. Exceptions from the open overloads, such as the TCP
        /// client's TimeoutException, reach the caller.
        /// </summary>
        public static bool ComOpen(bool lowSpeed)
        {
            SetInterval(50);

            bool result = false;

            string serialPort = Configuration.Current.SerialPort;
            // Any name containing "USB" is reduced to exactly "USB", the value that selects the
            // FTD2XX path in open, Send and Receive.
            if (serialPort.Contains("USB"))
            {  //USB
                serialPort = "USB";
            }
            try
            {
                switch (Configuration.Current.ComMode)
                {
                    case ComModeType.Serial:
                        // A name containing "COMx", like the default "COMx (autodetect)", triggers
                        // comDetect, which returns the port closed so it is reopened below.
                        if (serialPort.Contains("COMx"))
                        {  //auto-detect COM-port
                            serialPort = comDetect(lowSpeed);  //try to auto-detect
                            if (serialPort == null)  //cannot communicate with any serial ports
                                return false;
                        }
                        if (lowSpeed)
                            result = open(serialPort, 9600u, Configuration.Current.SerialTimeout);
                        else
                            result = open(serialPort, BoudrateConst.Boudrate[Configuration.Current.SerialSpeed],
                                Configuration.Current.SerialTimeout);
                        break;
                    case ComModeType.TCPUDP:
                        result = open(Configuration.Current.TcpUdpMode,
                            Configuration.Current.LocalAddr,
                            Configuration.Current.RemoteAddr,
                            Configuration.Current.TcpUdpPort,
                            Configuration.Current.TcpUdpTimeout, Configuration.Current.Encapsulation);
                        break;
                    case ComModeType.BACnetIP:
                        result = open(Configuration.Current.LocalAddr,
                            Configuration.Current.BACnetPort, Configuration.Current.BACnetTimeout);
                        // Runs after the socket is bound so SetBACnetAddress sees the new
                        // BACnetPort. The first Marked device supplies the address and
                        // destination; with none marked, endPointRemote keeps whatever it held
                        // before.
                        if (Configuration.Current.Devices != null) foreach (DeviceCom device in Configuration.Current.Devices)
                        {
                            if (device.Marked == true)
                            {
                                SetBACnetAddress(device.Address, device.IP);
                                break;
                            }
                        }
                        break;
                }
            }
            catch (Exception ex)
            { throw ex; }

            return result;
        }

        /// <summary>
        /// Serial-only variant of ComOpen, used regardless of ComMode, with an explicit index into
        /// BoudrateConst.Boudrate. An index outside 0..12 throws IndexOutOfRangeException.
        /// Auto-detection still probes at the configured SerialSpeed before the found port is
        /// opened at the requested rate.
        /// </summary>
        public static bool SerialComOpen(int boudrateIndex)
        {
            SetInterval(50);

            bool result = false;

            string serialPort = Configuration.Current.SerialPort;
            if (serialPort.Contains("USB"))
            {  //USB
                serialPort = "USB";
            }
            if (serialPort.Contains("COMx"))
            {  //auto-detect COM-port
                serialPort = comDetect(false);  //try to auto-detect
                if (serialPort == null)  //cannot communicate with any serial ports
                    return false;
            }
            try
            {
                result = open(serialPort, BoudrateConst.Boudrate[boudrateIndex],
                    Configuration.Current.SerialTimeout);
            }
            catch (Exception ex)
            { throw ex; }

            return result;
        }

        /// <summary>
        /// Closes the current link, then opens either FTD2XX device 0 (when port is "USB") or the
        /// named COM port, both at 8 data bits, no parity and two stop bits. Returns false when
        /// FT_Open fails. A COM port that cannot be opened throws from Open, and that exception is
        /// rethrown.
        /// </summary>
        private static bool open(string port, uint boudrate, int timeout)
        {            
            Close();  //close all ports first

            comMode = ComModeType.Serial;

            Port = port;
            Delay = timeout;

            try
            {
                if (Port == "USB")
                {
                    FT_STATUS res = FT_STATUS.FT_OTHER_ERROR;
                    res = FT_Open(0, ref ftdidevice);
                    if (res != FT_STATUS.FT_OK)
                        return false;                   
                    res = FT_SetBaudRate(ftdidevice, boudrate);
                    res = FT_SetDataCharacteristics(ftdidevice, FT_BITS_8, FT_STOP_BITS_2, FT_PARITY_NONE);                    
                }
                else
                {
                    IOPort = new SerialPort(port, (int)boudrate, Parity.None, 8, StopBits.Two); //All params n-8-2, speed
                    if (IOPort == null)  //if it is not possible to open serial port
                        return false;

                    // Delay becomes the port's read and write timeout; Close later sleeps twice
                    // the larger of the two.
                    IOPort.ReadTimeout = Delay;  //set timeout
                    IOPort.WriteTimeout = Delay;

                    IOPort.Open();  //open IO-port
                }
            }
            catch (Exception ex)
            { throw ex; }
            return true;
        }

        /// <summary>
        /// Closes the current link and records framing, timeout and mode, then sets up one of three
        /// transports. The TCP server waits for one client. The TCP client connects to the first
        /// address DNS returns for remoteAddr. UDP binds localAddr and sends to remoteAddr, both on
        /// IPport.
        /// </summary>
        private static bool open(TCPUDPModeType tcpudpM, string localAddr, string remoteAddr, 
            int IPport, int timeout, bool encaps)
        {
            Close();  //close all ports first

            comMode = ComModeType.TCPUDP;

            encapsulation = encaps;

            Delay = timeout;

            tcpudpMode = tcpudpM;

            try
            {
                switch (tcpudpMode)
                {
                    case TCPUDPModeType.TCP_Server:  //TCP server
                        tcpListener = new TcpListener(IPAddress.Parse(localAddr), IPport);
                        // Start listening on the socket.
                        tcpListener.Start();
                        // Busy-waits up to 5000 ms for a pending connection, independent of Delay.
                        // Only one client is accepted, and its socket serves Send and Receive; the
                        // listener keeps running until Close stops it.
                        int currentTick = Environment.TickCount;
                        do { } while (!tcpListener.Pending() && 
                            Environment.TickCount - currentTick < 5000);   //wait for 5 second   
                        currentTick = Environment.TickCount - currentTick;
                        if (tcpListener.Pending())
                        {  //received connection request
                            socket = tcpListener.AcceptSocket();
                        }
                        else
                        {
                            // With no client within 5 seconds the listener is stopped and false is
                            // returned, leaving comMode set to TCPUDP.
                            tcpListener.Stop();  //cannot connect to remote device
                            return false;
                        }
                        break;
                    case TCPUDPModeType.TCP_Client:  //TCP client
                        tcpClient = new TcpClient();
                        tcpClient.ReceiveTimeout = Delay;  //set receive timeout
                        tcpClient.SendTimeout = Delay;  //set send timeout

                        // The connect attempt is bounded at 3000 ms, independent of Delay. On
                        // timeout the client is closed and TimeoutException propagates through
                        // ComOpen. An empty DNS result throws IndexOutOfRangeException instead.
                        IAsyncResult ar = tcpClient.BeginConnect(Dns.GetHostAddresses(remoteAddr)[0], IPport, null, null);
                        if (!ar.AsyncWaitHandle.WaitOne(3000, false))
                        {
                            tcpClient.Close();
                            throw (new TimeoutException());
                        }
                        tcpClient.EndConnect(ar);
                        break;
                    case TCPUDPModeType.UDP:  //ModBus over UDP
                        socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                        // The local bind and the remote endpoint share IPport. ReceiveFrom in
                        // Receive later replaces the remote endpoint, so subsequent sends go to
                        // the last sender.
                        socket.Bind(new IPEndPoint(IPAddress.Parse(localAddr), IPport));  
                        endPointRemote = new IPEndPoint(Dns.GetHostAddresses(remoteAddr)[0], IPport);                          

                        socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, Delay);
                        socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, Delay);
                        break;
                }
            }
            catch (Exception ex)
            { throw ex; }
            return true;
        }

        /// <summary>
        /// Binds a UDP socket on localAddr and BACnetPort with the Broadcast option on, which lets
        /// SendTo reach broadcast addresses. The destination for Send is set separately by
        /// SetBACnetAddress.
        /// </summary>
        private static bool open(string localAddr, int port, int timeout)
        {
            Close();  //close all ports first
            SetInterval(50);

            comMode = ComModeType.BACnetIP;
            BACnetPort = port;
            Delay = timeout;

            try
            {
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                socket.Bind(new IPEndPoint(IPAddress.Parse(localAddr), BACnetPort));
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, Delay);
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, Delay);
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
            }
            catch (Exception ex)
            { throw ex; }

            return true;
        }

        /// <summary>
        /// Releases whatever earlier opens created and swallows every exception, so it can be
        /// called with nothing open. Only ftdidevice is reset; the other fields keep their closed
        /// objects until a later open replaces them.
        /// </summary>
        public static void Close()
        {
            try
            {
                if (ftdidevice != 0)
                {
                    FT_Close(ftdidevice);
                    ftdidevice = 0;
                }
                if (socket != null)
                {
                    socket.Close();
                }
                if (tcpListener != null)
                {
                    tcpListener.Stop();
                }
                if (tcpClient != null)
                {
                    tcpClient.Close();
                }
                if (IOPort != null)  //close RS485 or RS232 
                {
                    if (IOPort.IsOpen)
                    {
                        IOPort.DiscardInBuffer();
                        IOPort.DiscardOutBuffer();
                        // The serial port's buffers are discarded, then the thread sleeps for
                        // twice the larger timeout before closing. For example, the default 300 ms
                        // SerialTimeout gives 600 ms.
                        Thread.Sleep(Math.Max(IOPort.ReadTimeout * 2, IOPort.WriteTimeout * 2));
                        if (IOPort.IsOpen)
                            IOPort.Close();
                    }
                }
            }
            catch (Exception)
            { }
        }
        //receive response from devices
        /***************************************************************
        *Description: Receive response from device
        *Parameters: buff - buffer with received data
        *            invokeId - invoke ID
        * Returns: number of received bytes
        **************************************************************/
        public static int Receive(ref byte[] buff, byte invokeId)
        {
            // Master-side receive that waits for the reply carrying invokeId. It returns the
            // payload length without the 2 CRC bytes when the CRC matches. It returns 0 on
            // timeout, with no connection, or on any exception. It returns minus the received
            // length when the CRC fails or only 1 or 2 bytes arrived. Reads are clamped to
            // MAX_BUFF_LEN, so buff should be at least that long.
            uint tnum = 0, tnum1;
            byte invId;
            int currentTick = Environment.TickCount;  //get current system tick
            try
            {
                switch (comMode)
                {
                    case ComModeType.Serial:  //serial interface
                        if (Port == "USB")
                        {
                            uint st = 0;
                            do
                            {
                                // Waits up to Delay ms until the driver's receive queue holds any
                                // byte. st takes both the TX count and the event status, neither
                                // of which is used.
                                FT_GetStatus(ftdidevice, ref tnum, ref st, ref st);
                            }
                            while (tnum == 0 && (Environment.TickCount - currentTick) < Delay);
                            if (tnum == 0)  //cannot receive any response
                                return 0;
                            // Then rereads the queue size every Interval ms until it stops
                            // changing, treating one quiet Interval as the end of the frame.
                            // Example: 5 bytes, then 12 after 50 ms, then 12 again ends the loop
                            // with 12 bytes to read.
                            do
                            {
                                tnum1 = tnum;
                                Thread.Sleep(Interval);
                                FT_GetStatus(ftdidevice, ref tnum, ref st, ref st);
                            }
                            while (tnum != tnum1);
                            if (tnum > MAX_BUFF_LEN)
                                tnum = MAX_BUFF_LEN;
                            FT_Read(ftdidevice, buff, tnum, ref tnum1);
                        }
                        else
                        {
                            int bytestoread;
                            do
                            {
                                // Same two-phase wait as the USB branch, using IOPort.BytesToRead.
                                bytestoread = IOPort.BytesToRead;
                                tnum = (uint)bytestoread;
                            }
                            while (bytestoread == 0 && (Environment.TickCount - currentTick) < Delay);
                            if (tnum == 0)  //cannot receive any response
                                return 0;
                            do
                            {
                                tnum1 = tnum;
                                Thread.Sleep(Interval);
                                tnum = (uint)IOPort.BytesToRead;
                            }
                            while (tnum != tnum1);
                            if (tnum > MAX_BUFF_LEN)
                                tnum = MAX_BUFF_LEN;
                            IOPort.Read(buff, 0, (int)tnum);
                        }
                        break;
                    case ComModeType.TCPUDP:  //ModBus over TCP/UDP
                        // Repeats the receive until a frame carries invokeId or Delay runs out.
                        // With encapsulation on, invId is simply set to invokeId, so only one
                        // frame is read.
                        do
                        {
                            switch (tcpudpMode)
                            {
                                case TCPUDPModeType.TCP_Server:
                                    // Check for incoming data.
                                    if (socket != null)
                                    {
                                        do
                                        {
                                            tnum = (UInt32)socket.Available;
                                        }
                                        while (tnum == 0 && (Environment.TickCount - currentTick) < Delay);
                                        if (tnum == 0)
                                            return 0;
                                        do
                                        {
                                            tnum1 = tnum;
                                            Thread.Sleep(Interval);
                                            tnum = (UInt32)socket.Available;
                                        }
                                        while (tnum != tnum1);
                                        if (tnum > MAX_BUFF_LEN)
                                            tnum = MAX_BUFF_LEN;
                                        // Reads only the settled byte count from the accepted
                                        // client socket; any later bytes stay queued for the next
                                        // call.
                                        socket.Receive(buff, (Int32)tnum, SocketFlags.None);
                                    }
                                    else
                                        return 0;
                                    break;
                                case TCPUDPModeType.TCP_Client:
                                    // Check for incoming data. 
                                    // Read tcpClient buffer                  
                                    if (tcpClient != null)
                                    {
                                        // Reads whatever a single Read returns, up to buff.Length,
                                        // without the size-settling loop used by the other
                                        // branches.
                                        NetworkStream ns = tcpClient.GetStream();
                                        do
                                        { }
                                        while (!ns.DataAvailable && (Environment.TickCount - currentTick) < Delay);
                                        if (!ns.DataAvailable)
                                            return 0;
                                        ns.ReadTimeout = Delay;
                                        tnum = (uint)ns.Read(buff, 0, buff.Length);
                                    }
                                    else
                                        return 0;
                                    break;
                                case TCPUDPModeType.UDP:
                                    if (socket != null)
                                    {
                                        // Loops until two consecutive reads of Available agree
                                        // and, while nothing has arrived, until Delay runs out;
                                        // there is no sleep between reads. ReceiveFrom then takes
                                        // one datagram and records its sender in endPointRemote.
                                        do
                                        {
                                            tnum1 = tnum;
                                            tnum = (uint)socket.Available;
                                        }
                                        while (tnum1 != tnum || ((tnum == 0) && (Environment.TickCount - currentTick) < Delay));
                                        if (tnum == 0)
                                            return 0;
                                        tnum = (uint)socket.ReceiveFrom(buff, ref endPointRemote);
                                    }
                                    else
                                        return 0;
                                    break;
                            }
                            invId = invokeId;
                            if (!encapsulation && tnum > 0)
                            {
                                // In the header built by Send, byte 1 carries the invoke ID.
                                invId = buff[1];
                            }

                        } while (invId != invokeId && (Environment.TickCount - currentTick) < Delay);
                        if (!encapsulation)
                        {  //decapsulate received frame
                            // The header is accepted only when it carries the invoke ID (a frame
                            // of another ID can end the wait once Delay has run out), bytes 2 and 3
                            // are zero and bytes 4..5 (big-endian) equal the remaining length.
                            // Example: 14 bytes with 0x0008 give 8 payload bytes, moved to the
                            // start of buff.
                            if (invId == invokeId && tnum > 7 && buff[2] == 0 && buff[3] == 0 &&
                                ((tnum - 6) == (buff[4] << 8 | buff[5])))
                            {
                                for (int i = 0; i < tnum - 6; i++)
                                {
                                    buff[i] = buff[i + 6];
                                }
                                return ((int)tnum - 6);
                            }
                            else
                                return 0;
                        }
                        break;
                    case ComModeType.BACnetIP:                        
                        if (socket != null)
                        {
                            // Waits with the same no-sleep check as the UDP branch, then unwraps
                            // each datagram of up to 1500 bytes into buff with
                            // DecodePrivateTransfer. A result whose invoke ID differs is dropped
                            // by setting tnum to 0, and the loop waits for another until Delay
                            // expires.
                            do
                            {
                                do
                                {
                                    tnum1 = tnum;
                                    tnum = (uint)socket.Available;
                                }
                                while (tnum1 != tnum || ((tnum == 0) && (Environment.TickCount - currentTick) < Delay));
                                if (tnum == 0)
                                    return 0;

                                byte[] BIPbuff = new byte[1500];
                                tnum = (uint)socket.ReceiveFrom(BIPbuff, ref endPointRemote);
                                invId = 0;
                                tnum = (uint)BACnet.BACnetPrivateTransfer.DecodePrivateTransfer(BIPbuff, (int)tnum, ref buff, ref invId);
                                if (invId != invokeId)
                                    tnum = 0;
                            }
                            while (tnum == 0 && (Environment.TickCount - currentTick) < Delay);
                        }
                        else
                            return 0;
                        break;
                }
            }
            catch (Exception)
            { return 0; }
            //check checksum and length
            if (tnum > 2 && tnum <= MAX_BUFF_LEN)
            {
                // Applies to serial, encapsulated TCP/UDP and BACnet results, the last on the
                // decoded length. Example: 8 bytes whose last two match the CRC of the first 6
                // return 6; a mismatch returns -8.
                UInt16 crc = calcCRC(buff, (Int32)tnum - 2);
                byte lo = (byte)crc;
                byte hi = (byte)(crc >> 8);
                if (lo != buff[tnum - 2] || hi != buff[tnum - 1])
                    return -(int)tnum;
                return ((int)tnum - 2);
            }
            else
                return -(int)tnum;
        }
        //receive response from slave device
        /***************************************************************
        *Description: Receive response from device
        *Parameters: buff - buffer with received data
        *            invokeId - invoke ID
        * Returns: number of received bytes
        **************************************************************/
        public static int Receive(ref byte[] buff, ref byte invokeId)
        {  //For slave mode
            // Slave-side counterpart that accepts any frame and reports its invoke ID through
            // invokeId. The ID comes from byte 1 of a non-encapsulated TCP/UDP frame, or from
            // DecodePrivateTransfer for BACnet. Serial and encapsulated frames leave invokeId
            // unchanged. Return values follow the master overload.
            uint tnum = 0, tnum1;
            int currentTick = Environment.TickCount;  //get current system tick
            try
            {
                switch (comMode)
                {
                    case ComModeType.Serial:  //serial interface
                        if (Port == "USB")
                        {
                            uint st = 0;
                            do
                            {
                                FT_GetStatus(ftdidevice, ref tnum, ref st, ref st);
                            }
                            while (tnum == 0 && (Environment.TickCount - currentTick) < Delay);
                            if (tnum == 0)  //cannot receive any response
                                return 0;
                            do
                            {
                                tnum1 = tnum;
                                Thread.Sleep(Interval);
                                FT_GetStatus(ftdidevice, ref tnum, ref st, ref st);
                            }
                            while (tnum != tnum1);
                            if (tnum > MAX_BUFF_LEN)
                                tnum = MAX_BUFF_LEN;
                            FT_Read(ftdidevice, buff, tnum, ref tnum1);
                        }
                        else
                        {
                            int bytestoread;
                            do
                            {
                                bytestoread = IOPort.BytesToRead;
                                tnum = (uint)bytestoread;
                            }
                            while (bytestoread == 0 && (Environment.TickCount - currentTick) < Delay);
                            if (tnum == 0)  //cannot receive any response
                                return 0;
                            do
                            {
                                tnum1 = tnum;
                                Thread.Sleep(Interval);
                                tnum = (uint)IOPort.BytesToRead;
                            }
                            while (tnum != tnum1);
                            if (tnum > MAX_BUFF_LEN)
                                tnum = MAX_BUFF_LEN;
                            IOPort.Read(buff, 0, (int)tnum);
                        }
                        break;
                    case ComModeType.TCPUDP:  //ModBus over TCP/UDP
                        // Unlike the master overload there is no retry loop: the first frame is
                        // taken whatever its invoke ID.
                        switch (tcpudpMode)
                        {
                            case TCPUDPModeType.TCP_Server:
                                // Check for incoming data.
                                if (socket != null)
                                {
                                    do
                                    {
                                        tnum = (UInt32)socket.Available;
                                    }
                                    while (tnum == 0 && (Environment.TickCount - currentTick) < Delay);
                                    if (tnum == 0)
                                        return 0;
                                    do
                                    {
                                        tnum1 = tnum;
                                        Thread.Sleep(Interval);
                                        tnum = (UInt32)socket.Available;
                                    }
                                    while (tnum != tnum1);
                                    if (tnum > MAX_BUFF_LEN)
                                        tnum = MAX_BUFF_LEN;
                                    socket.Receive(buff, (Int32)tnum, SocketFlags.None);
                                }
                                else
                                    return 0;
                                break;
                            case TCPUDPModeType.TCP_Client:
                                // Check for incoming data. 
                                // Read tcpClient buffer                  
                                if (tcpClient != null)
                                {
                                    NetworkStream ns = tcpClient.GetStream();
                                    do
                                    { }
                                    while (!ns.DataAvailable && (Environment.TickCount - currentTick) < Delay);
                                    if (!ns.DataAvailable)
                                        return 0;
                                    ns.ReadTimeout = Delay;
                                    tnum = (uint)ns.Read(buff, 0, buff.Length);
                                }
                                else
                                    return 0;
                                break;
                            case TCPUDPModeType.UDP:
                                if (socket != null)
                                {
                                    do
                                    {
                                        tnum1 = tnum;
                                        tnum = (uint)socket.Available;
                                    }
                                    while (tnum1 != tnum || ((tnum == 0) && (Environment.TickCount - currentTick) < Delay));
                                    if (tnum == 0)
                                        return 0;
                                    tnum = (uint)socket.ReceiveFrom(buff, ref endPointRemote);
                                }
                                else
                                    return 0;
                                break;
                        }
                        if (!encapsulation && tnum > 0)
                        {
                            invokeId = buff[1];
                        }
                        if (!encapsulation)                           
                        {  //decapsulate received frame
                            // Same header check as the master overload minus the invoke ID test.
                            // The payload moves to the start of buff and its length is returned
                            // without a CRC check.
                            if (tnum > 7 && buff[2] == 0 && buff[3] == 0 &&
                                ((tnum - 6) == (buff[4] << 8 | buff[5])))
                            {
                                for (int i = 0; i < tnum - 6; i++)
                                {
                                    buff[i] = buff[i + 6];
                                }
                                return ((int)tnum - 6);
                            }
                            else
                                return 0;
                        }
                        break;
                    case ComModeType.BACnetIP:
                        if (socket != null)
                        {
                            // A datagram that decodes to length 0 is skipped, and the wait
                            // continues until Delay runs out.
                            do
                            {
                                do
                                {
                                    tnum1 = tnum;
                                    tnum = (uint)socket.Available;
                                }
                                while (tnum1 != tnum || ((tnum == 0) && (Environment.TickCount - currentTick) < Delay));
                                if (tnum == 0)
                                    return 0;

                                byte[] BIPbuff = new byte[1500];
                                tnum = (uint)socket.ReceiveFrom(BIPbuff, ref endPointRemote);
                                tnum = (uint)BACnet.BACnetPrivateTransfer.DecodePrivateTransfer(BIPbuff, (int)tnum, ref buff, ref invokeId);
                            }
                            while (tnum == 0 && (Environment.TickCount - currentTick) < Delay);
                        }
                        else
                            return 0;
                        break;
                }
            }
            catch (Exception)
            { return 0; }
            //check checksum and length
            if (tnum > 2 && tnum <= MAX_BUFF_LEN)
            {
                UInt16 crc = calcCRC(buff, (Int32)tnum - 2);
                byte lo = (byte)crc;
                byte hi = (byte)(crc >> 8);
                if (lo != buff[tnum - 2] || hi != buff[tnum - 1])
                    return -(int)tnum;
                return ((int)tnum - 2);
            }
            else
                return -(int)tnum;
        }

        /// <summary>
        /// Appends the CRC low byte then high byte at buff[l] and buff[l+1], changing buff in
        /// place, so buff needs room for l+2 bytes. Then writes the frame over the active link.
        /// Returns false when an exception is thrown and true otherwise.
        /// </summary>
        public static bool Send(byte[] buff, int l, byte invokeId)
        {
            UInt16 crc = calcCRC(buff, l);
            buff[l++] = (byte)crc;
            buff[l++] = (byte)(crc >> 8);
            try
            {
                switch (comMode)
                {
                    case ComModeType.Serial:
                        if (Port == "USB")
                        {
                            UInt32 s = 0;
                            FT_Write(ftdidevice, buff, (uint)(l), ref s);
                        }
                        else
                        {
                            IOPort.Write(buff, 0, l);
                        }
                        break;
                    case ComModeType.TCPUDP:
                        // Non-encapsulated frames drop the CRC and gain a 6-byte header: bytes 0,
                        // 2 and 3 are zero, byte 1 is the invoke ID, and bytes 4-5 hold the
                        // payload length big-endian. Example: 8 data bytes become 00 id 00 00 00
                        // 08 followed by the data, 14 bytes in all. buff2 is only as long as buff,
                        // so buff needs 6 spare bytes after the data.
                        if (!encapsulation)
                        {  //encapsulate frame
                            l -= 2;  //remove checksum
                            byte[] buff2 = new byte[buff.Length];                            
                            for (int i = l - 1; i >= 0; i--)
                            {
                                buff2[i + 6] = buff[i];
                            }
                            buff2[0] = 0;  //protocol identifier
                            buff2[1] = invokeId;
                            buff2[2] = 0;
                            buff2[3] = 0;
                            buff2[4] = (byte)(l >> 8);  //length hi
                            buff2[5] = (byte)(l);       //length lo

                            buff = buff2;
                            l += 6;
                        }
                        switch (tcpudpMode)
                        {
                            case TCPUDPModeType.TCP_Server:  //send response                            
                                if (socket != null)
                                    socket.Send(buff, l, SocketFlags.None);
                                break;
                            case TCPUDPModeType.TCP_Client:  //send request                            
                                if (tcpClient != null)
                                {
                                    // Unlike the sockets, the stream gets its write timeout here
                                    // on each send rather than at open.
                                    NetworkStream ns = tcpClient.GetStream();
                                    ns.WriteTimeout = Delay;
                                    ns.Write(buff, 0, l);
                                }
                                break;
                            case TCPUDPModeType.UDP:
                                if (socket != null)
                                    socket.SendTo(buff, l, SocketFlags.None, endPointRemote);
                                break;
                        }
                        break;
                    case ComModeType.BACnetIP:
                        {
                            // Wraps the frame, CRC included, with BACnetAddr and invokeId via
                            // EncodePrivateTransfer, then sends the returned length to
                            // endPointRemote.
                            byte[] BIPbuff = new byte[1500];
                            l = BACnetPrivateTransfer.EncodePrivateTransfer(BACnetAddr,
                                buff, l, invokeId, ref BIPbuff);
                            if (socket != null)
                                socket.SendTo(BIPbuff, l, SocketFlags.None, endPointRemote);
                        }
                        break;
                }
            }
            catch (Exception)
            { return false; }
            return true;
        }        
        //BACnetSendPDU - Send a PDU over BACnet/IP
        /***************************************************************
        * Description: Send a BACnet PDU
        * Parameters: ip - destination IP address
        *             BIPbuff - buffer to store the data
        *             lb - length of data
        * Returns: none
        **************************************************************/
        public static void BACnetSendPDU(string ip, byte[] BIPbuff, int lb)
        {
            // Sends an already encoded PDU to ip on BACnetPort and leaves endPointRemote pointing
            // there, so a later BACnet Send goes to ip too. Send errors are ignored, but
            // IPAddress.Parse runs outside the try and throws on a malformed ip.
            endPointRemote = new IPEndPoint(IPAddress.Parse(ip), BACnetPort);            
            try
            {                
                if (socket != null)
                    socket.SendTo(BIPbuff, lb, SocketFlags.None, endPointRemote);
            }
            catch (Exception)
            { }
        }
        //BACnetReceivePDU - Receive a PDU over BACnet/IP
        /***************************************************************
        * Description: Receive a BACnet PDU
        * Parameters: BIPbuff - buffer for storing received BACnet PDU
        *             ip - source IP address
        * Returns: length of received PDU
        **************************************************************/
        public static int BACnetReceivePDU(ref byte[] BIPbuff, ref string ip)
        {
            // Resets endPointRemote to the any address so ReceiveFrom can fill in the sender. The
            // call blocks up to the socket's receive timeout (Delay).
            endPointRemote = new IPEndPoint(IPAddress.Any, BACnetPort);
            int l = 0;
            try
            {
                l = socket.ReceiveFrom(BIPbuff, ref endPointRemote);
            }
            catch (Exception)
            { }
            ip = ((IPEndPoint)endPointRemote).Address.ToString();
            return l;
        }
        
        /// <summary>
        /// Reports the mode recorded by the last open, which Close leaves unchanged.
        /// </summary>
        public static ComModeType ComMode
        {
            get
            {
                return comMode;
            }
        }
    }
}
