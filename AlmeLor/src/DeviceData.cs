/*
 * Describes one connected device by id, class and USB ids, and builds the name shown for it. For
 * example, RM_4010P becomes "RM-4010P", or "RM-4010N" when UsbVid is 0x33A2.
 */
using AlmeLor;

namespace AlmeLor
{
    public struct DeviceData
    {
        /// <summary>
        /// ID is settable after construction, while the class and USB ids are fixed once
        /// initialized.
        /// </summary>
        public uint ID { get; set; }
        public Device.DeviceClass DeviceClass { get; init; }
        public ushort UsbVid { get; init; }
        public ushort UsbPid { get; init; }

        public string DisplayString()
        {
            switch (DeviceClass)
            {
                case Device.DeviceClass.RS_28:
                case Device.DeviceClass.RS_31:
                    if (UsbVid == 0x33A2)
                        return DeviceClass.ToString().Replace("_", "-").Replace("H", "N");
                    break;
                case Device.DeviceClass.RM_4010P:
                case Device.DeviceClass.RM_4110S:
                    if (UsbVid == 0x33A2)
                        return DeviceClass.ToString().Replace("_", "-").Replace("P", "N").Replace("S", "N");
                    break;
            }

            return DeviceClass.ToString().Replace("_", "-");
        }
    }
}
