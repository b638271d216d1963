/*
 * Tests the protocol library without the program. QueueTransport records each frame that
 * AbstractDriverCommunication writes and serves replies from a queue, so framing, version, device
 * list, event and function-reply parsing can be checked byte by byte. The mapping tests cover
 * device class IDs, button window messages, display names and the dummy driver's event stream.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlmeLor;
using AlmeLor.Button;
using AlmeLor.Device;
using AlmeLor.Dummy;
using Xunit;

namespace ServerVD.Tests
{
    /// <summary>A transport that records what the handler writes and answers from a queue.</summary>
    class QueueTransport : AbstractDriverCommunication
    {
        /// <summary>
        /// Holds each frame passed to WriteRaw, in order, so tests can index it to check the
        /// request bytes.
        /// </summary>
        public readonly List<byte[]> Written = new List<byte[]>();
        public readonly Queue<byte[]> Replies = new Queue<byte[]>();

        public QueueTransport Reply(params byte[] payload)
        {
            // Builds the same 4-byte header the handler writes: a size in bytes 0 and 1 that
            // counts the header, type 0x05, and a zero. For example, Reply(0x31) queues {0, 5, 5,
            // 0, 0x31}.
            Replies.Enqueue(new byte[] {0, (byte) (payload.Length + 4), 0x05, 0}.Concat(payload).ToArray());
            return this;
        }

        protected override void WriteRaw(byte[] data) => Written.Add(data);
        /// <summary>
        /// Returns null once the queue is empty, which is how the tests simulate a read that gets
        /// no reply.
        /// </summary>
        protected override byte[] ReadRaw(uint timeout) => Replies.Count > 0 ? Replies.Dequeue() : null;
        /// <summary>
        /// Exposes the protected queries so the tests can call them.
        /// </summary>
        public Version Version() => QueryClientVersion();
        public DeviceEvent? Event() => ReadEvent(10);
    }

    public class ProtocolHandlerTests
    {
        [Fact]
        public void FrameHasBigEndianSizeTypeAndReservedByte()
        {
            var t = new QueueTransport();
            // The size 7 is the 4 header bytes plus 3 payload bytes, written high byte first.
            t.WriteFrame(0x03, new byte[] {1, 2, 3});
            Assert.Equal(new byte[] {0, 7, 3, 0, 1, 2, 3}, t.Written[0]);
        }

        [Fact]
        public void VersionIsPackedInNibbles()
        {
            // 0x31 is read as high nibble 3 for the major part and low nibble 1 for the minor
            // part.
            var t = new QueueTransport().Reply(0x31);
            Assert.Equal(new Version(3, 1), t.Version());
            // The request is type 0x00 with a single payload byte, 5 bytes in all.
            Assert.Equal(0x00, t.Written[0][2]);
            Assert.Equal(5, t.Written[0].Length);
        }

        [Fact]
        public void DeviceListReadsSixByteRecordsAndStopsAtAShortOne()
        {
            // Six-byte records follow the leading byte, and the trailing 3, 2 is too short to be
            // one. In the first record, 07 B4 and 02 97 read big-endian as VID 0x07B4 and PID
            // 0x0297.
            var t = new QueueTransport().Reply(3, 1, 17, 0x07, 0xB4, 0x02, 0x97, 2, 15, 0x12, 0x34, 0x02, 0x4F, 3, 2);
            var devices = t.QueryConnectedDevices();
            Assert.Equal(2, devices.Count);
            Assert.Equal(DeviceClass.RM_4010P, devices[0].DeviceClass);
            Assert.Equal(0x07B4, devices[0].UsbVid);
            Assert.Equal(0x0297, devices[0].UsbPid);
            Assert.Equal(0x1234, devices[1].UsbVid);
            // An empty payload yields an empty list, not an exception.
            Assert.Empty(new QueueTransport().Reply().QueryConnectedDevices());
        }

        [Fact]
        public void EachEventCodeIsParsedAndAnUnknownOneIsDropped()
        {
            // The first byte of each payload is the event code and the second is device id 4. Code
            // 0 is connect with class, VID and PID; 1 is disconnect; 2 and 3 are button press and
            // release; 4 is motion with 1 or 0; 9 is unknown.
            var t = new QueueTransport()
                .Reply(0, 4, 2, 0x07, 0xB4, 0x02, 0x5F)
                .Reply(1, 4)
                .Reply(2, 4, 0, 22)
                .Reply(3, 4, 0, 20)
                .Reply(4, 4, 1)
                .Reply(4, 4, 0)
                .Reply(9, 4);

            var connect = t.Event().Value;
            Assert.Equal(DeviceEventType.Connect, connect.type);
            Assert.Equal((4u, DeviceClass.RS_31, 0x07B4u, 0x025Fu),
                (connect.deviceId, connect.deviceClass, connect.usbVendor, connect.usbProduct));
            Assert.Equal(DeviceEventType.Disconnect, t.Event().Value.type);
            var press = t.Event().Value;
            Assert.Equal((DeviceEventType.ButtonEvent, Button.FsFf, 1u), (press.type, press.buttonEventCode.Value, press.buttonEventValue));
            var release = t.Event().Value;
            Assert.Equal((Button.FsRew, 0u), (release.buttonEventCode.Value, release.buttonEventValue));
            Assert.Equal(MotionType.PickUp, t.Event().Value.motionType);
            Assert.Equal(MotionType.DropDown, t.Event().Value.motionType);
            // The first null comes from the unknown code 9. The second comes from the empty queue.
            Assert.Null(t.Event());
            Assert.Null(t.Event());
        }

        [Fact]
        public void FunctionReplyWithAnErrorStatusRaisesProtocolError()
        {
            // The first reply carries NotSupported in its status byte, and the other two carry 0.
            // The last reply holds a length byte of 3 followed by the three characters.
            var t = new QueueTransport().Reply(1, (byte) ProtocolCode.NotSupported, 0).Reply(1, 0, 0, 5, 3)
                .Reply(1, 0, 0, 3, (byte) 'D', (byte) 'O', (byte) 'C');
            var error = Assert.Throws<ProtocolError>(() => t.GetRmFunctionLeds(1));
            Assert.Equal(ProtocolCode.NotSupported, error.ErrorCode);
            Assert.Equal(DrLedState.On, t.GetDrLedState(1, DrLedType.IndexBlue));
            // The second frame written is the LED request: type 3, size 7, argument 1 first.
            Assert.Equal(new byte[] {0, 7, 3, 0, 1, 3, 6}, t.Written[1]);
            Assert.Equal("DOC", t.GetAuthorId(1));
        }
    }

    public class MappingTests
    {
        [Fact]
        public void DeviceClassesMapToTypeProductAndClassIds()
        {
            Assert.Equal(3u, DeviceClassHelper.GetDeviceTypeId(DeviceClass.DS_9100));
            Assert.Equal(7u, DeviceClassHelper.GetDeviceTypeId(DeviceClass.RM_4015P));
            Assert.Equal(0x0253u, DeviceClassHelper.GetUsbProductID(DeviceClass.DR_2100L));
            Assert.Equal(0x0227u, DeviceClassHelper.GetUsbProductID(DeviceClass.DS_5500));
            Assert.Equal(0xC1C1u, DeviceClassHelper.GetDeviceClassId(DeviceClass.DS_7000));
            // Classes that have no product ID or class ID, and the value 0, throw instead of
            // returning a default.
            Assert.Throws<ArgumentOutOfRangeException>(() => DeviceClassHelper.GetUsbProductID(DeviceClass.DS_9000));
            Assert.Throws<ArgumentOutOfRangeException>(() => DeviceClassHelper.GetDeviceClassId(DeviceClass.DS_9500));
            Assert.Throws<ArgumentOutOfRangeException>(() => DeviceClassHelper.GetDeviceTypeId(0));
        }

        [Fact]
        public void ButtonsMapToWindowMessages()
        {
            // Each message is 0x400 plus an offset: Play gives 1024 + 505 = 1529, the message
            // number the ICA tests expect for Play.
            Assert.Equal(0x400u + 505, ButtonHelper.GetWindowMessageCode(Button.Play));
            Assert.Equal(0x400u + 534, ButtonHelper.GetWindowMessageCode(Button.FsTop));
            Assert.Throws<ArgumentOutOfRangeException>(() => ButtonHelper.GetWindowMessageCode((Button) 99));
        }

        [Fact]
        public void DisplayStringRenamesRmClassesOfTheOtherVendor()
        {
            // The same class with a different VID changes the display suffix from S to N.
            Assert.Equal("RM-4110N", new DeviceData {DeviceClass = DeviceClass.RM_4110S, UsbVid = 0x33A2}.DisplayString());
            Assert.Equal("RM-4110S", new DeviceData {DeviceClass = DeviceClass.RM_4110S, UsbVid = 0x07B4}.DisplayString());
        }

        [Fact]
        public void DummyDriverAlternatesPressAndReleaseWithSilenceBetween()
        {
            var dummy = new DummyDriverCommunication();
            var events = new List<DeviceEvent>();
            for (var i = 0; i < 100; i++)
            {
                // The dummy driver produces an event on every read, even with a zero timeout.
                Assert.True(dummy.ReadEventcode(out var e, 0));
                events.Add(e);
            }
            var buttons = events.Where(e => e.type == DeviceEventType.ButtonEvent).ToList();
            Assert.Equal(Button.FuncA, buttons[0].buttonEventCode);
            Assert.Equal(new uint[] {1, 0, 1}, buttons.Take(3).Select(e => e.buttonEventValue));
            // The second button event comes at index 21 to 40, so non-button events fill the gap
            // after the first press.
            Assert.InRange(events.IndexOf(buttons[1]), 21, 40);
        }
    }
}
