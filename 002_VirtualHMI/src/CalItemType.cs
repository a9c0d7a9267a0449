namespace VirtualHMI
{
    /// <summary>
    /// Byte codes for calendar item repeat types; values run 1 to 4 and zero is not used.
    /// </summary>
    public class CalItemType
    {
        public const byte Yearly = (byte)1;
        public const byte Monthly = (byte)2;
        public const byte Weekly = (byte)3;
        public const byte Daily = (byte)4;
    }
}
