/*
 * Header of a named collection of sample point entries, which are held in
 * SamplePointCollectionsDetails. The creation time is required, while the modified and deleted UTC
 * times may be null.
 */
using System;
using System.Collections.Generic;

namespace OBLAVIK.Melletor.GasAnalyserManager.DataAccess
{
    public class SamplePointCollectionsMaster
    {
        public SamplePointCollectionsMaster()
        {
            // The details set starts empty so entries can be added right after construction.
            SamplePointCollectionsDetails = new HashSet<SamplePointCollectionsDetails>();
        }

        public int Id { get; set; }
        public string Name { get; set; }
        public DateTime TimeCreatedUtc { get; set; }
        public DateTime? TimeModifiedUtc { get; set; }
        public DateTime? TimeDeletedUtc { get; set; }

        public virtual ICollection<SamplePointCollectionsDetails> SamplePointCollectionsDetails { get; set; }
    }
}
