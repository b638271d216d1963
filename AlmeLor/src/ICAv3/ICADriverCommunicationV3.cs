/*
 * Connects to a version 3 client driver over one ICA virtual channel of the current Windows
 * session and turns its replies into DeviceEvent values. The constructor reads the client's packed
 * version and picks a handler for 3.0 or 3.1. Every later call goes to that handler, except
 * CheckAlive, which queries the channel itself. Ica30Handler polls: each ReadEvent writes a
 * request packet, reads one reply, checks that the reply's signature matches and unpacks its
 * 32-bit content word into class, button code and status.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Citrix.Cps.Wfapi;
using Citrix.Cps.Wfapi.AlmeLor;
using AlmeLor.Device;

namespace AlmeLor.ICAv3
{
    public class IcaDriverCommunicationV3 : IDriverCommunication
    {
        private VirtualChannel velvodorComChannel;
        private IIcaDriverHandler handler;
        
        public RemoteMode? Mode => RemoteMode.ICA;

        public uint ClientMajorVersion { get; private set; }
        public uint ClientMinorVersion { get; private set; }

        public bool RequiresPolling => handler.RequiresPolling;

        /// <summary>
        /// Construction fails with NotSupportedException when VirtualChannel throws
        /// ArgumentNullException, and with NotImplementedException for any version other than 3.0
        /// or 3.1. Exceptions from reading the client data pass through unchanged.
        /// </summary>
        public IcaDriverCommunicationV3()
        {
            int sessionId = Process.GetCurrentProcess().SessionId;
            try {
                velvodorComChannel = new VirtualChannel(sessionId, "VelvodorCom");
            } catch(ArgumentNullException e) {
                throw new NotSupportedException("Unsupported or not-installed client driver ver. 3.x", e);
            }

            VelvodorComDriverInfo clientData = VelvodorComDriverInfo.FromByteArray(velvodorComChannel.QueryClientData(), 0);
            // The version word holds the major version in its high byte and the minor version in
            // its low byte. For example, 0x0301 gives 3.1, which selects Ica31Handler.
            ClientMajorVersion = (ushort)(clientData.VelvodorClientVersion >> 8);
            ClientMinorVersion = (ushort)(clientData.VelvodorClientVersion & 0xFF);

            // 3.x
            if (ClientMajorVersion == 3) {
                switch (ClientMinorVersion) {
                    case 0:
                        handler = new Ica30Handler(velvodorComChannel);
                        break;
                    case 1:
                        handler = new Ica31Handler(velvodorComChannel);
                        break;
                }
            }

            // A version without a matching case leaves handler null, and this check stops
            // construction there so that later calls never reach a null handler.
            if (handler == null)
                throw new NotImplementedException($"Unsupported ICA driver version {ClientMajorVersion}.{ClientMinorVersion}");
        }

        public List<DeviceData> GetConnectedDevices()
        {
            return handler.GetConnectedDevices();
        }

        /// <summary>
        /// The uint.MaxValue default is passed on unchanged. Ica30Handler ignores it and waits the
        /// fixed span it gives ReadData.
        /// </summary>
        public bool ReadEventcode(out DeviceEvent eventDescr, uint timeout = uint.MaxValue)
        {
            return handler.ReadEvent(out eventDescr, timeout);
        }

        /// <summary>
        /// Any exception from QueryClientData counts as a lost connection.
        /// </summary>
        public bool CheckAlive()
        {
            try
            {
                velvodorComChannel.QueryClientData();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Callers must handle a null result here.
        /// </summary>
        public IDriverDeviceProxy CreateDeviceProxy(int deviceId)
        {
            // No device proxies available for version 3 ICA
            return null;
        }
    }

    class Ica30Handler : IIcaDriverHandler
    {
        private VirtualChannel velvodorComChannel;

        public Ica30Handler(VirtualChannel velvodorComChannel) {
            this.velvodorComChannel = velvodorComChannel;
        }

        /// <summary>
        /// Callers must keep calling ReadEvent, because an event only arrives as the answer to a
        /// request.
        /// </summary>
        public bool RequiresPolling => true;

        /// <summary>
        /// Always throws, so a 3.0 client cannot give a device list.
        /// </summary>
        public List<DeviceData> GetConnectedDevices()
        {
            throw new NotSupportedException();
        }

        public bool Initialize()
        {
            return true;
        }

        /// <summary>
        /// Unpacks Content as follows: bits 24-31 are the device class, bits 8-23 the button code
        /// and bits 0-7 the status. Example: 0x02001201 gives class 2, button 0x0012 and status 1,
        /// which is a ButtonEvent if both enums define those values. With button code 0, the status
        /// decides: 0 means Connect and anything else means Disconnect. It returns false for an
        /// undefined class or an undefined non-zero button, and by then the device id and USB
        /// fields are already set.
        /// </summary>
        protected static bool ParseResponse(VelvodorComResponsePacket response, out DeviceEvent eventDescr)
        {
            eventDescr = new DeviceEvent();

            eventDescr.deviceId = response.DeviceID;
            eventDescr.usbVendor = response.UsbVendor;
            eventDescr.usbProduct = response.UsbProduct;

            // A zero Content means there is no event. It returns true before queuedEvents and
            // deviceClass are set.
            if (response.Content == 0)
            {
                eventDescr.type = DeviceEventType.None;
                return true;
            }

            eventDescr.queuedEvents = response.Queued;

            uint drvClsType     = (response.Content >> 24) & 0xFF;
            uint buttonCode     = (response.Content >> 8) & 0xFFFF;
            uint buttonStatus   = response.Content & 0xFF;

            if (!Enum.IsDefined(typeof(DeviceClass), (int)drvClsType))
                return false;

            if (buttonCode > 0 && !Enum.IsDefined(typeof(Button.Button), (int)buttonCode))
                return false;

            eventDescr.deviceClass = (DeviceClass)drvClsType;

            if (buttonCode > 0)
            {
                eventDescr.type = DeviceEventType.ButtonEvent;
                eventDescr.buttonEventCode = (Button.Button)buttonCode;
                eventDescr.buttonEventValue = buttonStatus;
            }
            else if (buttonStatus == 0)
            {
                eventDescr.type = DeviceEventType.Connect;
            }
            else
            {
                eventDescr.type = DeviceEventType.Disconnect;
            }

            return true;
        }

        public bool ReadEvent(out DeviceEvent eventDescr, uint timeout)
        {
            eventDescr = new DeviceEvent();

            // The reply must carry back this same signature, as checked below.
            var requestPacket = new VelvodorComRequestPacket
            {
                PacketLength = 6,
                Signature = 18505,
                Content = 1
            };

            velvodorComChannel.WriteData(requestPacket.ToByteArray());

            // At most 15 bytes of the reply are read into this buffer.
            byte[] data = new byte[15];
            // A zero count is taken as no reply, and eventDescr stays an empty DeviceEvent.
            if (velvodorComChannel.ReadData(10000, ref data) == 0)
            {
                Console.WriteLine("ICA: Error: Failed receiving data on virtual channel");
                return false;
            }

            var responsePacket = VelvodorComResponsePacket.FromByteArray(data, 0);

            if (responsePacket.Signature != requestPacket.Signature)
            {
                Console.WriteLine("ICA: Error: Client is talking gibberish, slowly moving away");
                return false;
            }

            return ParseResponse(responsePacket, out eventDescr);
        }
    }
}
