/*
 * Builds request frames and parses replies for a device-control protocol over a raw transport that
 * subclasses supply through WriteRaw and ReadRaw. Every request goes through WriteFrame, which
 * puts a 4-byte header in front: a big-endian total length, the packet type and a zero byte. The
 * caller then blocks on ReadRaw and takes the next frame as its reply, reading its payload from
 * offset HEADER_SIZE on. Device function getters and setters go through QueryFunction and
 * SetFunction, which raise ProtocolError when the reply's status byte is not Ok.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using AlmeLor.Button;
using AlmeLor.Device;

namespace AlmeLor
{
	/// <summary>
	/// Wire header layout and packet type codes shared by every request and reply.
	/// </summary>
	struct DVCHeader
	{
		public ushort PacketSize {get; set;}
		public byte PacketType {get; set;}
		public byte Reserved {get; set;}

		public const byte PROTO_QRY_VERSION = 0x00;
		public const byte PROTO_QRY_DEVICES = 0x01;
		public const byte PROTO_QRY_EVENT = 0x02;
		public const byte PROTO_QRY_DEVICE_FUNCTION = 0x03;
		public const byte PROTO_UPDATE_DEVICE_FUNCTION = 0x04;
		public const byte PROTO_DEVICE_FUNCTION_RESULT = 0x05;

		public const int HEADER_SIZE = 4;


		// prepend the correct packet header
		public static void Prepend(ref List<byte> data, byte type)
		{
			// The length counts the header as well, so 10 payload bytes give 14, written as 0x00
			// 0x0E.
			var len = data.Count + DVCHeader.HEADER_SIZE;
			// Each insert shifts the payload right, so after the four inserts the header occupies
			// bytes 0 to 3 in order.
			data.Insert(0, (byte) (len >> 8));
			data.Insert(1, (byte) (len & 255));
			data.Insert(2, type);
			data.Insert(3, 0);
		}
	}

	public abstract class AbstractProtocolHandler
	{
		// write a raw frame
		protected abstract void WriteRaw(byte[] data);
		// read a raw frame
		protected abstract byte[] ReadRaw(uint timeout = 0xFFFFFFFF);

		// write a packet frame
		public void WriteFrame(byte pkgType, byte[] data)
		{
			var dataList = new List<byte>(data);
			DVCHeader.Prepend(ref dataList, pkgType);
			WriteRaw(dataList.ToArray());
		}

		protected Version QueryClientVersion()
		{
			// my own version might be useful now
			var ver = Assembly.GetEntryAssembly().GetName().Version;

			// The local entry assembly version is packed into one byte, with major in the high
			// nibble and minor in the low one; 2.3 becomes 0x23, and parts above 15 keep only
			// their low four bits.
			WriteFrame(DVCHeader.PROTO_QRY_VERSION, new byte[] {
				(byte) (((ver.Major & 0xF) << 4) | (ver.Minor & 0xF))
			});

			var response = ReadRaw();
			// The reply's first payload byte uses the same packing, so 0x23 reads back as version
			// 2.3.
			return new Version((response[DVCHeader.HEADER_SIZE] >> 4) & 0xF, response[DVCHeader.HEADER_SIZE] & 0xF);
		}

		protected void ReceiveEvents(bool state)
		{
			WriteFrame(DVCHeader.PROTO_QRY_EVENT, new byte[] { (byte) (state ? 1 : 0) });
			// The acknowledgement is read and dropped so that it is not taken as the reply to the
			// next request.
			ReadRaw();
		}

		public List<DeviceData> QueryConnectedDevices()
		{
			var list = new List<DeviceData>();
			WriteFrame(DVCHeader.PROTO_QRY_DEVICES, new byte[] {});

			var response = ReadRaw();
			// skip header
			var readIdx = DVCHeader.HEADER_SIZE;
			// A null reply, or one holding only the header, yields an empty list.
			if (response == null || response.Length <= readIdx)
				return list;
			// device count
			var cnt = response[readIdx++];
			// The payload is a count byte followed by 6-byte records (id, class, vendor high/low,
			// product high/low); a truncated record ends the loop early.
			for (int i = 0; i < cnt; i++)
			{
				if ((response.Length - readIdx) < 6)
					break;

				var deviceId = (uint)response[readIdx++];
				var deviceClass = (DeviceClass)response[readIdx++];
				// C# evaluates operands from left to right, so the first readIdx++ reads the high
				// byte; bytes 0x04 0x6D give 0x046D.
				var vendor = (ushort) ((response[readIdx++] << 8) | response[readIdx++]);
				var product = (ushort) ((response[readIdx++] << 8) | response[readIdx++]);

				list.Add(new DeviceData() { ID = deviceId, DeviceClass = deviceClass, UsbVid = vendor, UsbPid = product });
			}

			return list;
		}

		/// <summary>
		/// Returns null on timeout, on a frame too short for its event code, and on an unknown
		/// code, so callers cannot tell these cases apart.
		/// </summary>
		protected DeviceEvent? ReadEvent(uint timeout = 0xFFFFFFFF)
		{
			var response = ReadRaw(timeout);
			if (response == null) {
				// timeout
				return null;
			}

			var rptr = (uint)DVCHeader.HEADER_SIZE;
			var e = new DeviceEvent() { queuedEvents = 0 };

			if (!HasBytes(response, rptr, 1))
				return null;

			var eventCode = response[rptr++];
			switch (eventCode) {
				// Connect
				case 0: e.type = DeviceEventType.Connect;
					if (!HasBytes(response, rptr, 6))
						return null;
					e.deviceId = response[rptr++];
					e.deviceClass = (DeviceClass) response[rptr++];
					e.usbVendor = (ushort) ((response[rptr++] << 8) | response[rptr++]);
					e.usbProduct = (ushort) ((response[rptr++] << 8) | response[rptr++]);
					break;
				// Disconnect
				case 1: e.type = DeviceEventType.Disconnect;
					if (!HasBytes(response, rptr, 1))
						return null;
					e.deviceId = response[rptr++];
					break;
				// Button event
				case 2: e.type = DeviceEventType.ButtonEvent;
					if (!HasBytes(response, rptr, 3))
						return null;
					e.buttonEventValue = 1;
					e.deviceId = response[rptr++];
					e.buttonEventCode = (Button.Button) ((response[rptr++] << 8) | response[rptr++]);
					break;
				case 3: e.type = DeviceEventType.ButtonEvent;
					if (!HasBytes(response, rptr, 3))
						return null;
					e.buttonEventValue = 0;
					e.deviceId = response[rptr++];
					e.buttonEventCode = (Button.Button) ((response[rptr++] << 8) | response[rptr++]);
					break;
				// Motion state change
				case 4: e.type = DeviceEventType.Motion;
					if (!HasBytes(response, rptr, 2))
						return null;
					e.deviceId = response[rptr++];
					// The motion byte is read without advancing rptr; 1 means PickUp and every
					// other value means DropDown.
					switch (response[rptr]) {
						case 1:
							e.motionType = MotionType.PickUp;
							break;
						default:
							e.motionType = MotionType.DropDown;
							break;
					}
					break;

				default:
					return null;
			}

			return e;
		}

		// check that count bytes are available at offset
		private static bool HasBytes(byte[] data, uint offset, uint count)
		{
			// Both operands are widened to ulong, so offset plus count cannot wrap around as a
			// uint sum could.
			return (ulong)offset + count <= (ulong)data.Length;
		}

		// transfer device function
		byte[] QueryFunction(byte deviceId, FunctionId function, params byte[] args)
		{
			// build frame
			WriteFrame(DVCHeader.PROTO_QRY_DEVICE_FUNCTION,
				new[] { deviceId, (byte) function }.Concat(args).ToArray());

			// wait for response
			var resp = ReadRaw();
			// get status code
			var status = (ProtocolCode)resp[DVCHeader.HEADER_SIZE + 1];
			// throw exception on error
			if (status != ProtocolCode.Ok)
				throw new ProtocolError { ErrorCode = status };

			// strip header and return payload
			return resp.Skip(DVCHeader.HEADER_SIZE + 3).ToArray();
		}

		// set device function
		void SetFunction(byte deviceId, FunctionId function, params byte[] args)
		{
			// build frame
			WriteFrame(DVCHeader.PROTO_UPDATE_DEVICE_FUNCTION,
				new[] { deviceId, (byte) function }.Concat(args).ToArray());

			// wait for response
			var resp = ReadRaw();
			// get status code
			var status = (ProtocolCode)resp[DVCHeader.HEADER_SIZE + 1];
			// throw exception on error
			if (status != ProtocolCode.Ok)
				throw new ProtocolError { ErrorCode = status };
		}

		// device-specific function handling for all devices
		public MicSens GetMicrophoneSensitivity(byte deviceId)
		{
			// The result is the reply with the header and the three bytes after it removed, so
			// index 0 is the first value byte.
			var result = QueryFunction(deviceId, FunctionId.MicSens);
			return (MicSens) result[0];
		}

		public void SetMicrophoneSensitivity(byte deviceId, MicSens sens)
		{
			SetFunction(deviceId, FunctionId.MicSens, new[] {(byte) sens});
		}

		public string GetAuthorId(byte deviceId)
		{
			var result = QueryFunction(deviceId, FunctionId.UserId);
			// The first byte is a length prefix; Take stops at the end of the array if fewer bytes
			// follow than the prefix claims.
			var strLen = result[0];

			return System.Text.Encoding.UTF8.GetString(result.Skip(1).Take(strLen).ToArray());
		}

		public void SetAuthorId(byte deviceId, string newId)
		{
			var conv = System.Text.Encoding.UTF8.GetBytes(newId);
			// Sends a one-byte UTF-8 byte count followed by the bytes, the layout GetAuthorId
			// parses; "é" is two bytes, so the prefix is 2.
			SetFunction(deviceId, FunctionId.UserId, new [] {(byte) conv.Length}.Concat(conv).ToArray());
		}

		// RM specific functions
		public LedCtrlMode GetLedControlMode(byte deviceId)
		{
			var result = QueryFunction(deviceId, FunctionId.LedCtrlMode);
			return (LedCtrlMode) result[0];
		}

		public void SetLedControlMode(byte deviceId, LedCtrlMode mode)
		{
			SetFunction(deviceId, FunctionId.LedCtrlMode, new[] {(byte) mode});
		}

		public DrLedState GetDrLedState(byte deviceId, DrLedType led)
		{
			var result = QueryFunction(deviceId, FunctionId.DrLed, new[] {(byte) led});
			// The state is taken from the second value byte, not the first.
			return (DrLedState) result[1];
		}

		public void SetDrLedState(byte deviceId, DrLedType led, DrLedState state)
		{
			SetFunction(deviceId, FunctionId.DrLed, new[] { (byte) led, (byte) state });
		}

		public RmFunctionLeds GetRmFunctionLeds(byte deviceId)
		{
			var result = QueryFunction(deviceId, FunctionId.RmFunctionLed);
			// The four value bytes map in order to function LEDs f1 to f4.
			return new RmFunctionLeds()
			{
				f1 = (RmFunctionLedState) result[0],
				f2 = (RmFunctionLedState) result[1],
				f3 = (RmFunctionLedState) result[2],
				f4 = (RmFunctionLedState) result[3],
			};
		}

		public void SetRmFunctionLeds(byte deviceId, RmFunctionLeds leds)
		{
			// Sends the LED states in the same f1 to f4 order that the getter reads.
			SetFunction(deviceId, FunctionId.RmFunctionLed, new[] {
				(byte) leds.f1, (byte) leds.f2, (byte) leds.f3, (byte) leds.f4
			});
		}
	}
}
