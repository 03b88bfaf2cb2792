/*
 * Declares a unit with an id, a name, an optional format type and two optional display categories,
 * plus collections of related possible virtual channels and reading channels, which the other
 * partial file initialises.
 */
using System.Collections.Generic;

namespace OBLAVIK.Instruments.Melletor.Models
{
    public partial class Units
    {
        public long UnitId { get; set; }
        public string Name { get; set; }
        public long? FormatType { get; set; }
        public long? DispCat { get; set; }
        public long? DispCat2 { get; set; }

        public virtual ICollection<PossibleVirtualChannels> PossibleVirtualChannels { get; set; }
        public virtual ICollection<ReadingChannels> ReadingChannels { get; set; }
    }
}
