/*
 * Heads one stored reading: its time, sample point and technician, optional site and sample-point
 * answer sets, and deletion and download flags. It also holds its per-channel details and module
 * records.
 */
using System.Collections.Generic;

#nullable disable

namespace OBLAVIK.Instruments.Melletor.Models
{
    public class ReadingMaster
    {
        public ReadingMaster()
        {
            Answers = new HashSet<Answers>();
            ReadingDetails = new HashSet<ReadingDetails>();
            ReadingModules = new HashSet<ReadingModules>();
        }

        public long Id { get; set; }
        public long TimeStampLow32 { get; set; }
        public long? TimeStampHigh32 { get; set; }
        public string GnssUtc { get; set; }
        public long SamplePointId { get; set; }
        public long TechnicianId { get; set; }
        public string ShortName { get; set; }
        public string TechnicianName { get; set; }
        /// <summary>
        /// Two separate nullable ids point to Answers, one for the sample-point answers and one for
        /// the site answers. Each Answers row sees them back through ReadingMasterSpAnswer and
        /// ReadingMasterSiteAnswer.
        /// </summary>
        public long? SpAnswerId { get; set; }
        public long? SiteAnswerId { get; set; }
        public long? IsDeleted { get; set; }
        public long? IsDownloaded { get; set; }

        public virtual SamplePoints SamplePoint { get; set; }
        public virtual Answers SiteAnswer { get; set; }
        public virtual Answers SpAnswer { get; set; }
        public virtual Technicians Technician { get; set; }
        /// <summary>
        /// Separate from those two links, this collects the Answers rows whose ReadingId points
        /// here.
        /// </summary>
        public virtual ICollection<Answers> Answers { get; set; }
        public virtual ICollection<ReadingDetails> ReadingDetails { get; set; }
        public virtual ICollection<ReadingModules> ReadingModules { get; set; }
    }
}
