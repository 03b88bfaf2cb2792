/*
 * Represents one reading taken at a sample point, with local and UTC timestamps. It may also carry
 * a download session, a site and a tag activity. Its numeric values and text entries sit in two
 * child collections.
 */
using System;
using System.Collections.Generic;

namespace OBLAVIK.Melletor.GasAnalyserManager.DataAccess
{
    public class ReadingMaster
    {
        public ReadingMaster()
        {
            // The child collections start empty so values and strings can be attached right after
            // construction.
            ReadingStrings = new HashSet<ReadingStrings>();
            ReadingValues = new HashSet<ReadingValues>();
        }

        public long Id { get; set; }
        public long? DownloadSessionId { get; set; }
        /// <summary>
        /// TimeStamp and TimeStampUtc are both required and set separately, and nothing here
        /// derives one from the other.
        /// </summary>
        public DateTime TimeStamp { get; set; }
        public DateTime TimeStampUtc { get; set; }
        public int SamplePointId { get; set; }
        /// <summary>
        /// OriginalSamplePointId is a nullable int kept beside the required SamplePointId and has
        /// no navigation property of its own.
        /// </summary>
        public int? OriginalSamplePointId { get; set; }
        public int? TagActivity { get; set; }
        public int? SiteId { get; set; }

        public virtual ReadingDownloadActivity DownloadSession { get; set; }
        public virtual SamplePoints SamplePoint { get; set; }
        public virtual TopLevelGroups Site { get; set; }
        /// <summary>
        /// TagActivity already names the int key, so the related object is exposed as
        /// TagActivityNavigation.
        /// </summary>
        public virtual TagActivities TagActivityNavigation { get; set; }
        public virtual ICollection<ReadingStrings> ReadingStrings { get; set; }
        public virtual ICollection<ReadingValues> ReadingValues { get; set; }
    }
}
