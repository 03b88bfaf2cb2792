/*
 * Describes a channel that can be offered for a given model and brand, with its source, conversion
 * mode, internal unit, range limits, processing order and precision.
 */
#nullable disable

namespace OBLAVIK.Instruments.Melletor.Models
{
    public class PossibleVirtualChannels
    {
        public long Id { get; set; }
        public long ChannelId { get; set; }
        public long ForModel { get; set; }
        public long ForBrand { get; set; }
        public long? SourceId { get; set; }
        public long ConvMode { get; set; }
        public long IntUoM { get; set; }
        public long? Category { get; set; }
        /// <summary>
        /// The four range values are all nullable, so any of them may be absent on a row.
        /// </summary>
        public double? UnderRangeAt { get; set; }
        public double? MinReading { get; set; }
        public double? MaxReading { get; set; }
        public double? OverRangeAt { get; set; }
        public long? ProcessingOrder { get; set; }
        public long? Removable { get; set; }
        public long? Precision { get; set; }

        public virtual Units IntUoMNavigation { get; set; }
    }
}
