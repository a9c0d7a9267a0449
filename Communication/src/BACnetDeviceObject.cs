using System;
using System.Text;

namespace BACnet
{
    /// <summary>
    /// What finding a device takes: Who-Is and its I-Am answers, and ReadProperty of the device
    /// object's texts (object name, firmware revision and so on).
    /// </summary>
    public class BACnetDeviceObject
    {
        public const byte PROP_APPLICATION_SOFTWARE_VERSION = 12;
        public const byte PROP_DESCRIPTION = 28;
        public const byte PROP_FIRMWARE_REVISION = 44;
        public const byte PROP_MODEL_NAME = 70;
        public const byte PROP_OBJECT_NAME = 77;

        private const byte SERVICE_READ_PROPERTY = 12;
        private const uint OBJECT_DEVICE = 8;

        /// <summary>
        /// A Who-Is for every device, as an Original-Broadcast-NPDU.
        /// </summary>
        public static int EncodeWhoIs(ref byte[] pdu)
        {
            byte[] whoIs = { 0x81, 0x0B, 0, 8, 0x01, 0x00, 0x10, 0x08 };
            whoIs.CopyTo(pdu, 0);
            return whoIs.Length;
        }

        /// <summary>
        /// Reads an I-Am: the device instance and the network address it was sent from. False for
        /// any other PDU.
        /// </summary>
        public static bool DecodeIAm(byte[] pdu, int length, ref uint instance, ref BACNET_ADDRESS address)
        {
            BACNET_ADDRESS source = new BACNET_ADDRESS();
            int pos = BACnetPrivateTransfer.DecodeHeader(pdu, length, ref source);
            if (pos < 0 || pos + 7 > length || pdu[pos] != 0x10 || pdu[pos + 1] != 0x00 || pdu[pos + 2] != 0xC4)
                return false;
            uint id = (uint)(pdu[pos + 3] << 24 | pdu[pos + 4] << 16 | pdu[pos + 5] << 8 | pdu[pos + 6]);
            if (id >> 22 != OBJECT_DEVICE)
                return false;
            instance = id & 0x3FFFFF;
            address = source;
            return true;
        }

        public static int EncodeReadProperty(BACNET_ADDRESS address, uint instance, byte property, byte invokeId, ref byte[] pdu)
        {
            int pos = BACnetPrivateTransfer.EncodeConfirmedRequest(pdu, address, invokeId, SERVICE_READ_PROPERTY);
            uint id = OBJECT_DEVICE << 22 | instance;
            pdu[pos++] = 0x0C;                  // [0] object identifier, 4 octets
            pdu[pos++] = (byte)(id >> 24);
            pdu[pos++] = (byte)(id >> 16);
            pdu[pos++] = (byte)(id >> 8);
            pdu[pos++] = (byte)id;
            pdu[pos++] = 0x19;                  // [1] property identifier, 1 octet
            pdu[pos++] = property;
            return BACnetPrivateTransfer.SetLength(pdu, pos);
        }

        /// <summary>
        /// The character string of a ReadProperty ComplexACK with this invoke id, or null.
        /// </summary>
        public static string DecodeReadPropertyString(byte[] pdu, int length, byte invokeId)
        {
            BACNET_ADDRESS source = new BACNET_ADDRESS();
            int pos = BACnetPrivateTransfer.DecodeHeader(pdu, length, ref source);
            if (pos < 0 || pos + 3 > length || pdu[pos] != 0x30 || pdu[pos + 1] != invokeId || pdu[pos + 2] != SERVICE_READ_PROPERTY)
                return null;
            pos += 3;
            while (pos < length && pdu[pos] != 0x3E)     // [0] object, [1] property, [2] index
                pos += 1 + (pdu[pos] & 0x07);
            if (pos + 2 >= length || (pdu[pos + 1] & 0xF0) != 0x70)
                return null;
            pos++;
            int l = pdu[pos++] & 0x07;
            if (l == 5)
                l = pdu[pos++];
            // The first octet names the character set; 0 is UTF-8.
            return Encoding.UTF8.GetString(pdu, pos + 1, l - 1);
        }
    }
}
