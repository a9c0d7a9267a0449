/*
 * Holds the connection settings as plain serializable fields with defaults set in the constructor.
 * The same field names are what Connection reads through Configuration.Current to choose and open
 * a link.
 */
using System;

using BACnet;
using Communication;

namespace Communication
{
    [Serializable]
    public class CurrentConfiguration
    {
        //Serial connection parameters
        public ComModeType ComMode;
        public string SerialPort;          //Serial port
        public string LastSerialPort;
        public byte SerialSpeed;           //Serial speed index
        public int SerialTimeout;          //Serial timeout - msecs

        //Device address
        public byte DeviceAddr;

        //TCP/UDP connection parameters
        public TCPUDPModeType TcpUdpMode;
        public bool Encapsulation;
        public string LocalAddr;
        public string RemoteAddr;
        public Int32 TcpUdpPort;
        public int TcpUdpTimeout;

        //BACnet connection parameters
        public Int32 BACnetPort;
        public string[] BroadcastIPs;
        public DeviceCom[] Devices;
        public int BACnetTimeout;

        //Other parameters
        public bool ShowPassSigns;
        public bool SoftPassProt;
        public string SoftPassword;

        public CurrentConfiguration()
        {
            ComMode = ComModeType.Serial;
            // A value containing "COMx" makes Connection auto-detect the port, and one containing
            // "USB" selects the FTD2XX path.
            SerialPort = "COMx (autodetect)";
            LastSerialPort = "";
            // Index into BoudrateConst.Boudrate; 9 selects 115200 baud.
            SerialSpeed = 9;
            SerialTimeout = 300;
            DeviceAddr = 0x01;
            TcpUdpMode = TCPUDPModeType.TCP_Client;
            // True sends frames raw with their CRC over TCP or UDP; false makes Connection use the
            // 6-byte header instead.
            Encapsulation = true;
            LocalAddr = "192.168.0.1";
            RemoteAddr = "192.168.0.8";
            TcpUdpPort = 502;
            TcpUdpTimeout = 2000;
            BACnetPort = 0xBAC0;
            BroadcastIPs = new string[] { "255.255.255.255" };
            BACnetTimeout = 5000;
            Devices = null;
            ShowPassSigns = false;
            SoftPassProt = false;
            SoftPassword = "";
        }
    }
}
