namespace AlmeLor.ICAv4 
{
    /// <summary>
    /// Forwards each device setting call to the command channel, using the byte id given at
    /// construction. Every proxy of one connection shares the command channel of its driver.
    /// </summary>
    public class IcaDeviceProxy : IDriverDeviceProxy
    {
        private readonly byte deviceId;
        private readonly IcaCommandChannel velvodorComChannel;

        internal IcaDeviceProxy(byte deviceId, IcaCommandChannel velvodorComChannel)
        {
            this.deviceId = deviceId;
            this.velvodorComChannel = velvodorComChannel;
        }

        public MicSens GetMicrophoneSensitivity()
        {
            return velvodorComChannel.GetMicrophoneSensitivity(deviceId);
        }

        public void SetMicrophoneSensitivity(MicSens sens)
        {
            velvodorComChannel.SetMicrophoneSensitivity(deviceId, sens);
        }

        public string GetAuthorId()
        {
            return velvodorComChannel.GetAuthorId(deviceId);
        }

        public void SetAuthorId(string id)
        {
            velvodorComChannel.SetAuthorId(deviceId, id);
        }

        public LedCtrlMode GetLedControlMode()
        {
            return velvodorComChannel.GetLedControlMode(deviceId);
        }

        public void SetLedControlMode(LedCtrlMode mode)
        {
            velvodorComChannel.SetLedControlMode(deviceId, mode);
        }

        public DrLedState GetDrLedState(DrLedType led)
        {
            return velvodorComChannel.GetDrLedState(deviceId, led);
        }

        public void SetDrLedState(DrLedType led, DrLedState state)
        {
            velvodorComChannel.SetDrLedState(deviceId, led, state);
        }

        public RmFunctionLeds GetRmFunctionLeds()
        {
            return velvodorComChannel.GetRmFunctionLeds(deviceId);
        }

        public void SetRmFunctionLeds(RmFunctionLeds leds)
        {
            velvodorComChannel.SetRmFunctionLeds(deviceId, leds);
        }
    }
}
