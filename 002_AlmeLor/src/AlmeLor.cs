using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Velvodor_ICA;
using AlmeLor;

namespace AlmeLor
{
    /// <summary>
    /// Thrown by the device-function get and set calls when the status byte of the reply is not
    /// Success. ErrorCode carries that status.
    /// </summary>
    public class ProtocolError : Exception
    {
        public ProtocolCode ErrorCode { get; set; }
    }

    /// <summary>
    /// Every frame on the channel starts with this 4-byte header: total length high byte, total
    /// length low byte, packet type, and a reserved zero.
    /// </summary>
    struct DVCHeader
    {
        public ushort PacketSize { get; set; }
        public byte PacketType { get; set; }
        public byte Reserved { get; set; }

        public const byte PROTO_QRY_VERSION = 0x00;
        public const byte PROTO_QRY_DEVICES = 0x01;
        public const byte PROTO_QRY_EVENT = 0x02;
        public const byte PROTO_QRY_DEVICE_FUNCTION = 0x03;
        public const byte PROTO_UPDATE_DEVICE_FUNCTION = 0x04;
        public const byte PROTO_DEVICE_FUNCTION_RESULT = 0x05;

        public const int HEADER_SIZE = 4; /* 2 bytes length, 1 byte type, 1 byte reserved */

        /// <summary>
        /// The length counts the header as well as the payload, high byte first. A 3-byte payload
        /// gives a size of 7, so the frame starts 00 07 type 00. Only the low 16 bits of the size
        /// are written, so payloads must stay under 65532 bytes.
        /// </summary>
        public static void Prepend(ref List<byte> data, byte type)
        {
            var pktSize = data.Count + HEADER_SIZE;

            // Each insert shifts the existing bytes right, so inserting at indexes 0 to 3 in this
            // order builds the header in place.
            data.Insert(0, (byte) ((pktSize & 0xFF00) >> 8));
            data.Insert(1, (byte) (pktSize & 0xFF));
            data.Insert(2, type);
            data.Insert(3, 0);
        }
    }

    /// <summary>
    /// Each request writes one frame and takes the very next frame read as its reply. Replies are
    /// indexed from the start of the header, so payload byte 0 is at index 4.
    /// </summary>
    public abstract class AbstractProtocolHandler
    {        
        protected abstract void WriteRaw(byte[] data);
        protected abstract byte[] ReadRaw(uint timeout = uint.MaxValue);

        public void WriteFrame(byte pkgType, byte[] data)
        {
            var buf = new List<byte>(data);
            DVCHeader.Prepend(ref buf, pkgType);
            WriteRaw(buf.ToArray());
        }

        /// <summary>
        /// Sends this program's major and minor version packed into one byte, one nibble each, so
        /// 4.2 becomes 0x42. Parts above 15 keep only their low 4 bits. The reply's first payload
        /// byte is unpacked the same way.
        /// </summary>
        protected Version QueryClientVersion()
        {
            var version = System.Reflection.Assembly.GetEntryAssembly().GetName().Version;
            WriteFrame(DVCHeader.PROTO_QRY_VERSION, new[]
            {
                (byte) (((version.Major & 0xF) << 4) | (version.Minor & 0xF))
            });
            var data = ReadRaw();
            var serverVersionMajor = (data[4] >> 4) & 0xF;
            var serverVersionMinor = (data[4]) & 0xF;
            var serverVersion = new Version(serverVersionMajor, serverVersionMinor);
            return serverVersion;
        }

        protected void ReceiveEvents(bool state)
        {
            // 1 enables events and 0 disables them. The reply is read and dropped so it is not
            // later taken for an event.
            WriteFrame(DVCHeader.PROTO_QRY_EVENT, new[] {(byte) (state ? 0x01 : 0x00)});
            ReadRaw();
        }

        /// <summary>
        /// Reply payload is a device count followed by one 6-byte record per device: id, class,
        /// vendor ID (2 bytes) and product ID (2 bytes).
        /// </summary>
        public List<DeviceData> QueryConnectedDevices()
        {
            var devices = new List<DeviceData>();

            WriteFrame(DVCHeader.PROTO_QRY_DEVICES, new byte[0]);
            var data = ReadRaw();
            int pos = DVCHeader.HEADER_SIZE;

            var maxDev = data[pos++];
            for (int i = 0; i < maxDev; i++)
            {
                // A short reply ends the list early and returns fewer devices instead of indexing
                // past the end.
                if (data.Length - pos < 6)
                    break;
                var devId = (uint) data[pos++];
                var devClass = data[pos++];
                // C# evaluates the left operand first, so the first byte is the high byte. Bytes
                // 12 34 give 0x1234.
                var vendor = (ushort) ((data[pos++] << 8) | data[pos++]);
                var product = (ushort) ((data[pos++] << 8) | data[pos++]);
                devices.Add(new DeviceData()
                {
                    ID = devId,
                    DeviceClass = (Device.DeviceClass) devClass,
                    UsbVid = vendor,
                    UsbPid = product,
                });
            }

            return devices;
        }

        /// <summary>
        /// Returns null both on a read timeout and on an unknown event type, so callers cannot tell
        /// the two apart. The event type is the first payload byte.
        /// </summary>
        protected DeviceEvent? ReadEvent(uint timeout = uint.MaxValue)
        {
            var data = ReadRaw(timeout);
            if (data == null)
                return null;

            var pos = (uint) DVCHeader.HEADER_SIZE;
            var eventDescr = new DeviceEvent() {queuedEvents = 0};

            var evtType = data[pos++];
            switch (evtType)
            {
                // Connect carries the same 6-byte layout as a device record in
                // QueryConnectedDevices.
                case 0x00: /* Connect */
                    eventDescr.type = DeviceEventType.Connect;
                    eventDescr.deviceId = data[pos++];
                    eventDescr.deviceClass = (Device.DeviceClass) data[pos++];
                    eventDescr.usbVendor = (ushort) ((data[pos++] << 8) | data[pos++]);
                    eventDescr.usbProduct = (ushort) ((data[pos++] << 8) | data[pos++]);
                    break;
                case 0x01: /* Disconnect */
                    eventDescr.type = DeviceEventType.Disconnect;
                    eventDescr.deviceId = data[pos++];
                    break;
                case 0x02: /* Button Down */
                    eventDescr.type = DeviceEventType.ButtonEvent;
                    eventDescr.buttonEventValue = 1;
                    eventDescr.deviceId = data[pos++];
                    // The button code is a 16-bit big-endian value. buttonEventValue is 1 for down
                    // and 0 for up.
                    eventDescr.buttonEventCode = (Button.Button) ((data[pos++] << 8) | data[pos++]);
                    break;
                case 0x03: /* Button Up */
                    eventDescr.type = DeviceEventType.ButtonEvent;
                    eventDescr.buttonEventValue = 0;
                    eventDescr.deviceId = data[pos++];
                    eventDescr.buttonEventCode = (Button.Button) ((data[pos++] << 8) | data[pos++]);
                    break;
                case 0x04: /* Recorder Motion Detection */
                    eventDescr.type = DeviceEventType.Motion;
                    eventDescr.deviceId = data[pos++];
                    // pos is not advanced because this is the last field. Any value other than 1
                    // counts as DropDown.
                    var motion = data[pos];
                    switch (motion)
                    {
                        case 1: /* hand on instrument */
                            eventDescr.motionType = MotionType.PickUp;
                            break;
                        default: /* no hand on instrument */
                            eventDescr.motionType = MotionType.DropDown;
                            break;
                    }
                    break;
                default:
                    return null; /* error! */
            }

            return eventDescr;
        }

        /// <summary>
        /// The request payload is the device id, the function id, then the arguments. The reply
        /// status is at byte 5 and the result data starts at byte 7.
        /// </summary>
        byte[] QueryFunction(byte deviceId, FunctionId function, params byte[] args)
        {
            WriteFrame(DVCHeader.PROTO_QRY_DEVICE_FUNCTION, new[] {deviceId, (byte) function}.Concat(args).ToArray());
            var answer = ReadRaw();
            var errorCode = (ProtocolCode) answer[5];
            if (errorCode != ProtocolCode.Success)
                throw new ProtocolError {ErrorCode = errorCode};
            return answer.Skip(7).ToArray();
        }

        void SetFunction(byte deviceId, FunctionId function, params byte[] args)
        {
            WriteFrame(DVCHeader.PROTO_UPDATE_DEVICE_FUNCTION,
                new[] {deviceId, (byte) function}.Concat(args).ToArray());
            var answer = ReadRaw();
            var errorCode = (ProtocolCode) answer[5];
            if (errorCode != ProtocolCode.Success)
                throw new ProtocolError {ErrorCode = errorCode};
        }

        public MicSens GetMicrophoneSensitivity(byte deviceId)
        {
            var resp = QueryFunction(deviceId, FunctionId.MicSens);
            return (MicSens) resp[0];
        }

        public void SetMicrophoneSensitivity(byte deviceId, MicSens sens)
        {
            SetFunction(deviceId, FunctionId.MicSens, new[] {(byte) sens});
        }

        /// <summary>
        /// The result is a one-byte length followed by that many UTF-8 bytes. Take stops at the end
        /// of the data if the reply is shorter than the length says.
        /// </summary>
        public string GetAuthorId(byte deviceId)
        {
            var resp = QueryFunction(deviceId, FunctionId.UserId);
            var count = resp[0];
            return System.Text.Encoding.UTF8.GetString(resp.Skip(1).Take(count).ToArray());
        }

        public void SetAuthorId(byte deviceId, string newId)
        {
            // The length prefix is one byte, so an encoding longer than 255 bytes gets a prefix of
            // its length modulo 256. A null id throws from GetBytes before anything is sent.
            var encoded = System.Text.Encoding.UTF8.GetBytes(newId);
            SetFunction(deviceId, FunctionId.UserId, new[] {(byte) encoded.Length}.Concat(encoded).ToArray());
        }

        public LedCtrlMode GetLedControlMode(byte deviceId)
        {
            var resp = QueryFunction(deviceId, FunctionId.LedCtrlMode);
            return (LedCtrlMode) resp[0];
        }

        public void SetLedControlMode(byte deviceId, LedCtrlMode mode)
        {
            SetFunction(deviceId, FunctionId.LedCtrlMode, new[] {(byte) mode});
        }

        public DrLedState GetDrLedState(byte deviceId, DrLedType led)
        {
            // The state is taken from the second result byte, not the first.
            var resp = QueryFunction(deviceId, FunctionId.DrLed, new[] {(byte) led});
            return (DrLedState) resp[1];
        }

        public void SetDrLedState(byte deviceId, DrLedType led, DrLedState state)
        {
            SetFunction(deviceId, FunctionId.DrLed, new[] {(byte) led, (byte) state});
        }

        public RmFunctionLeds GetRmFunctionLeds(byte deviceId)
        {
            // The four LED states come back in f1 to f4 order, the same order SetRmFunctionLeds
            // sends them.
            var resp = QueryFunction(deviceId, FunctionId.RmFunctionLed);
            return new RmFunctionLeds()
            {
                f1 = (RmFunctionLedState) resp[0], f2 = (RmFunctionLedState) resp[1], f3 = (RmFunctionLedState) resp[2],
                f4 = (RmFunctionLedState) resp[3]
            };
        }

        public void SetRmFunctionLeds(byte deviceId, RmFunctionLeds leds)
        {
            SetFunction(deviceId, FunctionId.RmFunctionLed,
                new[]
                {
                    (byte) leds.f1, (byte) leds.f2, (byte) leds.f3, (byte) leds.f4
                });
        }
    }

    public abstract class AbstractDriverCommunication : AbstractProtocolHandler
    {
        /// <summary>
        /// Prints 16 bytes per row, prefixed with the row's hex offset, so the second row starts
        /// with 0010.
        /// </summary>
        protected static void Hexdump(byte[] hex)
        {
            for (var i = 0; i < hex.Length; i += 16)
            {
                Console.Write($"{i:x4}: ");
                for (var j = i; j < i + 16 && j < hex.Length; j++)
                    Console.Write($"{hex[j]:x2} ");
                Console.WriteLine();
            }
        }
    }

    /// <summary>
    /// Only the fields that belong to the event type are filled. The rest keep their defaults, such
    /// as zero vendor and product IDs on button events.
    /// </summary>
    public struct DeviceEvent
    {
        public DeviceEventType type { get; set; }

        public uint deviceId { get; set; }
        public uint usbVendor { get; set; }
        public uint usbProduct { get; set; }
        public Device.DeviceClass deviceClass { get; set; }

        public Button.Button? buttonEventCode { get; set; }
        public uint buttonEventValue { get; set; }

        public MotionType motionType { get; set; }

        public uint queuedEvents { get; set; }
    }

    public struct DeviceData
    {
        public uint ID { get; set; }
        public Device.DeviceClass DeviceClass { get; init; }
        public ushort UsbVid { get; init; }
        public ushort UsbPid { get; init; }

        /// <summary>
        /// Underscores become hyphens, so RM_4010P shows as RM-4010P. With vendor ID 0x33A2, the RM
        /// classes replace P and S with N instead, so RM_4110S shows as RM-4110N.
        /// </summary>
        public string DisplayString()
        {
            switch (DeviceClass)
            {
                case Device.DeviceClass.RS_28:
                case Device.DeviceClass.RS_31:
                    if (UsbVid == 0x33A2)
                        return DeviceClass.ToString().Replace("_", "-").Replace("H", "N");
                    break;
                case Device.DeviceClass.RM_4010P:
                case Device.DeviceClass.RM_4110S:
                    if (UsbVid == 0x33A2)
                        return DeviceClass.ToString().Replace("_", "-").Replace("P", "N").Replace("S", "N");
                    break;
            }

            return DeviceClass.ToString().Replace("_", "-");
        }
    }

    public class TerminalSessionHelpers
    {
        /// <summary>
        /// -1 selects the session this process is running in.
        /// </summary>
        static int WTS_CURRENT_SESSION = -1;

        /// <summary>
        /// Members are passed to the native call by position, so their order must match the native
        /// WTS_INFO_CLASS.
        /// </summary>
        enum WTS_INFO_CLASS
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

        [DllImport("Wtsapi32.dll", EntryPoint = "WTSQuerySessionInformation")]
        static extern bool WTSQuerySessionInformation(IntPtr hServer, int sessionId, WTS_INFO_CLASS wtsInfoClass,
            out IntPtr ppBuffer, out uint pBytesReturned);

        [DllImport("wtsapi32.dll", ExactSpelling = true)]
        public static extern void WTSFreeMemory(IntPtr memory);

        /// <summary>
        /// Returns null if the query fails or if the protocol type is neither 1 nor 2.
        /// </summary>
        public static RemoteMode? DetermineRemoteMode()
        {
            if (!WTSQuerySessionInformation(IntPtr.Zero, WTS_CURRENT_SESSION, WTS_INFO_CLASS.WTSClientProtocolType,
                out IntPtr pBuffer, out uint bytesReturned))
                return null;

            // The value is read out before WTSFreeMemory, because the buffer must not be used
            // after it is freed.
            var sessionType = Marshal.ReadInt16(pBuffer);
            WTSFreeMemory(pBuffer);
            
            switch (sessionType)
            {
                case 1:
                    return RemoteMode.ICA;
                case 2:
                    return RemoteMode.RDP;
                default:
                    return null;
            }
        }
    }
}
