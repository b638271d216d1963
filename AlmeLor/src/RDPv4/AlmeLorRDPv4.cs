/*
 * Carries device-driver traffic over an RDP dynamic virtual channel named "olydrv". WtsApi32
 * declares the Wtsapi32 functions. VirtualChannelConnection opens the channel in the current
 * session and writes each frame whole. When reading, it strips 8-byte chunk headers and joins
 * chunk payloads until it reaches one flagged last, keeping any leftover bytes between calls.
 * RdpDeviceProxy and RdpDriverCommunicationV4 each open their own connection and expose it to
 * their base classes through WriteRaw and ReadRaw. RdpDriverCommunicationV4 refuses clients below
 * major version 4 and keeps a per-id device cache, used to fill gaps in later events.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using AlmeLor.Device;
using AlmeLor.Button;
using AlmeLor;

namespace AlmeLor.RDPv4
{
    /// <summary>
    /// P/Invoke declarations for Wtsapi32.dll.
    /// </summary>
    internal class WtsApi32
    {
        public const uint INFINITE = 0xFFFFFFFF;

        /// <summary>
        /// Members take sequential values from 0, and those integers are what the native call
        /// receives, so the order must not change.
        /// </summary>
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

        public const int WTS_CHANNEL_OPTION_DYNAMIC = 0x00000001;
        public const int WTS_CHANNEL_OPTION_DYNAMIC_PRI_LOW = 0x00000000;
        public const int WTS_CHANNEL_OPTION_DYNAMIC_PRI_MED = 0x00000002;
        public const int WTS_CHANNEL_OPTION_DYNAMIC_PRI_HIGH = 0x00000004;
        public const int WTS_CHANNEL_OPTION_DYNAMIC_PRI_REAL = 0x00000006;
        public const int WTS_CHANNEL_OPTION_DYNAMIC_NO_COMPRESS = 0x00000008;

        /// <summary>
        /// -1 makes the open call act on the caller's own session.
        /// </summary>
        public const int WTS_CURRENT_SESSION = -1;
        public const int WTS_ANY_SESSION = -2;

        public const int CHANNEL_FLAG_FIRST = 0x00000001;
        public const int CHANNEL_FLAG_LAST = 0x00000002;
        public const int CHANNEL_FLAG_MIDDLE = 0x00000000;

        public const int CHANNEL_CHUNK_LENGTH = 0x00000640;
        /// <summary>
        /// One chunk of 0x640 (1600) bytes plus the 8-byte chunk header gives 0x648 (1608), the
        /// size of ReadAll's buffer.
        /// </summary>
        public const int CHANNEL_PDU_LENGTH = 0x00000648;

        [DllImport("Wtsapi32.dll", SetLastError = true)]
        public static extern IntPtr WTSVirtualChannelOpen(
            IntPtr server,
            int sessionId,
            [MarshalAs(UnmanagedType.LPStr)] string virtualName);

        [DllImport("Wtsapi32.dll", SetLastError = true)]
        public static extern IntPtr WTSVirtualChannelOpenEx(
            int sessionId,
            [MarshalAs(UnmanagedType.LPStr)] string virtualName,
            int flags);

        [DllImport("Wtsapi32.dll", SetLastError = true)]
        public static extern int WTSVirtualChannelWrite(
            IntPtr channelHandle,
            byte[] buffer,
            int length,
            out int bytesWritten);

        /// <summary>
        /// SizeParamIndex 3 tells the marshaller that length gives the buffer size. A nonzero
        /// return means success.
        /// </summary>
        [DllImport("Wtsapi32.dll", SetLastError = true)]
        public static extern int WTSVirtualChannelRead(
            IntPtr channelHandle,
            uint timeout,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] byte[] buffer,
            uint length,
            out int bytesRead);

        [DllImport("Wtsapi32.dll", SetLastError = true)]
        public static extern bool WTSVirtualChannelClose(IntPtr channelHandle);

        [DllImport("Wtsapi32.dll")]
        public static extern bool WTSQuerySessionInformation(IntPtr hServer, int sessionId, WTS_INFO_CLASS wtsInfoClass,
            out IntPtr ppBuffer, out uint pBytesReturned);

        [DllImport("wtsapi32.dll", ExactSpelling = true)]
        public static extern void WTSFreeMemory(IntPtr memory);
    }

    public class VirtualChannelConnection
    {
        /// <summary>
        /// Handle returned by WTSVirtualChannelOpenEx. It stays valid until Close and is used for
        /// every read and write.
        /// </summary>
        private readonly IntPtr dvcHandle;

        public VirtualChannelConnection(string channelName)
        {
            // Opens the named channel as dynamic in the current session. A zero handle means
            // failure, and the Win32 error goes into the exception text.
            dvcHandle = WtsApi32.WTSVirtualChannelOpenEx(WtsApi32.WTS_CURRENT_SESSION, channelName,
                WtsApi32.WTS_CHANNEL_OPTION_DYNAMIC);
            if (dvcHandle == IntPtr.Zero) /* failure */
            {
                throw new Exception(
                    $"Failed to open RDP virtual channel: {Marshal.GetLastWin32Error()}");
            }
        }

        /// <summary>
        /// Reads from the channel until one read succeeds, then returns every byte collected, or
        /// null if no bytes came. The same timeout applies to each single read.
        /// </summary>
        private byte[] ReadAll(out int read, uint timeout = WtsApi32.INFINITE)
        {
            var bit = new List<byte>();

            var buf = new byte[WtsApi32.CHANNEL_PDU_LENGTH];
            read = 0;
            do
            {
                // num can be less than the buffer size, so only the first num bytes are kept.
                var ret = WtsApi32.WTSVirtualChannelRead(dvcHandle, timeout, buf, (uint)buf.Length, out var num);
                // The last Win32 error is read right after the native call, before any other call
                // can replace it.
                var error = Marshal.GetLastWin32Error();
                
                bit.AddRange(buf.Take(num));
                read += num;

                // A successful read ends the loop and returns what was collected. A failed one
                // is told apart by its error below.
                if (ret != 0)
                {
                    break;
                }

                // Inside the switch, continue restarts the do-while loop. break leaves only the
                // switch, so the loop then ends at the break below.
                if (error != 0)
                {
                    switch (error)
                    {
                        case 234: /* ERROR_MORE_DATA - more data available, so just do another read to continue reading */
                            continue;
                        case 997: /* ERROR_IO_PENDING - stop reading and return what has arrived so far */
                            break;
                        default:
                            throw new Win32Exception(error);
                    }
                }

                // Reached when a failed read reported error 0 or ERROR_IO_PENDING.
                break;
            } while (true);

            // ReadData takes null as the sign to stop waiting for more data.
            if (bit.Count == 0)
                return null;
            return bit.ToArray();
        }

        /// <summary>
        /// Parses an 8-byte chunk header: payload length at offset 0 and flags at offset 4, in the
        /// machine's byte order. On a little-endian machine, bytes 10 00 00 00 02 00 00 00 give
        /// length 16 with the last flag set.
        /// </summary>
        bool InspectHeader(ICollection<byte> data, out bool isLast, out uint packetLength)
        {
            isLast = false;
            packetLength = 0;
            if (data.Count < 8)
                return false;

            packetLength = BitConverter.ToUInt32(data.Take(4).ToArray(), 0);
            var flags = BitConverter.ToUInt32(data.Take(8).ToArray(), 4);
            isLast = (flags & WtsApi32.CHANNEL_FLAG_LAST) != 0;
            return true;
        }

        /// <summary>
        /// Raw bytes received but not yet parsed into chunks. They persist between ReadData calls.
        /// </summary>
        private List<byte> recvBuf = new List<byte>();
        /// <summary>
        /// Payloads of chunks seen so far for the packet still being built. A packet cut short by a
        /// null read stays here for the next call.
        /// </summary>
        private List<byte> currentPacket = new List<byte>();

        /// <summary>
        /// Returns one whole packet with chunk headers removed, or null when a channel read brings
        /// no bytes.
        /// </summary>
        public byte[] ReadData(out int read, uint timeout = WtsApi32.INFINITE)
        {
            byte[] last = null;
            while (true)
            {
                // A chunk is taken only when its header and full payload are buffered. For
                // example, if the header says 16 bytes, at least 24 must be present.
                if (recvBuf.Count() >= 8)
                {
                    if (InspectHeader(recvBuf, out var isLast, out var pktlen))
                    {
                        if (pktlen + 8 <= recvBuf.Count)
                        {
                            currentPacket.AddRange(recvBuf.Skip(8).Take((int) pktlen));
                            recvBuf.RemoveRange(0, (int) pktlen + 8);
                            // A chunk without the last flag makes the loop parse the next buffered
                            // chunk, or read more, before returning anything.
                            if (!isLast)
                                continue;

                            var packet = currentPacket.ToArray();
                            read = currentPacket.Count;
                            currentPacket.Clear();
                            return packet;
                        }
                    }
                }

                // On a null read, read stays at ReadAll's count, which is then 0.
                last = ReadAll(out read, timeout);
                if (last != null)
                    recvBuf.AddRange(last);
                if (last == null)
                    break;
            }

            return null;
        }

        /// <summary>
        /// The whole frame is handed over in one call. A failed write throws Win32Exception, and
        /// written reports the bytes accepted.
        /// </summary>
        public void WriteData(byte[] data, out int written)
        {
            if (WtsApi32.WTSVirtualChannelWrite(dvcHandle, data, data.Length, out written) == 0)
                throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        /// <summary>
        /// The handle is not cleared here, so the connection cannot be used after this call.
        /// </summary>
        public void Close()
        {
            WtsApi32.WTSVirtualChannelClose(dvcHandle);
        }
    }

    /// <summary>
    /// Binds device calls to one device id over its own channel instance. The id is cast to a byte,
    /// so only its low 8 bits are used and 256 becomes 0.
    /// Dispose closes the channel.
    /// </summary>
    public class RdpDeviceProxy : AbstractProtocolHandler, IDriverDeviceProxy, IDisposable
    {
        VirtualChannelConnection channel;
        readonly byte deviceId;

        /// <summary>
        /// Opens a new "olydrv" channel for each proxy, separate from the one held by
        /// RdpDriverCommunicationV4.
        /// </summary>
        public RdpDeviceProxy(int deviceId)
        {
            channel = new VirtualChannelConnection("olydrv");
            this.deviceId = (byte) deviceId;
        }

        public void Dispose()
        {
            channel.Close();
        }

        protected override void WriteRaw(byte[] data)
        {
            channel.WriteData(data, out _);
        }

        /// <summary>
        /// The timeout is passed on to ReadData, so this returns null when a read collects no
        /// bytes.
        /// </summary>
        protected override byte[] ReadRaw(uint timeout)
        {
            return channel.ReadData(out _, timeout);
        }

        /// <summary>
        /// Each public method passes the stored device id to the inherited method of the same name.
        /// </summary>
        public MicSens GetMicrophoneSensitivity()
        {
            return GetMicrophoneSensitivity(deviceId);
        }

        public void SetMicrophoneSensitivity(MicSens sens)
        {
            SetMicrophoneSensitivity(deviceId, sens);
        }

        public string GetAuthorId()
        {
            return GetAuthorId(deviceId);
        }

        public void SetAuthorId(string id)
        {
            SetAuthorId(deviceId, id);
        }

        public LedCtrlMode GetLedControlMode()
        {
            return GetLedControlMode(deviceId);
        }

        public void SetLedControlMode(LedCtrlMode mode)
        {
            SetLedControlMode(deviceId, mode);
        }

        public DrLedState GetDrLedState(DrLedType led)
        {
            return GetDrLedState(deviceId, led);
        }

        public void SetDrLedState(DrLedType led, DrLedState state)
        {
            SetDrLedState(deviceId, led, state);
        }

        public RmFunctionLeds GetRmFunctionLeds()
        {
            return GetRmFunctionLeds(deviceId);
        }

        public void SetRmFunctionLeds(RmFunctionLeds leds)
        {
            SetRmFunctionLeds(deviceId, leds);
        }
    }

    public class RdpDriverCommunicationV4 : AbstractDriverCommunication, IDriverCommunication
    {
        VirtualChannelConnection channel;

        /// <summary>
        /// Mode is always RDP, and RequiresPolling is always false.
        /// </summary>
        public RemoteMode? Mode => RemoteMode.RDP;
        public uint ClientMajorVersion { get; private set; }
        public uint ClientMinorVersion { get; private set; }

        public bool RequiresPolling => false;

        protected override void WriteRaw(byte[] data)
        {
            channel.WriteData(data, out _);
        }

        protected override byte[] ReadRaw(uint timeout)
        {
            return channel.ReadData(out _, timeout);
        }

        /// <summary>
        /// Device data keyed by device id. GetConnectedDevices and ReadEventcode add entries, and
        /// only a Disconnect event removes one.
        /// </summary>
        private Dictionary<uint, DeviceData> deviceCache = new Dictionary<uint, DeviceData>();
        /// <summary>
        /// Opens the channel and queries the client version. The constructor throws
        /// NotSupportedException when the major version is below 4, after first closing the channel
        /// it just opened.
        /// </summary>
        public RdpDriverCommunicationV4()
        {
            channel = new VirtualChannelConnection("olydrv");

            var version = QueryClientVersion();
            if (version.Major < 4)
            {
                channel.Close();
                throw new NotSupportedException("Client version is too old");
            }
            // The client version is stored only after it has passed the check.
            ClientMajorVersion = (uint)version.Major;
            ClientMinorVersion = (uint)version.Minor;

            ReceiveEvents(true);
        }

        /// <summary>
        /// The new proxy opens its own channel instead of sharing this one.
        /// </summary>
        public IDriverDeviceProxy CreateDeviceProxy(int deviceId)
        {
            return new RdpDeviceProxy(deviceId);
        }

        /// <summary>
        /// Returns the queried list and updates the cache by id. Devices that are cached but
        /// missing from the list keep their entries.
        /// </summary>
        public List<DeviceData> GetConnectedDevices()
        {
            var devs = QueryConnectedDevices();
            foreach (var dev in devs)
                deviceCache[dev.ID] = dev;
            return devs;
        }

        /// <summary>
        /// Returns false and an empty descriptor when no event arrives within the timeout.
        /// Otherwise it fills the event's missing class and USB ids from the cache.
        /// </summary>
        public bool ReadEventcode(out DeviceEvent eventDescr, uint timeout)
        {
            var evt = ReadEvent(timeout);
            if (evt == null)
            {
                eventDescr = new DeviceEvent();
                return false;
            }
            eventDescr = evt.Value;

            // A Connect event, or an id the cache lacks, rebuilds the cache entry from the event
            // itself. The vendor and product casts keep only the low 16 bits.
            if (eventDescr.type == DeviceEventType.Connect || !deviceCache.TryGetValue(eventDescr.deviceId, out var cachedDev))
            {
                cachedDev = new DeviceData()
                {
                    ID = eventDescr.deviceId,
                    DeviceClass = eventDescr.deviceClass,
                    UsbVid = (ushort)eventDescr.usbVendor,
                    UsbPid = (ushort)eventDescr.usbProduct,
                };
                deviceCache[eventDescr.deviceId] = cachedDev;
            }

            // Zero or default fields are filled from the cache. For example, an event for a cached
            // device with usbVendor 0 takes the cached UsbVid. After a rebuild, the entry holds
            // the event's own values.
            if (eventDescr.deviceClass == default(DeviceClass))
                eventDescr.deviceClass = cachedDev.DeviceClass;
            if (eventDescr.usbVendor == 0)
                eventDescr.usbVendor = cachedDev.UsbVid;
            if (eventDescr.usbProduct == 0)
                eventDescr.usbProduct = cachedDev.UsbPid;

            // The entry is removed only after the fill above, so a Disconnect event still carries
            // the device's cached class and ids.
            if (eventDescr.type == DeviceEventType.Disconnect)
                deviceCache.Remove(eventDescr.deviceId);

            return true;
        }

        /// <summary>
        /// True only while the current session is detected as RDP.
        /// </summary>
        public bool CheckAlive()
        {
            return TerminalSessionHelpers.DetermineRemoteMode() == RemoteMode.RDP;
        }
    }
}
