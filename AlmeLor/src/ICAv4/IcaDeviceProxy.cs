/*
 * Gives callers one object per device for its settings: microphone sensitivity, author id, LED
 * control mode, LED states and function LEDs. Each getter and setter maps to the command channel
 * method of the same name, with the stored id added. The proxy keeps no copy of any setting, so
 * each getter asks the command channel again, and every result or exception comes from it.
 */
namespace AlmeLor.ICAv4 
{
    /// <summary>
    /// Forwards each device setting call to the command channel, using the byte id given at
    /// construction. Every proxy of one connection shares the command channel of its driver.
    /// </summary>
    public class IcaDeviceProxy : IDriverDeviceProxy
    {
        private readonly byte deviceId;
        private readonly IcaCommandChannel commandChannel;

        /// <summary>
        /// Code outside this assembly cannot call this constructor, so
        /// IcaDriverCommunicationV4.CreateDeviceProxy builds proxies. Neither argument is checked
        /// here.
        /// </summary>
        internal IcaDeviceProxy(byte deviceId, IcaCommandChannel commandChannel)
        {
            this.deviceId = deviceId;
            this.commandChannel = commandChannel;
        }

        public MicSens GetMicrophoneSensitivity()
        {
            return commandChannel.GetMicrophoneSensitivity(deviceId);
        }

        public void SetMicrophoneSensitivity(MicSens sens)
        {
            commandChannel.SetMicrophoneSensitivity(deviceId, sens);
        }

        public string GetAuthorId()
        {
            return commandChannel.GetAuthorId(deviceId);
        }

        public void SetAuthorId(string id)
        {
            commandChannel.SetAuthorId(deviceId, id);
        }

        public LedCtrlMode GetLedControlMode()
        {
            return commandChannel.GetLedControlMode(deviceId);
        }

        public void SetLedControlMode(LedCtrlMode mode)
        {
            commandChannel.SetLedControlMode(deviceId, mode);
        }

        public DrLedState GetDrLedState(DrLedType led)
        {
            return commandChannel.GetDrLedState(deviceId, led);
        }

        public void SetDrLedState(DrLedType led, DrLedState state)
        {
            commandChannel.SetDrLedState(deviceId, led, state);
        }

        public RmFunctionLeds GetRmFunctionLeds()
        {
            return commandChannel.GetRmFunctionLeds(deviceId);
        }

        public void SetRmFunctionLeds(RmFunctionLeds leds)
        {
            commandChannel.SetRmFunctionLeds(deviceId, leds);
        }
    }
}
