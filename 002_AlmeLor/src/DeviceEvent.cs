using AlmeLor.Device;
using AlmeLor.Button;

namespace AlmeLor
{
    public class DeviceEvent
    {
        // Common stuff
        public DeviceEventType type;
        /// <summary>
        /// Ica31Handler always sets this to 0.
        /// </summary>
        public uint queuedEvents;
        
        // Device class
        public DeviceClass deviceClass;
        /// <summary>
        /// Ids arrive as a single byte, so the range is 0 to 255.
        /// </summary>
        public uint deviceId;
        public uint usbVendor;
        public uint usbProduct;

        // Button event
        public Button.Button? buttonEventCode;
        /// <summary>
        /// 1 means pressed and 0 means released.
        /// </summary>
        public uint buttonEventValue;

        // Motion event
        public MotionType? motionType;
    }
}
