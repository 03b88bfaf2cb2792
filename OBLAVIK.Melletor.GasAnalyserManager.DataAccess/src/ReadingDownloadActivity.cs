/*
 * Stores one download activity: when it happened, from which computer, and by which user and
 * instrument. ReadingMaster rows refer back to it through their DownloadSessionId and
 * DownloadSession members, and this class collects those rows.
 */
using System;
using System.Collections.Generic;

namespace OBLAVIK.Melletor.GasAnalyserManager.DataAccess
{
    public class ReadingDownloadActivity
    {
        public ReadingDownloadActivity()
        {
            // The set starts empty so readings can be added straight away. No Equals override is
            // shown, so the set compares by reference and adding the same ReadingMaster instance
            // twice keeps one entry.
            ReadingMaster = new HashSet<ReadingMaster>();
        }

        public long Id { get; set; }
        public DateTime? TimeDownloaded { get; set; }
        public string ComputerName { get; set; }
        public Guid? UserId { get; set; }
        public int? InstrumentId { get; set; }

        public virtual Instruments Instrument { get; set; }
        public virtual Users User { get; set; }
        public virtual ICollection<ReadingMaster> ReadingMaster { get; set; }
    }
}
