namespace OBLAVIK.Instruments.Communications.G5000RNDISProtocol
{
    /// <summary>
    /// This enum indicates the possible configurations of the the USB bus by A3 Devices G-5000.
    /// </summary>
    public enum USBModes
    {
        /// <summary>
        /// Values are sent to the device, so they are fixed explicitly.
        /// </summary>
        RNDIS = 0x00,
        ActiveSync = 0x01,
        Serial = 0x02,
        MassStorage = 0x03
    }
}
