// STAND-IN for the packet types of the Citrix channel API that the ICA classes of AlmeLor read and
// write. The layouts are this stand-in's own, shared with the client driver stand-in; multi-byte
// fields are little-endian.
using System;

namespace Citrix.Cps.Wfapi.IcaDataTypes
{
    /// <summary>
    /// Module data a 4.x client sends when "OLYEV" or "OLYCMD" opens: lowest and highest version byte.
    /// </summary>
    public class VirtualDriverClientToHost
    {
        public class ModuleHeader
        {
            public byte VersionLowest;
            public byte VersionHighest;
        }

        public ModuleHeader Header = new ModuleHeader();

        public static VirtualDriverClientToHost FromByteArray(byte[] data, int offset)
        {
            var result = new VirtualDriverClientToHost();
            result.Header.VersionLowest = data[offset];
            result.Header.VersionHighest = data[offset + 1];
            return result;
        }
    }
}

namespace Citrix.Cps.Wfapi.AlmeLor
{
    /// <summary>
    /// Module data a 3.x client sends when "VelvodorCom" opens: its version, major in the high byte.
    /// </summary>
    public class VelvodorComDriverInfo
    {
        public ushort VelvodorClientVersion;

        public static VelvodorComDriverInfo FromByteArray(byte[] data, int offset)
        {
            return new VelvodorComDriverInfo { VelvodorClientVersion = BitConverter.ToUInt16(data, offset) };
        }
    }

    /// <summary>
    /// A 3.0 client's poll request: 6 bytes of length, signature and content.
    /// </summary>
    public class VelvodorComRequestPacket
    {
        public ushort PacketLength;
        public ushort Signature;
        public ushort Content;

        public byte[] ToByteArray()
        {
            var data = new byte[6];
            BitConverter.GetBytes(PacketLength).CopyTo(data, 0);
            BitConverter.GetBytes(Signature).CopyTo(data, 2);
            BitConverter.GetBytes(Content).CopyTo(data, 4);
            return data;
        }
    }

    /// <summary>
    /// A 3.0 client's 15-byte answer to a poll: signature (2), content (4), device id (4), USB
    /// vendor (2), USB product (2) and the number of events still queued (1).
    /// </summary>
    public class VelvodorComResponsePacket
    {
        public ushort Signature;
        public uint Content;
        public uint DeviceID;
        public ushort UsbVendor;
        public ushort UsbProduct;
        public byte Queued;

        public static VelvodorComResponsePacket FromByteArray(byte[] data, int offset)
        {
            return new VelvodorComResponsePacket
            {
                Signature = BitConverter.ToUInt16(data, offset),
                Content = BitConverter.ToUInt32(data, offset + 2),
                DeviceID = BitConverter.ToUInt32(data, offset + 6),
                UsbVendor = BitConverter.ToUInt16(data, offset + 10),
                UsbProduct = BitConverter.ToUInt16(data, offset + 12),
                Queued = data[offset + 14],
            };
        }
    }
}
