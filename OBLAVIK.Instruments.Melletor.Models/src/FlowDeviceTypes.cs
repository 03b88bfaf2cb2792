/*
 * Lists flow device types with a SortOrder, each with nullable long flags for which diameter
 * inputs it requires and which restrictions apply.
 */
#nullable disable

namespace OBLAVIK.Instruments.Melletor.Models
{
    public class FlowDeviceTypes
    {
        public long Id { get; set; }
        public long? SortOrder { get; set; }
        public string Description { get; set; }
        public long? RequiresOrificeDiameter { get; set; }
        public long? RequiresPipeDiameter { get; set; }
        public long? IsRatioRestricted { get; set; }
        public long? IsPipeDiameterRestricted { get; set; }
    }
}
