/*
 * Builds the 4-byte header that starts each packet on the RDP channel, and splits it off again.
 * The header holds a big-endian 16-bit total size, a packet type and a reserved byte.
 */
using System.Collections.Generic;

namespace AlmeLor.RDPv3
{
    internal struct DVCHeader
    {
        public ushort PacketSize { get; set; }
        public byte PacketType { get; set; }
        public byte Reserved { get; set; }

        public const byte PROTO_QRY_VERSION = 0x00;
        public const byte PROTO_QRY_DEVICES = 0x01;
        public const byte PROTO_QRY_EVENT   = 0x02;

        public const int HEADER_SIZE = 4;

        /// <summary>
        /// The size includes the header. A 1-byte payload gives 5, so the bytes 00 05, then the
        /// type and 0, are put in front.
        /// </summary>
        public static void Prepend(ref List<byte> data, byte type)
        {
            int packetSize = data.Count + HEADER_SIZE;
            data.Insert(0, (byte)(packetSize >> 8));
            data.Insert(1, (byte)(packetSize & 0xFF));
            data.Insert(2, type);
            data.Insert(3, 0);
        }

        /// <summary>
        /// Needs at least 4 bytes, otherwise the list indexer throws. It removes those bytes from
        /// data.
        /// </summary>
        public static DVCHeader Extract(ref List<byte> data)
        {
            ushort packetSize   = (ushort)(data[0] << 8 | data[1]);
            byte   packetType   = data[2];
            byte   reserved     = data[3];

            data.RemoveRange(0, HEADER_SIZE);

            return new DVCHeader
            {
                PacketSize = packetSize,
                PacketType = packetType,
                Reserved   = reserved
            };
        }
    }
}
