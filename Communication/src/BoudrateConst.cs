/*
 * Two parallel tables share one speed index: display labels and rates in bits per second. For
 * example, index 9 is "115.2k" and 115200.
 */
namespace Communication
{
    public class BoudrateConst
    {
        public BoudrateConst() { }
        public static string[] BoudrateName = new string[] { "2400", "4800", "9600", "14.4k", "19.2k",
            "28.8k", "38.4k", "57.6k", "76.8k", "115.2k", "230.4k", "250k", "0.5M" };
        public static uint[] Boudrate = new uint[] { 2400, 4800, 9600, 14400, 19200,
            28800, 38400, 57600, 76800, 115200, 230400, 250000, 500000 };
    }
}
