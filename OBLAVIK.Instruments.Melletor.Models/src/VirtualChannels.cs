/*
 * Describes a virtual channel whose fields are all nullable: raw byte arrays for destination,
 * source and model, plus channel and source ids, an internal unit id and name, a conversion mode,
 * a category and a processing order.
 */
using OBLAVIK.Instruments.Melletor.Models;

namespace OBLAVIK.Instruments.Melletor.Models
{
    public partial class VirtualChannels
    {
        public long? ChannelId { get; set; }
        public byte[] DstHex { get; set; }
        public long? SourceId { get; set; }
        public byte[] SrcHex { get; set; }
        public long? IntUoM { get; set; }
        public string UomName { get; set; }
        public long? ConvMode { get; set; }
        public long? Category { get; set; }
        public long? ProcessingOrder { get; set; }
        public byte[] Model { get; set; }
    }
}
