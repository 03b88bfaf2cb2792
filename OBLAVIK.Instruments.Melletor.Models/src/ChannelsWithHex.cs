/*
 * Mirrors Channels with every value nullable, plus an extra Hex byte array that is carried as is,
 * without conversion.
 */
#nullable disable

namespace OBLAVIK.Instruments.Melletor.Models
{
    public class ChannelsWithHex
    {
        public long? Id { get; set; }
        public byte[] Hex { get; set; }
        public string ShortName { get; set; }
        public string LongName { get; set; }
        public long? Category { get; set; }
        public long? UoM { get; set; }
    }
}
