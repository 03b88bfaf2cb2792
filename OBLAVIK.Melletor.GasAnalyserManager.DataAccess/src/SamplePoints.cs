/*
 * A sample point sits under a top level group and a second level group, and both ids are required
 * ints. It carries an order, a label, an alternative label, a byte creation method and created,
 * modified and deleted UTC times. It also collects the readings taken there, its collection
 * entries and its property values.
 */
using System;
using System.Collections.Generic;

namespace OBLAVIK.Melletor.GasAnalyserManager.DataAccess
{
    public class SamplePoints
    {
        public SamplePoints()
        {
            // All three collections start empty and compare by reference, so a new point can take
            // readings, collection entries and property values without null checks.
            ReadingMaster = new HashSet<ReadingMaster>();
            SamplePointCollectionsDetails = new HashSet<SamplePointCollectionsDetails>();
            SamplePointPropertyValues = new HashSet<SamplePointPropertyValues>();
        }

        public int Id { get; set; }
        public int Order { get; set; }
        public int ParentTopLevelGroupId { get; set; }
        /// <summary>
        /// ParentSecondLevelGroupId is a non-nullable int here, while SamplePointCollectionsDetails
        /// holds its second level group id as nullable.
        /// </summary>
        public int ParentSecondLevelGroupId { get; set; }
        public string Label { get; set; }
        public string AlternativeLabel { get; set; }
        public byte CreationMethod { get; set; }
        public DateTime TimeCreatedUtc { get; set; }
        public DateTime? TimeModifiedUtc { get; set; }
        /// <summary>
        /// TimeCreatedUtc is required, while the modified and deleted times may be null.
        /// </summary>
        public DateTime? TimeDeletedUtc { get; set; }

        public virtual SecondLevelGroups ParentSecondLevelGroup { get; set; }
        public virtual TopLevelGroups ParentTopLevelGroup { get; set; }
        public virtual ICollection<ReadingMaster> ReadingMaster { get; set; }
        public virtual ICollection<SamplePointCollectionsDetails> SamplePointCollectionsDetails { get; set; }
        public virtual ICollection<SamplePointPropertyValues> SamplePointPropertyValues { get; set; }
    }
}
