/*
 * Byte codes that tell yearly, monthly, weekly and daily calendar items apart.
 */
namespace VirtualHMI
{
    public class CalItemType
    {
        public const byte Yearly = 1;
        public const byte Monthly = 2;
        public const byte Weekly = 3;
        public const byte Daily = 4;
    }
}
