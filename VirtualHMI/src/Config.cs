/*
 * Holds the connection and polling settings as static fields shared across the program, loaded
 * from and saved to the application's appSettings. Communication reads them when it opens the link
 * and again in each poll cycle, so values loaded by ReadConfig, or set before WriteConfig, are
 * what it uses.
 */
using System;
using System.Configuration;

namespace VirtualHMI
{
    public class Config
    {
        public static string ComPort;
        public static int Timeout;
        /// <summary>
        /// Index into GlobalConst.Boudrate; the chosen entry goes to SerialCom.Open along with the
        /// port, Timeout and Ethernet fields.
        /// </summary>
        public static int BoudrateIndex;
        //
        public static bool isServer;
        public static string LocalAddr;
        public static string RemoteAddr;
        public static int EthPort;
        //deviceAddr
        public static byte DeviceAddr;
        /// <summary>
        /// Length of one poll cycle in Communication.run, in milliseconds.
        /// </summary>
        public static int ComPeriod;
        /// <summary>
        /// Selects the command letter set in every request Communication builds; for example,
        /// writes use 'f' instead of 'v'.
        /// </summary>
        public static bool WorkAsSimple;

        /// <summary>
        /// For a missing key Settings[key] is null, so reading Value throws. For the numeric
        /// settings, that and any parse failure fall back to the defaults in the catch blocks. The
        /// text and flag settings have no fallback, so a missing key among them makes ReadConfig
        /// throw.
        /// </summary>
        public static void ReadConfig()
        {
            System.Configuration.Configuration oConfig = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            ComPort = oConfig.AppSettings.Settings["ComPort"].Value;
            try
            {
                Timeout = int.Parse(oConfig.AppSettings.Settings["Timeout"].Value);
            }
            catch (System.Exception)
            {
                Timeout = 500;
            }
            try
            {
                // byte.Parse also fails for values outside 0 to 255, which leaves the address at
                // 1.
                DeviceAddr = byte.Parse(oConfig.AppSettings.Settings["Device Addr"].Value);
            }
            catch (System.Exception)
            {
                DeviceAddr = 1;
            }
            try
            {
                ComPeriod = int.Parse(oConfig.AppSettings.Settings["Com Period"].Value);
            }
            catch (System.Exception)
            {
                ComPeriod = 1000;
            }
            
            // Any value other than the exact text "0" turns simple mode on.
            if (oConfig.AppSettings.Settings["Work as Simple"].Value != "0")
                WorkAsSimple = true;
            else
                WorkAsSimple = false;

            try
            {
                BoudrateIndex = int.Parse(oConfig.AppSettings.Settings["Baudrate"].Value);
            }
            catch (System.Exception)
            {
                BoudrateIndex = 2;
            }
            // Here too, only the exact text "0" gives false.
            if (oConfig.AppSettings.Settings["isServer"].Value == "0")
                isServer = false;
            else
                isServer = true;
            LocalAddr = oConfig.AppSettings.Settings["LocalAddr"].Value;
            RemoteAddr = oConfig.AppSettings.Settings["RemoteAddr"].Value;
            try
            {
                EthPort = int.Parse(oConfig.AppSettings.Settings["EthPort"].Value);
            }
            catch (System.Exception)
            {
                EthPort = 2345;
            }
        }

        /// <summary>
        /// Each key is removed before it is added, so every entry is replaced. Flags are written as
        /// "1" or "0", which ReadConfig reads back the same way.
        /// </summary>
        public static void WriteConfig()
        {
            System.Configuration.Configuration oConfig = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            oConfig.AppSettings.Settings.Remove("ComPort");
            oConfig.AppSettings.Settings.Add("ComPort", ComPort);
            oConfig.AppSettings.Settings.Remove("Baudrate");
            oConfig.AppSettings.Settings.Add("Baudrate", BoudrateIndex.ToString());
            oConfig.AppSettings.Settings.Remove("Timeout");
            oConfig.AppSettings.Settings.Add("Timeout", Timeout.ToString());
            oConfig.AppSettings.Settings.Remove("Com Period");
            oConfig.AppSettings.Settings.Add("Com Period", ComPeriod.ToString());
            oConfig.AppSettings.Settings.Remove("Work as Simple");
            if (WorkAsSimple == true)
                oConfig.AppSettings.Settings.Add("Work as Simple", "1");
            else
                oConfig.AppSettings.Settings.Add("Work as Simple", "0");
            oConfig.AppSettings.Settings.Remove("LocalAddr");
            oConfig.AppSettings.Settings.Add("LocalAddr", LocalAddr);
            oConfig.AppSettings.Settings.Remove("RemoteAddr");
            oConfig.AppSettings.Settings.Add("RemoteAddr", RemoteAddr);
            oConfig.AppSettings.Settings.Remove("EthPort");
            oConfig.AppSettings.Settings.Add("EthPort", EthPort.ToString());
            oConfig.AppSettings.Settings.Remove("isServer");
            if (isServer == true)
                oConfig.AppSettings.Settings.Add("isServer", "1");
            else
                oConfig.AppSettings.Settings.Add("isServer", "0");
            // Writes the configuration file, saving only the settings that changed.
            oConfig.Save(ConfigurationSaveMode.Modified);
        }
    }
}
