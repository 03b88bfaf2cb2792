/*
 * Declares a top-level group with an id, a name and a nullable deletion marker, and four
 * collections of related answers, sample points, second-level groups and site question usages.
 */
using System.Collections.Generic;

namespace OBLAVIK.Instruments.Melletor.Models
{
    public partial class TopLevelGroup
    {
        public long Tlgid { get; set; }
        public string Name { get; set; }
        public long? IsDeleted { get; set; }

        public virtual ICollection<Answers> Answers { get; set; }
        public virtual ICollection<SamplePoints> SamplePoints { get; set; }
        public virtual ICollection<SecondLevelGroup> SecondLevelGroup { get; set; }
        public virtual ICollection<SiteQuestionUsage> SiteQuestionUsage { get; set; }
    }
}
