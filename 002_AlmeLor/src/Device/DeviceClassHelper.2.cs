namespace AlmeLor.Device
{
	public class DeviceClassHelper
	{
		public const ushort VENDOR_MINOZA = 0x7B4;

		private const int HID_DEVICE_RS2728 = 2;
		private const int HID_DEVICE_RS3132 = 5;
		private const int HID_DEVICE_DR1000 = 0;
		private const int HID_DEVICE_DR2000 = 1;
		private const int DVR_DEVICE = 3;
		private const int HID_DEVICE_DRII = 4;
		private const int HID_DEVICE_KBDFS = 6;
		private const int HID_DEVICE_RM2 = 7;

		private const int PID_RS2728 = 0x218;
		private const int PID_RS31 = 0x25f;
		private const int PID_RS32 = 0x26e;
		private const int PID_DR1000 = 0x216;
		private const int PID_DR2000 = 0x216;
		private const int PID_DR1200 = 0x255;
		private const int PID_DR2200 = 0x254;
		private const int PID_DR2100 = 0x253;
		private const int PID_DR2300 = 0x256;
		private const int PID_DS2400 = 0x22A;	// 554, a.k.a "DS-2292"
		private const int PID_DS3400 = 0x234;	// 564, a.k.a "DS-2292"
		private const int PID_DS3500 = 0x259;	// 601
		private const int PID_DS5000 = 0x227;
		private const int PID_DS7000 = 0x24f;
		private const int PID_RM4000 = 0x296;
		private const int PID_RM4010 = 0x297;
		private const int PID_RM4015 = 0x298;
		private const int PID_RM4100 = 0x299;
		private const int PID_RM4110 = 0x29a;

		public static uint GetDeviceClassId(DeviceClass cls)
		{
			// Classes missing from this switch, such as the larger DS models, throw instead of
			// returning a value.
			switch (cls) {
				case DeviceClass.RS_28:
					return 49206;
				case DeviceClass.RS_31:
					return 49214;
				case DeviceClass.DR_1200:
				case DeviceClass.DR_1200L:
					return 49210;
				case DeviceClass.DR_2100:
				case DeviceClass.DR_2100L:
					return 49213;
				case DeviceClass.DR_2200:
				case DeviceClass.DR_2200L:
					return 49212;
				case DeviceClass.DR_2300:
				case DeviceClass.DR_2300L:
					return 49211;
				case DeviceClass.DS_3400:
					return 49600;
				case DeviceClass.DS_5000:
					return 49207;
				case DeviceClass.DS_3500:
				case DeviceClass.DS_5500:
				case DeviceClass.DS_7000:
					return 49601;
				case DeviceClass.RM_4000P:
					return 49215;
				case DeviceClass.RM_4010P:
					return 49216;
				case DeviceClass.RM_4015P:
					return 49217;
				case DeviceClass.RM_4100S:
					return 49218;
				case DeviceClass.RM_4110S:
					return 49219;
			}

			throw new System.ArgumentOutOfRangeException();
		}

		public static uint GetDeviceTypeId(DeviceClass cls)
		{
			// Several product classes share one type id; for example every DR class gives the same
			// value.
			switch (cls) {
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
					return DVR_DEVICE;
				case DeviceClass.RM_4000P:
				case DeviceClass.RM_4010P:
				case DeviceClass.RM_4015P:
				case DeviceClass.RM_4100S:
				case DeviceClass.RM_4110S:
					return HID_DEVICE_RM2;
			}

			throw new System.ArgumentOutOfRangeException();
		}

		public static uint GetUsbProductID(DeviceClass cls)
		{
			switch (cls) {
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
					// DS 5500 shares the DS 5000 product id, so the id cannot tell the two apart.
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
			}

			throw new System.ArgumentOutOfRangeException();
		}
	}
}
