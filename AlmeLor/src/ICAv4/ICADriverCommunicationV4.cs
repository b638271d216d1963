/*
 * Connects to a version 4 client driver through two ICA virtual channels of the current session.
 * The event channel is opened in the constructor, and the command channel is opened on first use.
 * Events are read through the inherited ReadEvent, which reaches the event channel via the
 * WriteRaw and ReadRaw overrides here. Device lists and device proxies share the command channel.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Citrix.Cps.Wfapi;
using Citrix.Cps.Wfapi.IcaDataTypes;
using AlmeLor.Device;

namespace AlmeLor.ICAv4
{
    public class IcaDriverCommunicationV4 : AbstractDriverCommunication, IDriverCommunication
    {
        private VirtualChannel eventChannel;

        private IcaCommandChannel commandChannel;

        /// <summary>
        /// This connection's command channel, opened on first use and shared by its device list and
        /// every IcaDeviceProxy.
        /// </summary>
        private IcaCommandChannel CommandChannel => commandChannel ??= new IcaCommandChannel();

        private const string VIRTUAL_CHANNEL_EVENT = "OLYEV";

        public RemoteMode? Mode => RemoteMode.ICA;

        public uint ClientMajorVersion { get; private set; }

        public uint ClientMinorVersion { get; private set; }

        public bool RequiresPolling => false;

        protected override void WriteRaw(byte[] data)
        {
            eventChannel.WriteData(data);
        }

        /// <summary>
        /// Reads at most 512 bytes and shortens the array to the count received, so a zero count
        /// gives an empty array.
        /// </summary>
        protected override byte[] ReadRaw(uint timeout)
        {
            byte[] data = new byte[512];
            int len = eventChannel.ReadData((int)timeout, ref data);

            Array.Resize(ref data, len);
            return data;
        }

        /// <summary>
        /// Construction fails with NotSupportedException when the event channel cannot be created.
        /// Reading the client data can also throw.
        /// </summary>
        public IcaDriverCommunicationV4() {
            // this happens when client driver 3.0 is used, skipping event channel detection
            int sessionId = Process.GetCurrentProcess().SessionId;
            try
            {
                eventChannel = new VirtualChannel(sessionId, VIRTUAL_CHANNEL_EVENT);
            }
            catch (ArgumentNullException e)
            {
                throw new NotSupportedException("Unsupported or not-installed client driver ver. 4.0", e);
            }

            // The client header's VersionHighest and VersionLowest become the major and minor
            // version reported by this object.
            var clientData = VirtualDriverClientToHost.FromByteArray(eventChannel.QueryClientData(), 0);

            ClientMajorVersion = clientData.Header.VersionHighest;
            ClientMinorVersion = clientData.Header.VersionLowest;

            if (ClientMajorVersion != 4 && ClientMinorVersion > 0)
                throw new NotImplementedException($"Unsupported ICA driver version {ClientMajorVersion}.{ClientMinorVersion}");
        }

        public List<DeviceData> GetConnectedDevices()
        {
            return CommandChannel.QueryConnectedDevices();
        }

        /// <summary>
        /// A null event and a TimeoutException both give false with an empty DeviceEvent. Any other
        /// exception reaches the caller.
        /// </summary>
        public bool ReadEventcode(out DeviceEvent eventDescr, uint timeout)
        {
            try {
                var evt = ReadEvent(timeout);
                if (evt == null) {
                    eventDescr = new DeviceEvent();
                    return false;
                }

                eventDescr = evt.Value;
                return true;

            } catch (TimeoutException) {
                eventDescr = new DeviceEvent();
                return false;
            }
        }

        #region optional driver functionality

        public IDriverDeviceProxy CreateDeviceProxy(int id)
        {
            // The cast keeps only the low 8 bits of id, so 257 becomes 1 in the default unchecked
            // context. The first call may also open the command channel and throw from there.
            return new IcaDeviceProxy((byte)id, CommandChannel);
        }

        #endregion

        /// <summary>
        /// Any exception from querying the event channel counts as a lost connection.
        /// </summary>
        public bool CheckAlive()
        {
            try {
                eventChannel.QueryClientData();
                return true;
            } catch {
                return false;
            }
        }

    }
}
