namespace OBLAVIK.Instruments.Communications.G2000Protocol
{
    /// <summary>
    /// Selects which processing stage of the channel value is returned.
    /// </summary>
    public enum ChannelReadModes
    {
        /// <summary>
        /// Read the filtered user input channel values
        /// </summary>
        Filtered = 0x00,
        /// <summary>
        /// Read the user cal linear values
        /// </summary>
        UserCalLinear = 0x01,
        /// <summary>
        /// Read the factory linear values
        /// </summary>
        FactoryLinear = 0x02,
    }
}
