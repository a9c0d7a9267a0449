using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using BACnet;
using Communication;
using Xunit;
using static Tests.Harness;

namespace Tests
{
    /// <summary>
    /// Each link kind through Connection, as CommThread opens it, to the controller
    /// stand-in: identification is asked and its 18-byte answer read.
    /// </summary>
    public class StandInLinkTests : IDisposable
    {
        private const int Port = 15400;
        private readonly Process device;
        /// <summary>
        /// Set only by Line, so it stays null in the network tests and Dispose skips it.
        /// </summary>
        private Process socat;

        public StandInLinkTests()
        {
            string dir = Path.Combine(Path.GetTempPath(), "hmi-link-tests");
            Directory.CreateDirectory(dir);
            // Relative files such as Communication.cnf then land in this temp directory rather
            // than the test runner's.
            Environment.CurrentDirectory = dir;
            device = Device("1 --tcp-server " + Port + " --tcp-client 127.0.0.1:" + (Port + 1) + " --host 127.0.0.1");
            Configuration.Current = new CurrentConfiguration();
            Configuration.Current.SerialTimeout = 300;
        }

        public void Dispose()
        {
            // The connection is closed before its peers stop, and the pty links are deleted last
            // so the next test starts clean.
            Connection.Close();
            if (socat != null)
                Stop(socat);
            Stop(device);
            File.Delete("/dev/ttyS9");
            File.Delete("/tmp/hmi-ftdi");
        }

        /// <summary>A pty linked to path, carried to the stand-in's TCP server by socat.</summary>
        private void Line(string path)
        {
            // Removes any leftover link so socat can create it again.
            File.Delete(path);
            socat = Start("socat", "pty,link=" + path + ",rawer tcp:127.0.0.1:" + Port);
        }

        private static string Identify()
        {
            byte[] buff = new byte[Connection.MAX_BUFF_LEN];
            buff[0] = 1;
            buff[1] = 0x11;
            // Sends the two bytes set above, so an 18-byte reply is the only pass.
            Assert.True(Connection.Send(buff, 2, 3));
            Assert.Equal(18, Connection.Receive(ref buff, 3));
            // Takes the 9 characters at offsets 7 to 15 of the reply, the length of "STANDIN 1".
            return Encoding.ASCII.GetString(buff, 7, 9);
        }

        [Fact]
        public void SerialOnANamedPortAtTheSpeedAskedFor()
        {
            Line("/dev/ttyS9");
            Configuration.Current.SerialPort = "/dev/ttyS9";
            Assert.True(Connection.ComOpen(false));
            Assert.Equal("STANDIN 1", Identify());
            // The same pty is reopened at each speed, so each reopen must replace the previous
            // handle.
            Assert.True(Connection.ComOpen(true));                     // 9600
            Assert.Equal("STANDIN 1", Identify());
            Assert.True(Connection.SerialComOpen(5));                  // 28800, no termios constant
            Assert.Equal("STANDIN 1", Identify());
        }

        [Fact]
        public void AutodetectFindsThePortAndSavesIt()
        {
            Line("/dev/ttyS9");
            Assert.Contains("/dev/ttyS9", Connection.GetAvailablePorts());
            // Without a saved configuration, ComOpen falls back to scanning the ports.
            File.Delete("Communication.cnf");
            Assert.True(Connection.ComOpen(false));                    // "COMx (autodetect)"
            Assert.Equal("STANDIN 1", Identify());
            Configuration.readConfiguration("Communication.cnf");
            Assert.Equal("/dev/ttyS9", Configuration.Current.LastSerialPort);
        }

        [Fact]
        public void UsbThroughTheFtdiDriver()
        {
            Line("/tmp/hmi-ftdi");
            // Points the FTDI path at the pty, so "USB" reaches the same socat bridge.
            Environment.SetEnvironmentVariable("FTD2XX_PORT", "/tmp/hmi-ftdi");
            Configuration.Current.SerialPort = "USB";
            Assert.True(Connection.ComOpen(false));
            Assert.Equal("STANDIN 1", Identify());
        }

        [Theory]
        [InlineData(ComModeType.TCPUDP, TCPUDPModeType.TCP_Server, "")]
        [InlineData(ComModeType.TCPUDP, TCPUDPModeType.UDP, "")]
        [InlineData(ComModeType.TCPUDP, TCPUDPModeType.UDP, "--header")]
        [InlineData(ComModeType.BACnetIP, TCPUDPModeType.UDP, "")]
        public void NetworkLinks(ComModeType mode, TCPUDPModeType tcpudp, string header)
        {
            Process udp = Device("1 --udp " + (Port + 2) + " --bacnet " + (Port + 3) + " --host 127.0.0.2 " + header);
            try
            {
                Configuration.Current.ComMode = mode;
                Configuration.Current.TcpUdpMode = tcpudp;
                Configuration.Current.Encapsulation = header == "";
                Configuration.Current.LocalAddr = "127.0.0.1";
                Configuration.Current.RemoteAddr = "127.0.0.2";
                Configuration.Current.TcpUdpPort = tcpudp == TCPUDPModeType.TCP_Server ? Port + 1 : Port + 2;
                Configuration.Current.BACnetPort = Port + 3;
                Configuration.Current.Devices = new[] { new DeviceCom(true, 1001, "", "", "", "", "", new BACNET_ADDRESS(), "127.0.0.2") };
                Assert.True(Connection.ComOpen(false));
                Assert.Equal("STANDIN 1", Identify());
            }
            finally
            {
                Stop(udp);
            }
        }
    }
}
