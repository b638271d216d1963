/*
 * Adds a console hex dump helper on top of the protocol handler, and defines the record that
 * ReadEvent fills field by field for one parsed device event.
 */
using System;
using AlmeLor.Device;

namespace AlmeLor
{
	public abstract class AbstractDriverCommunication : AbstractProtocolHandler
	{
		protected static void Hexdump(byte[] hex) {
			for(int i = 0; i < hex.Length; i += 16) {
				// Each row starts with its byte offset as four hex digits, then up to 16 bytes;
				// for example, 20 bytes print row 0000 with 16 bytes and row 0010 with 4.
				Console.Write($"{i:x4}: ");

				for(int j = i; (j < i + 16) && (j < hex.Length); j++) {
					Console.Write($"{hex[j]:x2} ");
				}
				Console.WriteLine();
			}
		}
	}


	public struct DeviceEvent
	{
		public DeviceEventType type {get; set;}
		public uint deviceId {get; set;}
		public uint usbVendor {get; set;}
		public uint usbProduct {get; set;}
		public DeviceClass deviceClass {get; set;}
		public Button.Button? buttonEventCode {get; set;}
		public uint buttonEventValue {get; set;}
		public MotionType motionType {get; set;}
		public uint queuedEvents {get; set;}
	}
}
