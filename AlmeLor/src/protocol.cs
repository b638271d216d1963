using System;

using AlmeLor.Button;
using AlmeLor.Device;

namespace AlmeLor
{
    public enum RemoteMode
    {
        ICA = 0,
        RDP = 1
    }

    /// <summary>
    /// Result codes for protocol operations; Ok is 0, so zero means success.
    /// </summary>
    public enum ProtocolCode
    {
        Ok = 0,
        DeviceNotFound = 1,
        NotSupported = 2,
        ShortRead = 3,
        Malformed = 4,
        BadPacket = 5,
    }

    /// <summary>
    /// Per-device settings; each pair reads or writes one device function.
    /// </summary>
    public interface IDriverDeviceProxy
    {
        MicSens GetMicrophoneSensitivity();
        void SetMicrophoneSensitivity(MicSens sens);

        string GetAuthorId();
        void SetAuthorId(string id);

        LedCtrlMode GetLedControlMode();
        void SetLedControlMode(LedCtrlMode mode);

        DrLedState GetDrLedState(DrLedType led);
        void SetDrLedState(DrLedType led, DrLedState state);

        RmFunctionLeds GetRmFunctionLeds();
        void SetRmFunctionLeds(RmFunctionLeds leds);
    }

    /// <summary>
    /// Numeric ids of the device functions that IDriverDeviceProxy gets and sets.
    /// </summary>
    public enum FunctionId
    {
        MicSens = 0,

        UserId = 1,

        LedCtrlMode = 2,
        DrLed = 3,
        RmFunctionLed = 4,
    }

    public enum LedCtrlMode
    {
        /// <summary>
        /// LED control by the specified driver.
        /// When the specified driver gets this function, it releases LED control that the program has and sets dedicated microphone LED lights red or green  according to voice detection.
        /// </summary>
        Device = 0,

        /// <summary>
        /// LED controlled by the program. The driver will no longer control the LED lighting color.
        /// </summary>
        Command = 1,
    }

    /// <summary>
    /// Enum MicSensivitity values
    /// Sent by the MicSens function
    /// </summary>
    public enum MicSens
    {
        Dictation = 0,
        Conference = 1,
        Variable = 2,
        CloseTalk = 3,
    }

    /// <summary>
    /// Each colour of the record, insert and index LEDs is addressed as a separate LED.
    /// </summary>
    public enum DrLedType
    {
        RecRed = 0,
        RecGreen = 1,
        RecBlue = 2,
        InsertGreen = 3,
        InsertRed = 4,
        InsertBlue = 5,
        IndexBlue = 6,
    }

    /// <summary>
    /// Blink1 and Blink2 are two separate blink modes lying between Off and On.
    /// </summary>
    public enum DrLedState
    {
        Off = 0,
        Blink1 = 1,
        Blink2 = 2,
        On = 3,
    }

    public enum RmFunctionLedState
    {
        Off = 0,
        On = 1,
    }
    
    public enum  MotionType
    {
        PickUp,
        DropDown
    }

    /// <summary>
    /// One on/off state for each of the four function LEDs, f1 to f4.
    /// </summary>
    public struct RmFunctionLeds
    {
        public RmFunctionLedState f1;
        public RmFunctionLedState f2;
        public RmFunctionLedState f3;
        public RmFunctionLedState f4;
    }
}
