/*
 * Describes a conversion between a source and a target unit id, with optional OffsetFirst, Scale,
 * Offset, WidthAdj and DpAdj values; the class itself applies none of them.
 */
using OBLAVIK.Instruments.Melletor.Models;

namespace OBLAVIK.Instruments.Melletor.Models
{
    public partial class UnitConversion
    {
        public long Id { get; set; }
        public long SrcUoM { get; set; }
        public long TargetUoM { get; set; }
        public long? OffsetFirst { get; set; }
        public double? Scale { get; set; }
        public double? Offset { get; set; }
        public long? WidthAdj { get; set; }
        public long? DpAdj { get; set; }
    }
}
