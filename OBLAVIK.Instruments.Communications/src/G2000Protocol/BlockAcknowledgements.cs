namespace OBLAVIK.Instruments.Communications.G2000Protocol
{
    /// <summary>
    /// Per-block reply codes returned by the instrument during block transfers; only Good means the
    /// block was accepted.
    /// </summary>
    public enum BlockAcknowledgements
    {
        /// <summary>
        /// The block received by the instrument is OK
        /// </summary>
        Good = 0x00,
        /// <summary>
        /// the block received by the instrument is BAD, failed CRC
        /// </summary>
        Bad  = 0x01,
        /// <summary>
        /// the instrument had trouble processing the block received.
        /// </summary>
        Fail = 0x02,
        /// <summary>
        /// the instrument had trouble writing memory.
        /// </summary>
        Error = 0x03,
    }
}
