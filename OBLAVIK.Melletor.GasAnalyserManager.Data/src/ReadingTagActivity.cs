/*
 * Records one tagging action: when it happened, on which computer, the optional user, instrument
 * and site, the tags applied, and the long ids of the readings tagged.
 */
using System;
using System.Collections.Generic;

namespace OBLAVIK.Melletor.GasAnalyserManager.Data
{
    public class ReadingTagActivity
    {
        
        public int Id { get; set; }
        public DateTime TimeStamp { get; set; }
        public string Computer { get; set; }
        public Guid? User { get; set; }
        public int? InstrumentId { get; set; }
        public int? SiteId { get; set; }
        public List<ReadingTag> Tags { get; set; }
        public List<long> TaggedReadingsIds { get; set; }
    }
}
