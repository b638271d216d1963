/*
 * Talks to the client driver over the "olydrv" RDP dynamic virtual channel, using WTSAPI32 calls.
 * The constructor opens the channel, exchanges versions (the client must be below 4.0) and
 * switches on event reporting. ReadAll pulls raw bytes from the channel. ReadData splits those
 * bytes into chunks with 8-byte headers and joins their payloads until a chunk flagged last
 * completes a packet. Each packet starts with a DVCHeader. recvBuf and currentPacket carry partial
 * data from one call to the next. deviceCache adds class and USB ids to events that bring only a
 * device id.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using AlmeLor.Device;

namespace AlmeLor.RDPv3
{
    public class RdpDriverCommunicationV3 : IDriverCommunication
    {
        #region Win32 Api

        /// <summary>
        /// WTSAPI32.dll access layer
        /// system documentation: 
        /// https://msdn.microsoft.com/en-us/library/windows/desktop/cc240956.aspx
        /// </summary>
        private class WtsApi32
        {
            /// <summary>
            /// This is the default timeout of ReadAll and ReadData, so calls without a timeout wait
            /// without limit.
            /// </summary>
            public const uint INFINITE = 0xFFFFFFFF;
            public const int WTS_CHANNEL_OPTION_DYNAMIC = 0x00000001;

            // Channel priorities
            public const int WTS_CHANNEL_OPTION_DYNAMIC_PRI_LOW  = 0x00000000;
            public const int WTS_CHANNEL_OPTION_DYNAMIC_PRI_MED  = 0x00000002;
            public const int WTS_CHANNEL_OPTION_DYNAMIC_PRI_HIGH = 0x00000004;
            public const int WTS_CHANNEL_OPTION_DYNAMIC_PRI_REAL = 0x00000006;

            public const int WTS_CHANNEL_OPTION_DYNAMIC_NO_COMPRESS = 0x00000008;

            // Special session IDs
            public const int WTS_CURRENT_SESSION = -1;
            public const int WTS_ANY_SESSION     = -2;

            // Channel chunk composition flags
            public const int CHANNEL_FLAG_FIRST  = 0x01;
            public const int CHANNEL_FLAG_LAST   = 0x02;
            public const int CHANNEL_FLAG_MIDDLE = 0x00;

            public const int CHANNEL_CHUNK_LENGTH = 1600;
            /// <summary>
            /// At 1608 bytes, one read buffer holds a full chunk plus its 8-byte header.
            /// </summary>
            public const int CHANNEL_PDU_LENGTH = CHANNEL_CHUNK_LENGTH + 8;

            [DllImport("Wtsapi32.dll", SetLastError=true)]
            public static extern IntPtr WTSVirtualChannelOpen(
                IntPtr server,
                int sessionId,
                [MarshalAs(UnmanagedType.LPStr)] string virtualName);

            [DllImport("Wtsapi32.dll", SetLastError=true)]
            public static extern IntPtr WTSVirtualChannelOpenEx(
                int sessionId,
                [MarshalAs(UnmanagedType.LPStr)] string virtualName,
                int flags);

            [DllImport("Wtsapi32.dll", SetLastError=true)]
            public static extern int WTSVirtualChannelWrite(
                IntPtr channelHandle,
                byte[] buffer,
                int length,
                out int bytesWritten);

            /// <summary>
            /// SizeParamIndex = 3 ties the marshalled array size to the length parameter.
            /// </summary>
            [DllImport("Wtsapi32.dll", SetLastError=true)]
            public static extern int WTSVirtualChannelRead(
                IntPtr channelHandle,
                uint timeout,
                [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] byte[] buffer,
                uint length,
                out int bytesRead);

            [DllImport("Wtsapi32.dll", SetLastError=true)]
            public static extern bool WTSVirtualChannelClose(IntPtr channelHandle);

            public enum WTS_INFO_CLASS
            {
                WTSInitialProgram,
                WTSApplicationName,
                WTSWorkingDirectory,
                WTSOEMId,
                WTSSessionId,
                WTSUserName,
                WTSWinStationName,
                WTSDomainName,
                WTSConnectState,
                WTSClientBuildNumber,
                WTSClientName,
                WTSClientDirectory,
                WTSClientProductId,
                WTSClientHardwareId,
                WTSClientAddress,
                WTSClientDisplay,
                WTSClientProtocolType,
                WTSIdleTime,
                WTSLogonTime,
                WTSIncomingBytes,
                WTSOutgoingBytes,
                WTSIncomingFrames,
                WTSOutgoingFrames,
                WTSClientInfo,
                WTSSessionInfo
            }

            [DllImport("Wtsapi32.dll")]
            public static extern bool WTSQuerySessionInformation(
                IntPtr hServer,
                int sessionId,
                WTS_INFO_CLASS wtsInfoClass,
                out IntPtr ppBuffer,
                out uint pBytesReturned);

            [DllImport("wtsapi32.dll", ExactSpelling=true, SetLastError=false)]
            public static extern void WTSFreeMemory(IntPtr memory);
        }

        #endregion

        /// <summary>
        /// The handle is returned by WTSVirtualChannelOpenEx and is closed in the constructor when
        /// the client version is rejected.
        /// </summary>
        private IntPtr dvcHandle;

        public RemoteMode? Mode => RemoteMode.RDP;

        public uint ClientMajorVersion { get; private set; }
        public uint ClientMinorVersion { get; private set; }

        public bool RequiresPolling => false;

        /// <summary>
        /// Holds bytes that have been read but not yet cut into chunks, including any leftover from
        /// an earlier read.
        /// </summary>
        private List<byte> recvBuf = new List<byte>();
        /// <summary>
        /// Collects the payloads of the current packet's chunks until a chunk flagged last arrives.
        /// </summary>
        private List<byte> currentPacket = new List<byte>();

        /// <summary>
        /// Keyed by device id. GetConnectedDevices and incoming events fill it, and a Disconnect
        /// event removes the entry.
        /// </summary>
        private Dictionary<uint, DeviceData> deviceCache = new Dictionary<uint, DeviceData>(); 

        /// <summary>
        /// A zero handle throws with the Win32 error code.
        /// </summary>
        public RdpDriverCommunicationV3()
        {
            dvcHandle = WtsApi32.WTSVirtualChannelOpenEx(WtsApi32.WTS_CURRENT_SESSION, "olydrv", WtsApi32.WTS_CHANNEL_OPTION_DYNAMIC);
            if (dvcHandle == IntPtr.Zero)
                throw new Exception($"Failed to open RDP virtual channel: {Marshal.GetLastWin32Error()}");

            // The version is compared by major then minor, so 3.9 is accepted and 4.0 closes the
            // handle and throws.
            Version clientVer = QueryClientVersion();
            if (clientVer >= new Version(4, 0))
            {
                WtsApi32.WTSVirtualChannelClose(dvcHandle);
                throw new NotSupportedException("Client driver version not supported");
            }

            ClientMajorVersion = (uint)clientVer.Major;
            ClientMinorVersion = (uint) clientVer.Minor;

            // ask for device removals/additions
            ReceiveEvents(true);
        }

        /// <summary>
        /// Keeps calling WTSVirtualChannelRead while it fails with ERROR_MORE_DATA (234), appending
        /// each piece. A successful call ends the loop after its own bytes. A failure with error 0
        /// or 997 also ends the loop, and any other error throws Win32Exception. Returns null when
        /// no byte arrived, which ReadData takes as the end of waiting.
        /// </summary>
        private byte[] ReadAll(out int read, uint timeout = WtsApi32.INFINITE)
        {
            List<byte> retList = new List<byte>();
            byte[] buffer = new byte[WtsApi32.CHANNEL_PDU_LENGTH];
            read = 0;

            int result;
            bool moreData;
            do
            {
                int bytesRead;
                result = WtsApi32.WTSVirtualChannelRead(dvcHandle, timeout, buffer, (uint)buffer.Length, out bytesRead);
                // The error is read straight after the call, before any other API use can
                // overwrite it.
                int error = Marshal.GetLastWin32Error();

                // Bytes are kept before the result is checked, so the data that comes with
                // ERROR_MORE_DATA is not lost.
                retList.AddRange(buffer.Take(bytesRead));
                read += bytesRead;

                if (result != 0)
                    break;

                switch (error)
                {
                    case 234: // ERROR_MORE_DATA
                        moreData = true;
                        break;

                    case 0:
                    case 997: // ERROR_IO_PENDING
                        moreData = false;
                        break;

                    default:
                        throw new Win32Exception(error);
                }

            } while (moreData);

            // Gives null, not an empty array, when nothing arrived.
            return retList.Count == 0 ? null : retList.ToArray();
        }

        /// <summary>
        /// Returns false when fewer than 8 bytes are buffered. Otherwise bytes 0-3 are the chunk
        /// length and bytes 4-7 the flags, in the machine's byte order. Example on a little-endian
        /// machine: 05 00 00 00 02 00 00 00 gives length 5 and isLast true.
        /// </summary>
        private bool InspectHeader(ICollection<byte> data, out bool isLast, out uint packetLength)
        {
            isLast = false;
            packetLength= 0;

            if (data.Count < 8)
                return false;

            packetLength = BitConverter.ToUInt32(data.Take(4).ToArray(), 0);
            isLast = (BitConverter.ToUInt32(data.Take(8).ToArray(), 4) & WtsApi32.CHANNEL_FLAG_LAST) != 0;

            return true;
        }

        /// <summary>
        /// Each pass either takes one complete chunk from recvBuf or reads more data. It returns
        /// the packet when a chunk flagged last arrives, so a 1600-byte chunk followed by a last
        /// 40-byte chunk yields 1640 bytes. If no data arrives within the timeout, it returns null
        /// and leaves any partial chunk or packet buffered for the next call.
        /// </summary>
        private byte[] ReadData(out int read, uint timeout = WtsApi32.INFINITE)
        {
            byte[] rawData = null;

            while (true)
            {
                bool isLast;
                uint chunkLen;

                // Needs the 8-byte header, so a chunk with an empty payload is taken as it stands.
                // The cast to long keeps chunkLen + 8 from wrapping.
                if (recvBuf.Count() >= 8
                    && InspectHeader(recvBuf, out isLast, out chunkLen)
                    && (long)chunkLen + 8 <= recvBuf.Count)
                {
                    currentPacket.AddRange(recvBuf.Skip(8).Take((int)chunkLen));
                    // The chunk and its header are removed, so the next pass starts at the
                    // following chunk.
                    recvBuf.RemoveRange(0, (int) chunkLen + 8);

                    if (isLast)
                    {
                        byte[] retval = currentPacket.ToArray();
                        read = currentPacket.Count;
                        currentPacket.Clear();
                        return retval;
                    }
                    continue;
                }

                // Blocks until data arrives or the timeout ends.
                rawData = ReadAll(out read, timeout);
                if (rawData != null)
                    recvBuf.AddRange(rawData);

                if (rawData == null)
                    break;
            }

            return null;
        }

        /// <summary>
        /// Adds the 4-byte DVCHeader in front of the payload and sends everything in one
        /// WTSVirtualChannelWrite call. A zero result throws Win32Exception.
        /// </summary>
        private void WriteData(byte pkgType, byte[] data, out int written)
        {
            List<byte> buf = new List<byte>(data);
            DVCHeader.Prepend(ref buf, pkgType);
            if (WtsApi32.WTSVirtualChannelWrite(dvcHandle, buf.ToArray(), buf.Count, out written) == 0)
                throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        /// <summary>
        /// Sends the entry assembly's version and returns the client's version from its reply.
        /// </summary>
        private Version QueryClientVersion()
        {
            Version serverVer = Assembly.GetEntryAssembly().GetName().Version;
            // Packs major and minor into one byte, 4 bits each, so 2.3 becomes 0x23. Only the low
            // 4 bits of each part are kept.
            uint verData = (uint)((serverVer.Major & 15) << 4 | serverVer.Minor & 15);
            int l;
            WriteData(DVCHeader.PROTO_QRY_VERSION, new byte[] { (byte)verData }, out l);

            int read;
            var rdata = ReadData(out read);
            // The client reply uses the same packing in the byte after the header, so 0x31 reads
            // as 3.1.
            return new Version(rdata[DVCHeader.HEADER_SIZE] >> 4 & 15, rdata[DVCHeader.HEADER_SIZE] & 15);
        }

        /// <summary>
        /// Sends 1 to switch events on or 0 to switch them off. The reply is read here so that it
        /// is not taken as the answer to a later request.
        /// </summary>
        private void ReceiveEvents(bool state)
        {
            int read;
            WriteData(DVCHeader.PROTO_QRY_EVENT, new[] { (byte)(state ? 0x01 : 0x00) }, out read);
            ReadData(out read); // technically no return value, but done for consistency
        }

        /// <summary>
        /// Sends an empty query. After the header, the reply holds a count byte and then 6 bytes
        /// per device: id, class, VID and PID, with both ids big-endian. Example: count 1 followed
        /// by 07 02 12 34 56 78 gives id 7, class 2, VID 0x1234 and PID 0x5678.
        /// </summary>
        public List<DeviceData> GetConnectedDevices()
        {
            // device query
            int written;
            WriteData(DVCHeader.PROTO_QRY_DEVICES, new byte[0], out written);

            int read;
            var rawData = ReadData(out read);
            List<DeviceData> devices = new List<DeviceData>();

            // Fewer than 5 bytes means there is not even a count after the header, so the list
            // stays empty.
            if (rawData == null || rawData.Length < 5)
                return devices;

            int i = DVCHeader.HEADER_SIZE;
            int count = rawData[i++];

            for (int idx = 0; idx < count; idx++)
            {
                // A device entry cut short ends parsing, and the devices read so far are kept.
                if (rawData.Length - i < 6)
                    break; // not enough data for this device

                uint id      = rawData[i++];
                int dClass   = rawData[i++];
                ushort vid   = (ushort)(rawData[i++] << 8 | rawData[i++]);
                ushort pid   = (ushort)(rawData[i++] << 8 | rawData[i++]);

                devices.Add(new DeviceData
                {
                    ID = id,
                    DeviceClass = (DeviceClass) dClass,
                    UsbVid = vid,
                    UsbPid = pid
                });
            }

            // Existing entries for these ids are overwritten, and other entries stay in the cache.
            foreach (var dev in devices)
                deviceCache[dev.ID] = dev;

            return devices;
        }

        /// <summary>
        /// Waits a fixed 100 for the next packet. The first payload byte selects the event type.
        /// 0x00 is Connect with id, class, VID and PID. 0x01 is Disconnect with id only. 0x02 and
        /// 0x03 are ButtonEvents with value 1 and 0, each followed by an id and a big-endian 2-byte
        /// button code. An unknown type or a short packet returns false.
        /// </summary>
        public bool ReadEventcode(out DeviceEvent eventDescr, uint timeout)
        {
            eventDescr = new DeviceEvent();

            int read;
            var rawData = ReadData(out read, 100);

            if (rawData == null)
                return false;

            uint idx = DVCHeader.HEADER_SIZE;

            if (rawData.Length <= idx)
                return false;

            eventDescr.queuedEvents = 0; // not supported (yet?)

            // Each case first checks that its fields fit in the packet, then reads them.
            switch (rawData[idx++])
            {
                case 0x00:
                    if (rawData.Length < idx + 6)
                        return false;
                    eventDescr.type = DeviceEventType.Connect;
                    eventDescr.deviceId = rawData[idx++];
                    eventDescr.deviceClass = (DeviceClass)rawData[idx++];
                    eventDescr.usbVendor = (ushort)(rawData[idx++] << 8 | rawData[idx++]);
                    eventDescr.usbProduct = (ushort)(rawData[idx++] << 8 | rawData[idx++]);
                    break;

                case 0x01:
                    if (rawData.Length < idx + 1)
                        return false;
                    eventDescr.type = DeviceEventType.Disconnect;
                    eventDescr.deviceId = rawData[idx++];
                    break;

                case 0x02:
                    if (rawData.Length < idx + 3)
                        return false;
                    eventDescr.type = DeviceEventType.ButtonEvent;
                    eventDescr.buttonEventValue = 0x01;
                    eventDescr.deviceId = rawData[idx++];
                    eventDescr.buttonEventCode = (Button.Button)(rawData[idx++] << 8 | rawData[idx++]);
                    break;

                case 0x03:
                    if (rawData.Length < idx + 3)
                        return false;
                    eventDescr.type = DeviceEventType.ButtonEvent;
                    eventDescr.buttonEventValue = 0x00;
                    eventDescr.deviceId = rawData[idx++];
                    eventDescr.buttonEventCode = (Button.Button)(rawData[idx++] << 8 | rawData[idx++]);
                    break;

                default:
                    return false;
            }

            // lookup cache
            DeviceData cacheData;

            // For a non-Connect event whose id is cached, fields still zero are taken from the
            // cache. A Connect event, or an id that is not cached, stores what the event carries,
            // so a button event from an unknown id caches class 0 and zero USB ids.
            if (eventDescr.type != DeviceEventType.Connect
                && deviceCache.TryGetValue(eventDescr.deviceId, out cacheData))
            {
                // didn't have all the required data (ie non-connect event)
                if (eventDescr.deviceClass == 0)
                    eventDescr.deviceClass = cacheData.DeviceClass;

                if (eventDescr.usbVendor == 0)
                    eventDescr.usbVendor = cacheData.UsbVid;

                if (eventDescr.usbProduct == 0)
                    eventDescr.usbProduct = cacheData.UsbPid;
            }
            else
                deviceCache[eventDescr.deviceId] = new DeviceData
                {
                    ID = eventDescr.deviceId,
                    DeviceClass = eventDescr.deviceClass,
                    UsbVid = (ushort)eventDescr.usbVendor,
                    UsbPid = (ushort)eventDescr.usbProduct,
                };


            // The entry is removed after the lookup, so this Disconnect event still received the
            // cached class and USB ids.
            if (eventDescr.type == DeviceEventType.Disconnect)
                deviceCache.Remove(eventDescr.deviceId);

            return true;
        }

        /// <summary>
        /// Does not touch the channel. It only checks that the session is still in RDP mode.
        /// </summary>
        public bool CheckAlive()
        {
            RemoteMode? curMode = TerminalSessionHelpers.DetermineRemoteMode();
            return curMode == RemoteMode.RDP;
        }

        /// <summary>
        /// Callers must handle a null result here.
        /// </summary>
        public IDriverDeviceProxy CreateDeviceProxy(int deviceId)
        {
            // No features implemented in v3 RDP driver
            return null;
        }
    }
}
