using System;

namespace BACnet
{
    /// <summary>
    /// Carries a CRC-terminated controller frame over BACnet/IP: an Original-Unicast BVLC, an
    /// NPDU routed to the device's network when it has one, and a ConfirmedPrivateTransfer whose
    /// service parameters hold the frame as one octet string. Replies come back as its ComplexACK.
    /// </summary>
    public class BACnetPrivateTransfer
    {
        public const byte SERVICE_CONFIRMED_PRIVATE_TRANSFER = 18;
        public const byte VENDOR_ID = 0;
        public const byte SERVICE_NUMBER = 1;

        public static int EncodePrivateTransfer(BACNET_ADDRESS address, byte[] frame, int length, byte invokeId, ref byte[] pdu)
        {
            int pos = EncodeConfirmedRequest(pdu, address, invokeId, SERVICE_CONFIRMED_PRIVATE_TRANSFER);
            pdu[pos++] = 0x09;                  // [0] vendor id, 1 octet
            pdu[pos++] = VENDOR_ID;
            pdu[pos++] = 0x19;                  // [1] service number, 1 octet
            pdu[pos++] = SERVICE_NUMBER;
            pdu[pos++] = 0x2E;                  // [2] service parameters: opening tag
            pdu[pos++] = 0x65;                  // octet string, length follows
            if (length < 254)
                pdu[pos++] = (byte)length;
            else
            {
                pdu[pos++] = 254;
                pdu[pos++] = (byte)(length >> 8);
                pdu[pos++] = (byte)length;
            }
            Array.Copy(frame, 0, pdu, pos, length);
            pos += length;
            pdu[pos++] = 0x2F;                  // closing tag
            return SetLength(pdu, pos);
        }

        /// <summary>
        /// Takes the ComplexACK of a ConfirmedPrivateTransfer, or the confirmed request itself (a
        /// slave receives that), copies the carried frame into buff and sets invokeId. Returns the
        /// frame's length, or 0 for any other PDU.
        /// </summary>
        public static int DecodePrivateTransfer(byte[] pdu, int length, ref byte[] buff, ref byte invokeId)
        {
            BACNET_ADDRESS source = new BACNET_ADDRESS();
            int pos = DecodeHeader(pdu, length, ref source);
            if (pos < 0 || pos + 4 > length)
                return 0;
            byte id;
            if ((pdu[pos] & 0xF0) == 0x00)
            {  // confirmed request: type, max APDU, invoke id
                id = pdu[pos + 2];
                pos += 3;
            }
            else if ((pdu[pos] & 0xF0) == 0x30)
            {  // complex ACK: type, invoke id
                id = pdu[pos + 1];
                pos += 2;
            }
            else
                return 0;
            if (pdu[pos++] != SERVICE_CONFIRMED_PRIVATE_TRANSFER)
                return 0;
            pos += 1 + (pdu[pos] & 0x07);       // [0] vendor id
            pos += 1 + (pdu[pos] & 0x07);       // [1] service number
            if (pdu[pos++] != 0x2E || (pdu[pos] & 0xF8) != 0x60)
                return 0;
            int l = pdu[pos++] & 0x07;
            if (l == 5)
            {
                l = pdu[pos++];
                if (l == 254)
                {
                    l = pdu[pos] << 8 | pdu[pos + 1];
                    pos += 2;
                }
            }
            if (pos + l > length)
                return 0;
            Array.Copy(pdu, pos, buff, 0, l);
            invokeId = id;
            return l;
        }

        /// <summary>
        /// BVLC and NPDU of a request to address, then the confirmed-request APDU header. Returns
        /// where the service parameters start.
        /// </summary>
        internal static int EncodeConfirmedRequest(byte[] pdu, BACNET_ADDRESS address, byte invokeId, byte service)
        {
            pdu[0] = 0x81;                      // BACnet/IP
            pdu[1] = 0x0A;                      // Original-Unicast-NPDU
            int pos = 4;
            pdu[pos++] = 0x01;                  // NPDU version
            if (address.net != 0)
            {
                pdu[pos++] = 0x24;              // destination present, reply expected
                pdu[pos++] = (byte)(address.net >> 8);
                pdu[pos++] = (byte)address.net;
                int len = address.adr == null ? 0 : address.adr.Length;
                pdu[pos++] = (byte)len;
                for (int i = 0; i < len; i++)
                    pdu[pos++] = address.adr[i];
                pdu[pos++] = 0xFF;              // hop count
            }
            else
                pdu[pos++] = 0x04;              // reply expected
            pdu[pos++] = 0x00;                  // confirmed request, not segmented
            pdu[pos++] = 0x05;                  // accepts APDUs up to 1476 octets
            pdu[pos++] = invokeId;
            pdu[pos++] = service;
            return pos;
        }

        internal static int SetLength(byte[] pdu, int length)
        {
            pdu[2] = (byte)(length >> 8);
            pdu[3] = (byte)length;
            return length;
        }

        /// <summary>
        /// Reads the BVLC and NPDU of a received PDU and the source network address it names.
        /// Returns where the APDU starts, or -1 for anything that is not an APDU over BACnet/IP.
        /// </summary>
        internal static int DecodeHeader(byte[] pdu, int length, ref BACNET_ADDRESS source)
        {
            if (length < 6 || pdu[0] != 0x81)
                return -1;
            int pos;
            if (pdu[1] == 0x0A || pdu[1] == 0x0B)
                pos = 4;
            else if (pdu[1] == 0x04)
                pos = 10;                       // Forwarded-NPDU carries the original B/IP address
            else
                return -1;
            if (pdu[pos++] != 0x01)
                return -1;
            byte control = pdu[pos++];
            if ((control & 0x80) != 0)
                return -1;                      // network layer message
            if ((control & 0x20) != 0)
                pos += 3 + pdu[pos + 2];        // DNET, DLEN, DADR
            if ((control & 0x08) != 0)
            {
                source.net = (ushort)(pdu[pos] << 8 | pdu[pos + 1]);
                source.adr = new byte[pdu[pos + 2]];
                Array.Copy(pdu, pos + 3, source.adr, 0, source.adr.Length);
                pos += 3 + source.adr.Length;
            }
            if ((control & 0x20) != 0)
                pos++;                          // hop count
            return pos < length ? pos : -1;
        }
    }
}
