using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BACnet;
using Communication;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The link library: saved settings, the private transfer, and Connection against a loopback
    /// peer that the test runs itself.
    /// </summary>
    public class LinkTests
    {
        /// <summary>
        /// Sent without a CRC: Connection adds one when encapsulation is on, as WithCrc does here.
        /// </summary>
        private static readonly byte[] Frame = { 1, 0x11, 0xA5, 0x5A };

        private static CurrentConfiguration Settings(ComModeType mode, TCPUDPModeType tcpudp, bool encapsulation, int port)
        {
            CurrentConfiguration c = new CurrentConfiguration();
            c.ComMode = mode;
            c.TcpUdpMode = tcpudp;
            c.Encapsulation = encapsulation;
            c.LocalAddr = "127.0.0.1";
            c.RemoteAddr = "127.0.0.2";
            c.TcpUdpPort = port;
            c.BACnetPort = port;
            // Both timeouts are 500 ms, so a Receive with no matching reply returns quickly.
            c.TcpUdpTimeout = c.BACnetTimeout = 500;
            return c;
        }

        /// <summary>
        /// Appends the two CRC bytes, low byte first. good = false flips the lowest bit of the low
        /// byte, so the check fails.
        /// </summary>
        private static byte[] WithCrc(byte[] frame, bool good = true)
        {
            byte[] b = new byte[frame.Length + 2];
            frame.CopyTo(b, 0);
            ProgramTests.Crc(b, frame.Length);
            if (!good) b[frame.Length] ^= 1;
            return b;
        }

        private static byte[] Header(byte invokeId, byte[] frame)
        {
            // Six header bytes: byte 1 is the invoke id and byte 5 the frame length, so frames are
            // at most 255 bytes. The frame follows with no CRC.
            return new byte[] { 0, invokeId, 0, 0, 0, (byte)frame.Length }.Concat(frame).ToArray();
        }

        /// <summary>Sends Frame through Connection and returns what the peer received.</summary>
        private static byte[] SendToPeer(byte[] buff, byte invokeId, Socket peer, out EndPoint from)
        {
            // Send reads the frame from the start of buff. The same buff then takes what Receive
            // returns.
            Frame.CopyTo(buff, 0);
            Assert.True(Connection.Send(buff, Frame.Length, invokeId));
            byte[] got = new byte[1500];
            from = new IPEndPoint(IPAddress.Any, 0);
            int n = peer.ReceiveFrom(got, ref from);
            return got.Take(n).ToArray();
        }

        [Fact]
        public void ConfigurationIsWrittenAndReadBackWithAMarkedDevice()
        {
            string file = Path.Combine(Path.GetTempPath(), "hmi-link.cnf");
            // A fresh Current, so only the fields set here are written.
            Configuration.Current = new CurrentConfiguration();
            Configuration.Current.BroadcastIPs = new[] { "127.0.0.255", "127.0.0.2" };
            BACNET_ADDRESS address = new BACNET_ADDRESS { net = 5, adr = new byte[] { 7 } };
            Configuration.Current.Devices = new[] { new DeviceCom(true, 1001, "N", "F", "M", "S", "D", address, "127.0.0.2") };
            Configuration.writeConfiguration(file);
            // Cleared, so the values checked below can only have come from the file.
            Configuration.Current = null;
            Configuration.readConfiguration(file);
            DeviceCom d = Configuration.Current.Devices.Single();
            Assert.True(d.Marked);
            // Each expected value is boxed with its field's own type (1001u, (ushort)5, (byte)7),
            // or the object comparison would fail.
            Assert.Equal(new object[] { 1001u, "N", "D", (ushort)5, (byte)7, "127.0.0.2" }, new object[] { d.Instance, d.Name, d.Description, d.Address.net, d.Address.adr[0], d.IP });
            Assert.Equal(new[] { "127.0.0.255", "127.0.0.2" }, Configuration.Current.BroadcastIPs);
            File.Delete(file);
            // The file was just deleted, so this read has to throw.
            Assert.ThrowsAny<Exception>(() => Configuration.readConfiguration(file));
            Assert.Equal("COMx (autodetect)", Configuration.Current.SerialPort);   // defaults on a failed read
        }

        [Fact]
        public void PrivateTransferEncodesAndDecodesBackAndOtherPdusDecodeToZero()
        {
            byte[] pdu = new byte[1500];
            byte[] frame = WithCrc(Frame);
            int l = BACnetPrivateTransfer.EncodePrivateTransfer(new BACNET_ADDRESS { net = 5, adr = new byte[] { 7 } }, frame, frame.Length, 9, ref pdu);
            // Only the first 15 bytes are checked. Byte 3 is the length l, net 5 sits in bytes
            // 6–7, address 7 in byte 9, and invoke id 9 in byte 13.
            Assert.Equal(new byte[] { 0x81, 0x0A, 0, (byte)l, 1, 0x24, 0, 5, 1, 7, 0xFF, 0, 5, 9, 18 }, pdu.Take(15));
            byte[] buff = new byte[2048];
            byte id = 0;
            // The decoded length counts the frame with its CRC. The invoke id comes back through
            // id.
            Assert.Equal(frame.Length, BACnetPrivateTransfer.DecodePrivateTransfer(pdu, l, ref buff, ref id));
            Assert.Equal(9, id);
            Assert.Equal(frame, buff.Take(frame.Length));
            l = BACnetDeviceObject.EncodeWhoIs(ref pdu);
            // A Who-Is is no private transfer, so it decodes to 0 rather than throwing.
            Assert.Equal(0, BACnetPrivateTransfer.DecodePrivateTransfer(pdu, l, ref buff, ref id));
        }

        [Theory]
        [InlineData(TCPUDPModeType.TCP_Client, true)]
        [InlineData(TCPUDPModeType.TCP_Client, false)]
        [InlineData(TCPUDPModeType.TCP_Server, false)]
        [InlineData(TCPUDPModeType.UDP, true)]
        [InlineData(TCPUDPModeType.UDP, false)]
        public void TcpAndUdpFramesWithAndWithoutEncapsulation(TCPUDPModeType mode, bool encapsulation)
        {
            // Each test class uses its own ports (15100, 15300, 15301), so sockets left from one
            // test do not meet another's.
            const int port = 15300;
            Configuration.Current = Settings(ComModeType.TCPUDP, mode, encapsulation, port);
            Socket peer;
            TcpListener listener = null;
            if (mode == TCPUDPModeType.UDP)
            {
                peer = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                // The peer takes RemoteAddr and Connection takes LocalAddr, so the two ends share
                // the port on separate loopback addresses.
                peer.Bind(new IPEndPoint(IPAddress.Parse("127.0.0.2"), port));
                Assert.True(Connection.ComOpen(false));
            }
            else if (mode == TCPUDPModeType.TCP_Server)
            {
                peer = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                // The connect comes 300 ms later from another thread, so ComOpen, running here, is
                // already listening on LocalAddr.
                ThreadPool.QueueUserWorkItem(_ => { Thread.Sleep(300); peer.Connect("127.0.0.1", port); });
                Assert.True(Connection.ComOpen(false));
            }
            else
            {
                listener = new TcpListener(IPAddress.Parse("127.0.0.2"), port);
                // Started before ComOpen connects. The accept comes after, because the connection
                // waits in the backlog.
                listener.Start();
                Assert.True(Connection.ComOpen(false));
                peer = listener.AcceptSocket();
            }
            try
            {
                byte[] buff = new byte[2048];
                EndPoint from;
                // With encapsulation the frame goes as it is, plus its CRC. Without encapsulation
                // it goes inside the six-byte header, with no CRC.
                byte[] expected = encapsulation ? WithCrc(Frame) : Header(4, Frame);
                Assert.Equal(expected, SendToPeer(buff, 4, peer, out from));

                byte[] reply = { 1, 0x11, 7 };
                if (encapsulation)
                {
                    peer.SendTo(WithCrc(reply, false), from);
                    // This call uses up the bad frame, so the good one sent next is what the
                    // following Receive returns.
                    Assert.Equal(-5, Connection.Receive(ref buff, 4));           // CRC rule
                    peer.SendTo(WithCrc(reply), from);
                }
                else
                {
                    // Sent from another thread once Receive is waiting. The id-3 frame comes first
                    // and must be passed over in the same call. The right one comes about 250 ms
                    // in, within the 500 ms timeout.
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        Thread.Sleep(50);
                        peer.SendTo(Header(3, new byte[] { 1, 0x11, 9 }), from);  // another invoke id: skipped
                        Thread.Sleep(200);
                        peer.SendTo(Header(4, reply), from);
                    });
                }
                // Receive returns the payload length and copies the payload to the start of buff.
                Assert.Equal(3, Connection.Receive(ref buff, 4));
                Assert.Equal(reply, buff.Take(3));

                if (!encapsulation && mode == TCPUDPModeType.UDP)
                {  // slave mode: the request's invoke id comes back
                    peer.SendTo(Header(11, reply), from);
                    byte id = 0;
                    // This overload takes any invoke id and reports it, rather than matching one.
                    Assert.Equal(3, Connection.Receive(ref buff, ref id));
                    Assert.Equal(11, id);
                }
                if (!encapsulation)
                {  // a frame of another invoke id is no reply, even when the settle wait ends past the timeout
                    // The frame comes at about 200 ms. With a 400 ms interval the wait runs to
                    // about 600 ms, past the 500 ms timeout.
                    Connection.SetInterval(400);
                    ThreadPool.QueueUserWorkItem(_ => { Thread.Sleep(200); peer.SendTo(Header(3, reply), from); });
                    // 0 means no reply was taken.
                    Assert.Equal(0, Connection.Receive(ref buff, 4));
                }
            }
            finally
            {
                // Closed in finally, so a failed assert does not leave the port held for the next
                // test.
                Connection.Close();
                peer.Close();
                if (listener != null) listener.Stop();
            }
        }

        [Fact]
        public void BACnetIpCarriesTheFrameToTheMarkedDeviceAndMatchesTheInvokeId()
        {
            const int port = 15301;
            Configuration.Current = Settings(ComModeType.BACnetIP, TCPUDPModeType.UDP, true, port);
            Configuration.Current.Devices = new[] {
                new DeviceCom(false, 1, "", "", "", "", "", new BACNET_ADDRESS(), "127.0.0.3"),
                new DeviceCom(true, 2, "", "", "", "", "", new BACNET_ADDRESS(), "127.0.0.2") };
            Socket peer = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            peer.Bind(new IPEndPoint(IPAddress.Parse("127.0.0.2"), port));
            try
            {
                Assert.True(Connection.ComOpen(false));
                byte[] buff = new byte[2048];
                EndPoint from;
                byte[] pdu = SendToPeer(buff, 6, peer, out from);
                byte[] got = new byte[64];
                byte id = 0;
                // The frame arrives with its two CRC bytes and with invoke id 6, as given to Send.
                Assert.Equal(Frame.Length + 2, BACnetPrivateTransfer.DecodePrivateTransfer(pdu, pdu.Length, ref got, ref id));
                Assert.Equal(6, id);

                // The ACK for id 5 is sent first, so Receive with id 6 has to skip it.
                foreach (byte invokeId in new byte[] { 5, 6 })   // the ACK of another request is skipped
                {
                    byte[] reply = WithCrc(new byte[] { 1, 0x11, invokeId });
                    // The invoke id is byte 7 and the reply length byte 15, with the reply after
                    // it. Byte 3 is filled in once the full length is known.
                    byte[] ack = new byte[] { 0x81, 0x0A, 0, 0, 1, 0, 0x30, invokeId, 18, 0x09, 0, 0x19, 1, 0x2E, 0x65, (byte)reply.Length }
                        .Concat(reply).Concat(new byte[] { 0x2F }).ToArray();
                    ack[3] = (byte)ack.Length;
                    peer.SendTo(ack, from);
                }
                Assert.Equal(3, Connection.Receive(ref buff, 6));
                Assert.Equal(new byte[] { 1, 0x11, 6 }, buff.Take(3));
            }
            finally
            {
                Connection.Close();
                peer.Close();
            }
        }
    }
}
