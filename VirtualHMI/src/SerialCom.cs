/*
 * Frames messages with a trailing CRC-16 and carries them over one link at a time, chosen by the
 * port string: "USB" through the FTDI D2XX driver, "TCP" as server or client, "UDP", or any other
 * string as a named serial port. Open must run first. It closes the previous link and sets the
 * shared static state (Port, IsServer, Delay and the handles) that Send, Recive and Close all
 * branch on. Send appends two CRC bytes. Recive polls for data, waits until the byte count stops
 * changing, reads it and checks the CRC before returning the payload length.
 */
using System;
using System.Threading;
using System.Runtime.InteropServices;
//------------ Serialport ----------------
using System.IO.Ports;
using System.Net.Sockets;
using System.Net;


namespace VirtualHMI
{
	class SerialCom
	{
		private enum FT_STATUS {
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
		}

		private const byte FT_BITS_8 = 8;
		private const byte FT_BITS_7 = 7;
		private const byte FT_BITS_6 = 6;
		private const byte FT_BITS_5 = 5;
		private const byte FT_STOP_BITS_1 = 0;
		private const byte FT_STOP_BITS_1_5 = 1;
		private const byte FT_STOP_BITS_2 = 2;
		private const byte FT_PARITY_NONE = 0;
		private const byte FT_PARITY_ODD = 1;
		private const byte FT_PARITY_EVEN = 2;
		private const byte FT_PARITY_MARK = 3;
		private const byte FT_PARITY_SPACE = 4;
		/// <summary>
		/// Handle filled in by FT_Open for device index 0 and then passed to every later D2XX call.
		/// </summary>
		private static uint ftdidevice = 0;

		[DllImport("FTD2XX.dll")]
		static extern FT_STATUS FT_Open(uint uiPort,ref uint ftHandle);
		[DllImport("FTD2XX.dll")]
		static extern FT_STATUS FT_Close(uint ftHandle);
		[DllImport("FTD2XX.dll")]
		static extern FT_STATUS FT_Read(uint ftHandle, byte[] lpBuffer, uint dwBytesToRead, ref uint lpdwBytesReturned);
		[DllImport("FTD2XX.dll")]
		static extern FT_STATUS FT_Write(uint ftHandle, byte[] lpBuffer, uint dwBytesToRead, ref uint lpdwBytesWritten);
		[DllImport("FTD2XX.dll")]
		static extern FT_STATUS FT_SetBaudRate(uint ftHandle,uint dwBaudRate);
		[DllImport("FTD2XX.dll")]
		static extern FT_STATUS FT_SetDataCharacteristics(uint ftHandle, byte uWordLength, byte uStopBits, byte uParity);
		[DllImport("FTD2XX.dll")]
		static extern FT_STATUS FT_GetStatus(uint ftHandle,ref uint lpdwAmountInRxQueue,ref uint lpdwAmountInTxQueue,ref uint lpdwEventStatus);
		
		/// <summary>
		/// All link state is static, so opening a new link replaces the previous one for every
		/// caller.
		/// </summary>
		static private SerialPort IOPort;
		static string Port;
		static int Delay;
		static bool IsServer;
		//tcp / udp
		static private Socket socket;
		static private TcpListener tcpListener;
		static private TcpClient tcpClient;
		static private EndPoint endPointRemote;
		
		public static string[] GetAvailablePorts()
		{
			return SerialPort.GetPortNames();
		}
		//-----------------------------------------------------------------------------------------------
		static private ushort calcCRC(byte[] buff ,uint l)
		{
			ushort Crc16;
			Crc16=0xFFFF;
			
			if(l > 264)
				l = 264;
			for(int i=0;i<l;i++)
			{
				Crc16^=buff[i];
				for (int j=0;j<8;j++)
				{
					if ((Crc16& 0x0001)==1)
					{
						Crc16=(ushort)((Crc16>>1)^0xA001);
					}
					else
					{
						Crc16=(ushort)(Crc16>>1);
					}
				}
			}
			return Crc16;
		}
		//-----------------------------------------------------------------------------------------------
		public static bool Open(string port,string localAddr,string remoteAddr, int IPport,bool isServer,uint boudrate,int delay)
		{
			// The link open until now is closed under its own transport name.
			Close();
			Port = port;
			IsServer = isServer;
			Delay = delay;
			
			if(Port == "USB")
			{
				try{
					FT_STATUS status = FT_STATUS.FT_OTHER_ERROR;
					status = FT_Open(0,ref ftdidevice);
					if(status != FT_STATUS.FT_OK)
						return false;
					status = FT_SetBaudRate(ftdidevice,boudrate);
					// Uses 8 data bits, 2 stop bits and no parity, the same framing as the
					// serial-port branch.
					status = FT_SetDataCharacteristics(ftdidevice,FT_BITS_8,FT_STOP_BITS_2,FT_PARITY_NONE);
				}
				catch(Exception e)
				{
					throw e;
				}
          	}
			else if(Port == "TCP")
			{
				if(IsServer)
				{
					try{
						tcpListener = new TcpListener(Dns.GetHostAddresses(localAddr)[0],IPport);
							
						tcpListener.Start();
						// Busy-waits up to 5000 ms for an incoming connection. Subtracting
						// TickCount values keeps the elapsed time correct when the counter wraps.
						int i = Environment.TickCount;
						do{
						}while(!tcpListener.Pending()&&((Environment.TickCount - i)<5000));
						i = Environment.TickCount - i;
						if(tcpListener.Pending())
						{
							// Accepts a single client. The listener stays started until Close.
							socket = tcpListener.AcceptSocket();
						}
						else
						{
							tcpListener.Stop();
							return false;
						}
					}
					catch(Exception e)
					{
						throw e;
					}
				}
				else
				{
					tcpClient = new TcpClient();
					// Delay doubles as the socket send and receive timeout in milliseconds.
					tcpClient.ReceiveTimeout = Delay;
					tcpClient.SendTimeout = Delay;
					IAsyncResult result = tcpClient.BeginConnect(Dns.GetHostAddresses(remoteAddr)[0],IPport, null, null);
					
					try{
						// Waits 5 s for the connection. On timeout the client is closed and
						// TimeoutException is thrown instead of returning false.
						if (!result.AsyncWaitHandle.WaitOne(5000, false))
						{
							tcpClient.Close();
							throw new System.TimeoutException();
						}
						tcpClient.EndConnect(result); 
					}
					catch(Exception e)
					{
						throw e;
					}
				}
            }
			else if(Port == "UDP")
			{
					try
					{
						socket = new Socket(AddressFamily.InterNetwork,SocketType.Dgram,ProtocolType.Udp);
						// Binds the local port and targets the same port number on the remote
						// host.
						socket.Bind(new IPEndPoint(Dns.GetHostAddresses(localAddr)[0], IPport));
						endPointRemote = new IPEndPoint(Dns.GetHostEntry(remoteAddr).AddressList[0], IPport); // remote host
						// With this timeout, ReceiveFrom raises SocketException when nothing
						// arrives, and Recive turns that into 0.
						socket.SetSocketOption(SocketOptionLevel.Socket,SocketOptionName.ReceiveTimeout,Delay);
					}
					catch(Exception e)
					{
						throw e;
					}
            }
			else
			{
				try
				{
					IOPort = new SerialPort(port,(int)boudrate,Parity.None,8,StopBits.Two);
					if(IOPort == null)
						return false;
					// These 20 ms timeouts only bound each Read and Write. Recive does its own
					// Delay-based polling before reading.
					IOPort.ReadTimeout = 20;
					IOPort.WriteTimeout = 20;
					IOPort.Open();
				}
				catch(Exception e)
				{
					throw e;
				}
			}
			return true;
		}

		/// <summary>
		/// Branches on the Port stored by the last Open. Before any Open, Port is null and IOPort
		/// is null, so nothing is closed.
		/// </summary>
		public static void Close()
		{
			try
			{
				if(Port == "USB")
				{
					FT_Close(ftdidevice);
				}
				else if(Port == "TCP")
				{
					if(socket != null)
					{
						socket.Close();
					}
					if(tcpListener != null)
					{
						tcpListener.Stop();
					}
					if(tcpClient != null)
					{
						tcpClient.Close();
					}
				}
				else if(Port == "UDP")
				{
					if(socket != null)
					{
						socket.Close();
					}
				}
				else
				{
					if(IOPort != null)
					{
						IOPort.Close();
					}
				}
			}
			catch(Exception e)
			{
				throw e;
			}
		}
		//-----------------------------------------------------------------------------------------------
		public static uint Recive(ref byte[] buff)
		{
			uint status = 0,amount0,amount1;
			uint resul = 0;
			uint u = 0;
			
			if(Port == "USB")
			{
				int t=Environment.TickCount;
				amount1 = 0;
				do
				{
					// The receive-queue count lands in status. The transmit count and event status
					// both land in amount1. The loop ends once at least 3 bytes are queued or
					// Delay ms have passed.
					FT_GetStatus(ftdidevice,ref status,ref amount1,ref amount1);
				}while((status < 3)&&((Environment.TickCount - t)<Delay));
				if(status == 0)
					return 0;
				// Waits until the count stops growing. For example, 10 bytes, then after 40 ms 20
				// bytes, then 20 again, ends the loop with 20 bytes.
				do
				{
					amount0 = status;
					Thread.Sleep(40);
					FT_GetStatus(ftdidevice,ref status,ref amount1,ref amount1);
				}while(status != amount0);
				// Frames longer than 265 bytes are still read here but later fail the length check
				// and return 0.
				if(status > 288)
					status = 288;
				FT_Read(ftdidevice,buff,status,ref u); 
				resul = status;
			}
			else if(Port == "TCP")
			{
				try
				{
					if(IsServer)
					{
						if(socket != null)
						{
							int t=Environment.TickCount;
							do{
							}while (((status = (uint)socket.Available) == 0)&&((Environment.TickCount - t)<Delay));
							if(status == 0)
								return 0;
							do {
								amount0 = status;
								Thread.Sleep(40);
								status = (uint)socket.Available;
							} while (status != amount0);
							// Bytes beyond 265 stay in the socket and arrive on the next call.
							if(status > 265)
								status = 265;
							socket.Receive(buff,(int)status,SocketFlags.None);
							resul = status;
						}
						else return 0;
					}
					else //client
					{
						if(tcpClient != null)
						{
							NetworkStream stream = tcpClient.GetStream();
							int t=Environment.TickCount;
							// The client path skips the settle loop and takes whatever a single
							// Read returns, up to 265 bytes.
							do{
							}while(!stream.DataAvailable&&((Environment.TickCount - t)<Delay));
							if(!stream.DataAvailable)
								return 0;
							stream.ReadTimeout = Delay;
							resul = (uint)stream.Read(buff,0,265);
						}
						else return 0;
					}
				}
				catch(Exception e)
				{
					throw e;
				}
			}
			else if(Port == "UDP")
			{
				if(socket != null)
				{
					try{
						// ReceiveFrom overwrites endPointRemote with the sender's address, so the
						// next Send replies to whoever last sent.
						resul = (uint)socket.ReceiveFrom(buff,ref endPointRemote);
					}
					catch(SocketException)
					{
						// No datagram within the receive timeout.
						return 0;
					}
				}
				else return 0;
			}
			else
			{
				int t=Environment.TickCount;
				int am;
				do{
					am =  IOPort.BytesToRead;
					resul = (uint)am;
				}while((am == 0 )&&((Environment.TickCount - t )<Delay));
				if(resul == 0)
				{
					return 0;
				}	
				do{
					amount0 = resul;
					Thread.Sleep(40);
					resul = (uint)IOPort.BytesToRead;
				}while(resul != amount0);
				if(resul > 265)
					resul = 265;
				IOPort.Read(buff,0,(int)resul);
			}
			
			// The last two bytes hold the CRC of the preceding bytes, low byte first. For example,
			// 8 bytes read gives a CRC over 6 bytes, compared with buff[6] and buff[7], and
			// returns 6.
			if((resul > 2)&&(resul < 266))
			{
				ushort crc = calcCRC(buff ,resul-2);
				byte lo = (byte)crc;
				byte hi = (byte)(crc>>8);
				if((lo != buff[resul-2])||(hi != buff[resul-1]))
					return 0;
				return(resul -2);
			}
			return 0;
		}
		//-----------------------------------------------------------------------------------------------
		public static void Send(byte[] buff, uint l)
		{
			ushort crc = calcCRC(buff ,l);
			buff[l++] = (byte)(crc);
			buff[l++] = (byte)(crc>>8);
			if(Port == "USB")
			{
				uint len = 0;
				FT_Write(ftdidevice,buff,l,ref len);
			}
			else if(Port == "TCP")
			{
				try
				{
					if(IsServer)
					{
						if(socket != null)
						{
							socket.Send(buff,(int)l,SocketFlags.None);
						}
					}
					else
					{
						if(tcpClient != null)
						{
							NetworkStream stream = tcpClient.GetStream();
							stream.WriteTimeout = Delay;
							stream.Write(buff,0,(int)l);
						}
					}
				}
				catch(Exception e)
				{
					throw e;
				}
			}
			else if(Port == "UDP")
			{
				if(socket != null)
				{
					socket.SendTo(buff,(int)l,SocketFlags.None,endPointRemote);
				}
			}
			else
			{
				IOPort.Write(buff,0,(int)l);
			}
		}
	}
}
