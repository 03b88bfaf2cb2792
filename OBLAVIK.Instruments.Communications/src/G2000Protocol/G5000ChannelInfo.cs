#pragma warning disable S101

namespace OBLAVIK.Instruments.Communications.G2000Protocol
{
    /// <summary>
    /// The numbers in the comments are byte offsets in the instrument record. Maximum and OverRange
    /// each take 4 bytes.
    /// </summary>
    class G5000ChannelInfo
    {
        public G5000ChannelInfo() { }

        //      0 - number of the channel (0 origin)
        public int ChannelNumber { get; set; }

        //      2 - unit of measure id
        public ushort UoMId { get; set; }

        //      4 - maximum gas reading
        public double Maximum { get; set; }

        //      8 - over range for the above
        public double OverRange { get; set; }
    }
}
