/*
 * Defines a second-level group under a required top-level parent, with a name, a deletion flag and
 * the sample points placed in it.
 */
using System.Collections.Generic;

#nullable disable

namespace OBLAVIK.Instruments.Melletor.Models
{
    public class SecondLevelGroup
    {
        public SecondLevelGroup()
        {
            SamplePoints = new HashSet<SamplePoints>();
        }

        public long Slgid { get; set; }
        public long ParentId { get; set; }
        public string Name { get; set; }
        public long? IsDeleted { get; set; }

        public virtual TopLevelGroup Parent { get; set; }
        public virtual ICollection<SamplePoints> SamplePoints { get; set; }
    }
}
