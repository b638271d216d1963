using System;
using System.Collections.Generic;
using AlmeLor;
using AlmeLor.Device;

namespace AudioSDK_Server
{
    /// <summary>
    /// The driver of StorageOnly mode: one recorder of the given class, attached as mass storage,
    /// with no events and no device settings.
    /// </summary>
    public class MassStorageDriver : IDriverCommunication
    {
        private readonly DeviceClass deviceClass;

        public MassStorageDriver(DeviceClass deviceClass)
        {
            this.deviceClass = deviceClass;
        }

        public RemoteMode? Mode => null;
        public uint ClientMajorVersion => 0;
        public uint ClientMinorVersion => 0;
        public bool RequiresPolling => true;

        public bool ReadEventcode(out DeviceEvent eventDescr, uint timeout = UInt32.MaxValue)
        {
            eventDescr = new DeviceEvent();
            return false;
        }

        public List<DeviceData> GetConnectedDevices()
        {
            uint productId;
            try
            {
                productId = DeviceClassHelper.GetUsbProductID(deviceClass);
            }
            catch (ArgumentOutOfRangeException)
            {
                productId = 0; // DS_9000 and DS_9500 have no product id of their own
            }

            return new List<DeviceData>
            {
                new DeviceData
                {
                    ID = 1, DeviceClass = deviceClass, UsbVid = DeviceClassHelper.VENDOR_MINOZA, UsbPid = (ushort) productId
                }
            };
        }

        public bool CheckAlive() => true;

        public IDriverDeviceProxy CreateDeviceProxy(int deviceId) => null;
    }
}
