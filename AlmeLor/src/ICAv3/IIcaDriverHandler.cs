using System;
using System.Collections.Generic;

namespace AlmeLor.ICAv3
{
    internal interface IIcaDriverHandler
    {
        /// <summary>
        /// Enumerates devices on this driver.
        /// </summary>
        /// <returns>A list of devices.</returns>
        List<DeviceData> GetConnectedDevices();

        /// <summary>
        /// Returns false if the handler could not be set up.
        /// </summary>
        bool Initialize();
        bool RequiresPolling { get; }
        /// <summary>
        /// Returns false when no event was read within the timeout or the event type was not
        /// recognised.
        /// </summary>
        bool ReadEvent(out DeviceEvent ev, uint timeout = UInt32.MaxValue);
    }
}
