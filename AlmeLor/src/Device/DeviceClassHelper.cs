/*
 * Maps each DeviceClass value to three numeric identifiers (a class id, an SDK device type and a
 * USB product id) using switch statements over fixed constants. The three static methods are
 * independent and keep no state, so callers pick whichever id they need. They accept different
 * sets of classes. GetDeviceTypeId also covers DS_9000, DS_9500 and DS_9100, which the other two
 * reject with ArgumentOutOfRangeException, as all three do for any class they do not list.
 */
using System;

namespace AlmeLor.Device
{
    public class DeviceClassHelper
    {
        /// <summary>
        /// USB vendor id of these devices, typed ushort to match DeviceData.UsbVid.
        /// </summary>
        public const ushort VENDOR_MINOZA = 0x07B4;

        /* defined in SDK */
        const int HID_DEVICE_RS2728 = 2;
        /// <summary>
        /// These HID_DEVICE_* values and DVR_DEVICE are what GetDeviceTypeId returns for each
        /// family, widened to uint.
        /// </summary>
        const int HID_DEVICE_RS3132 = 5;
        const int HID_DEVICE_DR1000 = 0;
        const int HID_DEVICE_DR2000 = 1;
        const int DVR_DEVICE = 3;
        const int HID_DEVICE_DRII = 4;
        const int HID_DEVICE_KBDFS = 6;
        const int HID_DEVICE_RM2 = 7;

        /* these were obtained by sniffing USB */
        const int PID_RS2728 = 0x0218;
        /// <summary>
        /// These PID_* values are what GetUsbProductID returns, widened to uint.
        /// </summary>
        const int PID_RS31 = 0x25F;
        const int PID_RS32 = 0x26E;

        /// <summary>
        /// PID_DR1000 and PID_DR2000 hold the same value, 0x0216, and GetUsbProductID returns
        /// neither.
        /// </summary>
        const int PID_DR1000 = 0x0216;
        const int PID_DR2000 = 0x0216;
        const int PID_DR1200 = 0x255;
        const int PID_DR2200 = 0x254;
        const int PID_DR2100 = 0x253;
        const int PID_DR2300 = 0x256;
        
        const int PID_DS2400 = 0x022A;
        const int PID_DS3400 = 0x0234;
        const int PID_DS3500 = 0x0259;
        const int PID_DS5000 = 0x0227;
        const int PID_DS7000 = 0x024F;
        
        const int PID_RM4000 = 0x0296;
        const int PID_RM4010 = 0x0297;
        const int PID_RM4015 = 0x0298;
        const int PID_RM4100 = 0x0299;
        const int PID_RM4110 = 0x029A;

        /// <summary>
        /// Returns the class id for a device class. Each DR model and its L variant share one id,
        /// so DR_2300L gives 0x0000C03B just like DR_2300. DS_3500, DS_5500 and DS_7000 all give
        /// 0x0000C1C1. DS_9000, DS_9500, DS_9100 and any class not listed throw.
        /// </summary>
        public static uint GetDeviceClassId(DeviceClass cls)
        {
            switch (cls)
            {
                case DeviceClass.RS_28:
                    return 0x0000C036;
                case DeviceClass.RS_31:
                    return 0x0000C03E;
               
                case DeviceClass.DR_1200:
                case DeviceClass.DR_1200L:
                    return 0x0000C03A;
                case DeviceClass.DR_2100:
                case DeviceClass.DR_2100L:
                    return 0x0000C03D;
                case DeviceClass.DR_2200:
                case DeviceClass.DR_2200L:
                    return 0x0000C03C;
                case DeviceClass.DR_2300:
                case DeviceClass.DR_2300L:
                    return 0x0000C03B;

                case DeviceClass.DS_3400:
                    return 0x0000C1C0;
                case DeviceClass.DS_5000:
                    return 0x0000C037;
                case DeviceClass.DS_3500:
                case DeviceClass.DS_5500:
                case DeviceClass.DS_7000:
                    return 0x0000C1C1;

                case DeviceClass.RM_4000P:
                    return 0x0000C03F;
                case DeviceClass.RM_4010P:
                    return 0x0000C040;
                case DeviceClass.RM_4015P:
                    return 0x0000C041;
                case DeviceClass.RM_4100S:
                    return 0x0000C042;
                case DeviceClass.RM_4110S:
                    return 0x0000C043;


                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Returns the SDK device type by family rather than by model: every DR class gives
        /// HID_DEVICE_DRII (4), every DS class gives DVR_DEVICE (3) and every RM class gives
        /// HID_DEVICE_RM2 (7). RS_28 gives 2 and RS_31 gives 5.
        /// </summary>
        public static uint GetDeviceTypeId(DeviceClass cls)
        {
            switch (cls)
            {
                case DeviceClass.RS_28:
                    return HID_DEVICE_RS2728;
                case DeviceClass.RS_31:
                    return HID_DEVICE_RS3132;
               
                case DeviceClass.DR_1200:
                case DeviceClass.DR_1200L:
                case DeviceClass.DR_2100:
                case DeviceClass.DR_2100L:
                case DeviceClass.DR_2200:
                case DeviceClass.DR_2200L:
                case DeviceClass.DR_2300:
                case DeviceClass.DR_2300L:
                    return HID_DEVICE_DRII;

                case DeviceClass.DS_3400:
                case DeviceClass.DS_3500:
                case DeviceClass.DS_5000:
                case DeviceClass.DS_5500:
                case DeviceClass.DS_7000:
                case DeviceClass.DS_9000:
                case DeviceClass.DS_9500:
                case DeviceClass.DS_9100:
                    return DVR_DEVICE;

                case DeviceClass.RM_4000P:
                case DeviceClass.RM_4010P:
                case DeviceClass.RM_4015P:
                case DeviceClass.RM_4100S:
                case DeviceClass.RM_4110S:
                    return HID_DEVICE_RM2;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Returns the USB product id for a device class. As in GetDeviceClassId, L variants share
        /// their base model's value, so DR_1200L gives 0x255. The DS_9000 family throws here.
        /// </summary>
        public static uint GetUsbProductID(DeviceClass cls)
        {
            switch (cls)
            {
                case DeviceClass.RS_28:
                    return PID_RS2728;
                case DeviceClass.RS_31:
                    return PID_RS31;
               
                case DeviceClass.DR_1200:
                case DeviceClass.DR_1200L:
                    return PID_DR1200;
                case DeviceClass.DR_2100:
                case DeviceClass.DR_2100L:
                    return PID_DR2100;
                case DeviceClass.DR_2200:
                case DeviceClass.DR_2200L:
                    return PID_DR2200;
                case DeviceClass.DR_2300:
                case DeviceClass.DR_2300L:
                    return PID_DR2300;

                case DeviceClass.DS_3400:
                    return PID_DS3400;
                case DeviceClass.DS_5000:
                    return PID_DS5000;
                case DeviceClass.DS_3500:
                    return PID_DS3500;
                case DeviceClass.DS_5500:
                    // DS_5500 reuses PID_DS5000, so both classes report 0x0227.
                    return PID_DS5000;
                case DeviceClass.DS_7000:
                    return PID_DS7000;

                case DeviceClass.RM_4000P:
                    return PID_RM4000;
                case DeviceClass.RM_4010P:
                    return PID_RM4010;
                case DeviceClass.RM_4015P:
                    return PID_RM4015;
                case DeviceClass.RM_4100S:
                    return PID_RM4100;
                case DeviceClass.RM_4110S:
                    return PID_RM4110;

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}
