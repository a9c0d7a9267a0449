/*
 * Two parallel tables pair each baud-rate label with its numeric rate, so index i in one matches
 * index i in the other.
 */
using System;

namespace VirtualHMI
{
	public class GlobalConst
	{
		public static string[] BoudrateName = new string[] { "9600", "14.4k", "19.2k", "28.8k", "38.4k", "57.6k", "76.8k", "115.2k", "230.4k", "250k", "0.5M"};
		public static UInt32[] Boudrate = new UInt32[] { 9600, 14400, 19200, 28800, 38400, 57600, 76800, 115200, 230400, 250000, 500000};
	}

}
