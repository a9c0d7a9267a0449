using System;

namespace BACnet
{
    /// <summary>
    /// Where a BACnet device sits behind its IP address: the network number and the address on
    /// that network (net 0 and an empty adr for a device on the local IP network). Saved inside
    /// DeviceCom, so renaming fields affects saved files.
    /// </summary>
    [Serializable]
    public struct BACNET_ADDRESS
    {
        public ushort net;
        public byte[] adr;
    }
}
