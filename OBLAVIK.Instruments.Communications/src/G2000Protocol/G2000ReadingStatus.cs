namespace OBLAVIK.Instruments.Communications.G2000Protocol
{
    /// <summary>
    /// Enumeration of possible Reading States for G2000 device read calls.
    /// </summary>

    public enum G2000ReadingStatus
    {
        /// <summary>
        /// Only Good carries a usable value; the other codes explain why no value is given.
        /// </summary>
        Good = 0x00,
        Error = 0x01,
        UnderRange = 0x02,
        OverRange = 0x03,
        NoData = 0x04,
    }
}
