using System.Collections.Generic;

namespace AlmeLor.ICAv4
{
    internal interface IIcaDriverHandler
    {
        /// <summary>
        /// Enumerates devices on this driver.
        /// </summary>
        /// <returns>A list of devices.</returns>
        List<DeviceData> GetConnectedDevices();

        bool Initialize();
        bool RequiresPolling { get; }
        /// <summary>
        /// Unlike the ICAv3 handler this takes no timeout; verbose asks for extra diagnostic
        /// output.
        /// </summary>
        bool ReadEvent(out DeviceEvent ev, bool verbose = false);
    }
}
