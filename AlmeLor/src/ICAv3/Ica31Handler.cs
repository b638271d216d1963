/*
 * Talks to the client over a Citrix virtual channel. GetConnectedDevices sends a type-1 request
 * packet and parses the reply as a count byte followed by six-byte records, caching each device by
 * id. ReadEvent decodes one connect, disconnect, press or release message per call. It fills zero
 * class, VID or PID values from that same cache, adds entries on connects and unknown ids, and
 * removes them on disconnects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Citrix.Cps.Wfapi;
using AlmeLor.Device;

namespace AlmeLor.ICAv3
{
    internal class Ica31Handler : IIcaDriverHandler
    {
        private VirtualChannel velvodorComChannel;
        /// <summary>
        /// Keyed by the one-byte device id. Filled by enumeration and by events, and emptied per id
        /// only on disconnect.
        /// </summary>
        private Dictionary<uint, DeviceData> deviceCache = new Dictionary<uint, DeviceData>();

        public Ica31Handler(VirtualChannel velvodorComChannel)
        {
            this.velvodorComChannel = velvodorComChannel;
        }

        public bool RequiresPolling
        {
            get { return false; }
        }

        public List<DeviceData> GetConnectedDevices()
        {
            // protocol is: raw packet

            var result = new List<DeviceData>();

            //Send enumeration request
            SendPacket(1, null);
            //Read response
            byte[] data;
            uint respType;
            ReadPacket(out respType, out data, -1);

            int ptr = 0;

            // The first payload byte is the device count, so at most 255 records are read.
            uint numDevs = data[ptr++];
            for(int i = 0; i < numDevs; i++)
            {
                // Stops when fewer than six bytes remain, so a truncated record is dropped instead
                // of reading past the array. Example: a count of 2 with 9 bytes after it parses
                // one record and then breaks with 3 left.
                if(data.Length - ptr < 6)
                    break;

                uint id = data[ptr++];
                DeviceClass dc = (DeviceClass)data[ptr++];
                // Big-endian: C# evaluates the left operand first, so bytes 0x12, 0x34 give
                // 0x1234.
                ushort usbVid = (ushort)((data[ptr++] << 8) | data[ptr++]);
                ushort usbPid = (ushort)((data[ptr++] << 8) | data[ptr++]);

                result.Add(new DeviceData()
                {
                    ID = id, DeviceClass = dc, UsbVid =usbVid, UsbPid =usbPid
                });
            }

            //We cache the returned devices because some devices (such as DS-5000) do not return proper vid/pid on events
            foreach (var dev in result)
                deviceCache[dev.ID] = dev;

            // Devices missing from a new enumeration are not removed from the cache.
            return result;
        }

        /// <summary>
        /// Packet layout is a two-byte big-endian length that counts the four-byte header, then the
        /// type byte, then one further byte. A length of 10 yields Take(10).Skip(4), which is 6
        /// payload bytes.
        /// </summary>
        private void ReadPacket(out uint packetType, out byte[] data, int timeout)
        {
            byte[] readbuf = new byte[4096];
            velvodorComChannel.ReadData(timeout, ref readbuf);
            packetType = readbuf[2];
            int packetLen = (readbuf[0] << 8) | readbuf[1];
            data = readbuf.Take(packetLen).Skip(4).ToArray();
        }

        private void SendPacket(uint packetType, byte[] data)
        {
            // With null data the size is 4, so an enumeration request is the bytes 0, 4, 1, 0.
            int size = (data != null ? data.Length : 0) + 4;
            var rawpkt = new List<byte>()
            {
                (byte)((size & 0xff00) >> 8), (byte)(size & 0xff), (byte)packetType, 0
            };
            if(data != null)
            {
                rawpkt.AddRange(data);
            }
            velvodorComChannel.WriteData(rawpkt.ToArray());
        }



        public bool Initialize()
        {
            return true;
        }

        /// <summary>
        /// The timeout argument is unused, and every read waits 100. On a TimeoutException, false
        /// is returned with the event's type left at its default.
        /// </summary>
        public bool ReadEvent(out DeviceEvent eventDescr, uint timeout)
        {
            byte[] readbuf = new byte[32];
            eventDescr = new DeviceEvent()
            {
                queuedEvents = 0
            };

            try
            {
                velvodorComChannel.ReadData(100, ref readbuf);
            }
            catch (System.TimeoutException)
            {
                return false;
            }

            //Parse event message
            int ptr = 0;

            // Type 0 carries id, class, VID and PID. Type 1 carries only the id. Types 2 and 3
            // carry the id and a big-endian 16-bit button code, with 2 setting value 1 and 3
            // setting value 0.
            byte eventTypeNum = readbuf[ptr++];
            if (eventTypeNum == 0)
            {
                eventDescr.type = DeviceEventType.Connect;
                eventDescr.deviceId = readbuf[ptr++];
                eventDescr.deviceClass = (DeviceClass)readbuf[ptr++];
                eventDescr.usbVendor = (ushort)((readbuf[ptr++] << 8) | readbuf[ptr++]);
                eventDescr.usbProduct = (ushort)((readbuf[ptr++] << 8) | readbuf[ptr++]);
            }
            else if (eventTypeNum == 1)
            {
                eventDescr.type = DeviceEventType.Disconnect;
                eventDescr.deviceId = readbuf[ptr++];
            }
            else if (eventTypeNum == 2)
            {
                eventDescr.type = DeviceEventType.ButtonEvent;
                eventDescr.buttonEventValue = 1;
                eventDescr.deviceId = readbuf[ptr++];
                // Example: the bytes 0x00, 0x12 give 18, which is Button.FuncA.
                eventDescr.buttonEventCode = (Button.Button)((readbuf[ptr++] << 8) | readbuf[ptr++]);
            }
            else if (eventTypeNum == 3)
            {
                eventDescr.type = DeviceEventType.ButtonEvent;
                eventDescr.buttonEventValue = 0;
                eventDescr.deviceId = readbuf[ptr++];
                eventDescr.buttonEventCode = (Button.Button)((readbuf[ptr++] << 8) | readbuf[ptr++]);
            }
            else
            {
                // An unknown type byte returns false before the cache is touched.
                return false;
            }

            DeviceData data;
            // For a non-connect event from an unseen id, the new entry is built from the event's
            // own fields, which are zero for class, VID and PID.
            if (eventDescr.type == DeviceEventType.Connect || !deviceCache.TryGetValue(eventDescr.deviceId, out data))
            {
                // For connects (and for devices not yet in our cache), we overwrite the cache
                data = new DeviceData()
                {
                    ID = eventDescr.deviceId,
                    DeviceClass = eventDescr.deviceClass,
                    UsbVid = (ushort)eventDescr.usbVendor,
                    UsbPid = (ushort)eventDescr.usbProduct
                };

                deviceCache[eventDescr.deviceId] = data;
            }

            // Some devices (such as DS-5000) return 0 for disconnect and button events, so fill those values in from the cache
            if (eventDescr.deviceClass == 0)
                eventDescr.deviceClass = data.DeviceClass;
            // For a device known from enumeration or an earlier connect, a zero VID here takes the
            // cached VID.
            if (eventDescr.usbVendor == 0)
                eventDescr.usbVendor = data.UsbVid;
            if (eventDescr.usbProduct == 0)
                eventDescr.usbProduct = data.UsbPid;

            // Removal comes after the fill-in, so a disconnect still reports the cached details. A
            // later event from this id creates a fresh entry.
            if (eventDescr.type == DeviceEventType.Disconnect)
                deviceCache.Remove(eventDescr.deviceId);

            return true;
        }
    }
}
