using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using AlmeLor.Device;

namespace AlmeLor.RDPv4
{
	class WtsApi32
	{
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

		/// <summary>
		/// Wait with no timeout; also the default read timeout of the handler.
		/// </summary>
		public const uint INFINITE = 0xFFFFFFFF;

		public const int WTS_CHANNEL_OPTION_DYNAMIC = 0x00000001;
		public const int WTS_CHANNEL_OPTION_DYNAMIC_PRI_LOW = 0x00000000;
		public const int WTS_CHANNEL_OPTION_DYNAMIC_PRI_MED = 0x00000002;
		public const int WTS_CHANNEL_OPTION_DYNAMIC_PRI_HIGH = 0x00000004;
		public const int WTS_CHANNEL_OPTION_DYNAMIC_PRI_REAL = 0x00000006;
		public const int WTS_CHANNEL_OPTION_DYNAMIC_NO_COMPRESS = 0x00000008;


		public const int WTS_CURRENT_SESSION = -1;
		public const int WTS_ANY_SESSION = -2;


		public const int CHANNEL_FLAG_FIRST = 0x00000001;
		public const int CHANNEL_FLAG_LAST = 0x00000002;
		public const int CHANNEL_FLAG_MIDDLE = 0x00000000;

		public const int CHANNEL_CHUNK_LENGTH = 1600;
		/// <summary>
		/// A channel chunk plus the eight-byte header used for each chunk.
		/// </summary>
		public const int CHANNEL_PDU_LENGTH = 1600 + 8;

		[DllImport("Wtsapi32.dll", SetLastError = true)]
		public static extern IntPtr WTSVirtualChannelOpen(IntPtr server, int sessionId, [MarshalAs(UnmanagedType.LPStr)] string virtualName);

		[DllImport("Wtsapi32.dll", SetLastError = true)]
		public static extern IntPtr WTSVirtualChannelOpenEx(int sessionId, [MarshalAs(UnmanagedType.LPStr)] string virtualName, int flags);

		[DllImport("Wtsapi32.dll", SetLastError = true)]
		public static extern int WTSVirtualChannelWrite(IntPtr channelHandle, byte[] buffer, int length, out int bytesWritten);

		[DllImport("Wtsapi32.dll", SetLastError = true)]
		public static extern int WTSVirtualChannelRead(
			IntPtr channelHandle,
			uint timeout,
			[MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)]
			byte[] buffer,
			uint length,
			out int bytesRead
		);

		[DllImport("Wtsapi32.dll", SetLastError = true)]
		public static extern bool WTSVirtualChannelClose(IntPtr channelHandle);

		[DllImport("Wtsapi32.dll")]
		public static extern bool WTSQuerySessionInformation(
			IntPtr hServer, int sessionId, WTS_INFO_CLASS wtsInfoClass,
			out IntPtr ppBuffer, out uint pBytesReturned);

		[DllImport("wtsapi32.dll", ExactSpelling = true, SetLastError = false)]
		public static extern void WTSFreeMemory(IntPtr memory);
	}
		

	public class VirtualChannelConnection {
		// opened dvc handle
		IntPtr dvcHandle;
		// data buffer
		List<byte> recvBuf = new List<byte>();
		// last full package
		List<byte> currentPacket = new List<byte>();

		public VirtualChannelConnection(string channelName)
		{
			// Opens a dynamic channel in the current session; a zero handle means failure,
			// reported with the Win32 error.
			dvcHandle = WtsApi32.WTSVirtualChannelOpenEx(WtsApi32.WTS_CURRENT_SESSION, channelName, WtsApi32.WTS_CHANNEL_OPTION_DYNAMIC);
			if (dvcHandle == IntPtr.Zero) {
				throw new Exception($"Failed to open RDP virtual channel: {Marshal.GetLastWin32Error()}");
			}
		}

		private byte[] ReadAll(out int read, uint timeout = WtsApi32.INFINITE)
		{
			var buffer = new List<byte>();
			var chunk = new byte[WtsApi32.CHANNEL_PDU_LENGTH];
			read = 0;

			while (true) {
				int singleRead;

				// The error is read right after the call, before anything else can overwrite it.
				var result = WtsApi32.WTSVirtualChannelRead(dvcHandle, timeout, chunk, (uint)chunk.Length, out singleRead);
				var error = Marshal.GetLastWin32Error();

				buffer.AddRange(chunk.Take(singleRead));
				read += singleRead;

				//
				// Rough pseudocode of handling this, according to MSDN:
				// if (fResult == 0 && GetLastError() == ERROR_BAD_LENGTH) {
				//    change the size of the array pointed to by the lpBuffer parameter to at least the "required" size value;       // [sic]
				//    call WTSVirtualChannelRead again and specify the new buffer size;
				// }
				if (result == 0 || error == 0)
					break;
				// ERROR_BAD_LENGTH
				if (error == 234)
					continue;
				// ERROR_IO_PENDING
				if (error == 997)
					break;
				throw new Win32Exception(error);
			}

			// Null means nothing arrived, which callers treat as a timeout.
			return buffer.Count != 0 ? buffer.ToArray() : null;
		}

		private bool InspectHeader(ICollection<byte> data, out bool isLast, out uint packetLength)
		{
			isLast = false;
			packetLength = 0;

			// Two 32-bit values: chunk length then flags, both little-endian.
			var headerLen = sizeof(UInt32) << 1;
			if (data.Count < headerLen)
				return false;
			
			packetLength = BitConverter.ToUInt32(data.Take(4).ToArray(), 0);
			var flags = BitConverter.ToUInt32(data.Take(8).ToArray(), 4);
			isLast = (flags & WtsApi32.CHANNEL_FLAG_LAST) != 0;
			return true;
		}

		public byte[] ReadData(out int read, uint timeout = WtsApi32.INFINITE)
		{
			byte[] wtsData = null; 

			while (true) {
				bool isLast;
				uint packetLength;

				// buffer contains a full package, return it
				if (recvBuf.Count() > 8 && InspectHeader(recvBuf, out isLast, out packetLength) && packetLength <= (uint)(recvBuf.Count - 8)) {
					// copy data
					currentPacket.AddRange(recvBuf.Skip(8).Take((int)packetLength));
					// and remove it from recv buffer
					recvBuf.RemoveRange(0, (int) packetLength + 8);

					// packet is complete, return the data
					if (isLast) {
						var pkt = currentPacket.ToArray();
						read = currentPacket.Count;

						currentPacket.Clear();

						return pkt;
					}

					// read more packages
					continue;
				}

				// read more data
				wtsData = ReadAll(out read, timeout);
				if (wtsData != null)
					recvBuf.AddRange(wtsData);
				
				// The timeout applies to each read, so a frame split across reads can take longer
				// in total.
				if (wtsData == null) {
					// no more data or a timeout occured
					break;
				}
			}

			return null;
		}

		public void WriteData(byte[] data, out int written)
		{
			WtsApi32.WTSVirtualChannelWrite(dvcHandle, data, data.Length, out written);
		}
	}

	public class RdpDeviceProxy : AbstractProtocolHandler, IDriverDeviceProxy
	{
		private readonly VirtualChannelConnection channel;
		private readonly byte deviceId;

		public RdpDeviceProxy(int deviceId)
		{
			// Every proxy opens its own channel, separate from the communication object.
			channel = new VirtualChannelConnection("olydrv");
			this.deviceId = (byte) deviceId;
		}

		protected override void WriteRaw(byte[] data)
		{
			int wrote;
			channel.WriteData(data, out wrote);
		}

		protected override byte[] ReadRaw(uint timeout)
		{
			int wrote;
			return channel.ReadData(out wrote, timeout);
		}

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

	// driver communication via terminal service virtual channels (RDPv4)
	public class RdpDriverCommunicationV4 : AbstractDriverCommunication, IDriverCommunication
	{
		// the channel
		private readonly VirtualChannelConnection channel;

		// remote mode
		public RemoteMode? Mode
		{
			get
			{
				return RemoteMode.RDP;
			}
		}

		// client version
		public uint ClientMajorVersion {get; private set;}
		public uint ClientMinorVersion {get; private set;}

		public bool RequiresPolling
		{
			get
			{
				return false;
			}
		}

		protected override void WriteRaw(byte[] data)
		{
			int wrote;
			channel.WriteData(data, out wrote);
		}

		protected override byte[] ReadRaw(uint timeout)
		{
			int read;
			var resp = channel.ReadData(out read, timeout);

			return resp;
		}

		readonly Dictionary<uint, DeviceData> deviceCache = new Dictionary<uint, DeviceData>();

		public RdpDriverCommunicationV4()
			: base()
		{
			channel = new VirtualChannelConnection("olydrv");

			// The version query must come before events are enabled, otherwise an event could be
			// read as the version reply.
			var version = QueryClientVersion();
			if (version.Major < 4)
				throw new NotSupportedException("Client version is too old");
			this.ClientMajorVersion = (uint) version.Major;
			this.ClientMinorVersion = (uint) version.Minor;

			ReceiveEvents(true);
		}

		// create a proxy
		public IDriverDeviceProxy CreateDeviceProxy(int deviceId)
		{
			return new RdpDeviceProxy(deviceId);
		}

		public List<DeviceData> GetConnectedDevices()
		{
			var deviceList = QueryConnectedDevices();
			foreach (var device in deviceList) {
				// Later events can fill missing class and USB ids from this cache.
				deviceCache[device.ID] = device;
			}

			return deviceList;
		}

		// reads an event
		// this might block
		public bool ReadEventcode(out DeviceEvent eventDescr, uint timeout)
		{
			var evt = ReadEvent(timeout);
			if (!evt.HasValue) {
				eventDescr = default(DeviceEvent);
				return false;
			}
			eventDescr = evt.Value;
			DeviceData deviceData;

			// update cache on connect events
			if ((eventDescr.type == DeviceEventType.Connect) || !deviceCache.TryGetValue(eventDescr.deviceId, out deviceData)) {
				deviceData = new DeviceData() { ID = eventDescr.deviceId, DeviceClass = eventDescr.deviceClass,
					UsbVid = (ushort)eventDescr.usbVendor, UsbPid = (ushort)eventDescr.usbProduct };
				deviceCache[eventDescr.deviceId] = deviceData;
			}

			// fill in data from cache
			if (eventDescr.deviceClass == DeviceClass.Unknown)
				eventDescr.deviceClass = deviceData.DeviceClass;
			if (eventDescr.usbVendor == 0)
				eventDescr.usbVendor = deviceData.UsbVid;
			if (eventDescr.usbProduct == 0)
				eventDescr.usbProduct = deviceData.UsbPid;

			// remove device from cache
			if (eventDescr.type == DeviceEventType.Disconnect) {
				// Removed only after filling, so the disconnect event still carries the device
				// details.
				deviceCache.Remove(eventDescr.deviceId);
			}

			return true;
		}

		public bool CheckAlive()
		{
			// check if RDP is still connected
			return TerminalSessionHelpers.DetermineRemoteMode() == RemoteMode.RDP;
		}
	}
}
