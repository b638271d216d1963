using System;
using System.Collections.Generic;

namespace AlmeLor
{
    public enum DeviceEventType
    {
        None,
        Connect,
        Disconnect,
        ButtonEvent,
        Motion
    }

    /// <summary>
    /// Abstraction over the channel that delivers device events and device lists to the program.
    /// </summary>
    public interface IDriverCommunication
    {
        /// <summary>
        /// Gets the remote mode.
        /// </summary>
        /// <value>
        /// The remote mode.
        /// </value>
        RemoteMode? Mode
        {
            get;
        }

        /// <summary>
        /// Gets the client major version.
        /// </summary>
        /// <value>
        /// The client major version.
        /// </value>
        uint ClientMajorVersion
        {
            get;
        }

        /// <summary>
        /// Gets the client minor version.
        /// </summary>
        /// <value>
        /// The client minor version.
        /// </value>
        uint ClientMinorVersion
        {
            get;
        }

        /// <summary>
        /// Gets a value indicating whether we are using a method that requires polling in order to receive events.
        /// </summary>
        /// <value>
        /// <c>true</c> if [requires polling]; otherwise, <c>false</c>.
        /// </value>
        bool RequiresPolling
        {
            get;
        }

        /// <summary>
        /// Reads the next device event
        /// </summary>
        /// <param name="eventDescr">The event description.</param>
        /// <returns></returns>
        bool ReadEventcode(out DeviceEvent eventDescr, uint timeout = UInt32.MaxValue);

        /// <summary>
        /// Lists the devices currently attached to the client.
        /// </summary>
        List<DeviceData> GetConnectedDevices();

        /// <summary>
        /// Checks if the host driver process is running or not.
        /// </summary>
        /// <returns><c>true</c> if device driver is running, otherwise <c>false</c>.</returns>
        bool CheckAlive();

        /// <summary>
        /// Returns a proxy for reading and changing settings on one connected device.
        /// </summary>
        IDriverDeviceProxy CreateDeviceProxy(int deviceId);
    }
}
