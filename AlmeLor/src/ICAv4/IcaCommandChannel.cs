/*
 * Wraps the ICA command channel of the current session for the AbstractProtocolHandler base class,
 * which sends through WriteRaw and reads through ReadRaw. The constructor opens the channel and
 * checks the client header version. Any exception from opening the channel passes through
 * unchanged.
 */
using System;
using System.Diagnostics;
using Citrix.Cps.Wfapi;
using Citrix.Cps.Wfapi.IcaDataTypes;

namespace AlmeLor.ICAv4
{
    class IcaCommandChannel : AbstractProtocolHandler
    {
        /// <summary>
        /// Each construction opens its own command channel and checks the version; the objects of
        /// one connection share one instance.
        /// </summary>
        private const string VIRTUAL_CHANNEL_CMD = "OLYCMD";
        private readonly VirtualChannel channel; 

        public IcaCommandChannel() {
            channel = new VirtualChannel(Process.GetCurrentProcess().SessionId, VIRTUAL_CHANNEL_CMD);

            var clientData = VirtualDriverClientToHost.FromByteArray(channel.QueryClientData(), 0);
            byte vMaj = clientData.Header.VersionHighest;
            byte vMin = clientData.Header.VersionLowest;

            if (vMaj != 4 && vMin > 0)
                throw new NotImplementedException($"Unsupported ICA driver version {vMaj}.{vMin}");
            
        }

        protected override void WriteRaw(byte[] data)
        {
            channel.WriteData(data);
        }

        /// <summary>
        /// Reads up to 512 bytes and trims the array to the length actually received.
        /// </summary>
        protected override byte[] ReadRaw(uint timeout)
        {
            byte[] data = new byte[512];
            int len = channel.ReadData((int)timeout, ref data);

            Array.Resize(ref data, len);
            return data;
        }
    }
}
