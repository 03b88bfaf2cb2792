/*
 * A second level group belongs to one top level group and holds sample points and collection
 * entries. It has a name, default sample point questions, an optional maximum sample point id
 * length, a label template and created, modified and deleted UTC dates.
 */
using System;
using System.Collections.Generic;

namespace OBLAVIK.Melletor.GasAnalyserManager.DataAccess
{
    public class SecondLevelGroups
    {
        public SecondLevelGroups()
        {
            // Both collections start empty so points and entries can be added right after
            // construction.
            SamplePointCollectionsDetails = new HashSet<SamplePointCollectionsDetails>();
            SamplePoints = new HashSet<SamplePoints>();
        }

        public int Id { get; set; }
        public int TopLevelGroupId { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// TopLevelGroups has its own DefaultSamplePointQuestions string, and nothing here copies
        /// one into the other.
        /// </summary>
        public string DefaultSamplePointQuestions { get; set; }
        /// <summary>
        /// Nullable short here, unlike the required short of the same name on TopLevelGroups.
        /// </summary>
        public short? MaximumSamplePointIdLength { get; set; }
        public DateTime DateCreatedUtc { get; set; }
        public DateTime? DateModifiedUtc { get; set; }
        public DateTime? DateDeletedUtc { get; set; }
        public string LabelTemplate { get; set; }

        public virtual TopLevelGroups TopLevelGroup { get; set; }
        public virtual ICollection<SamplePointCollectionsDetails> SamplePointCollectionsDetails { get; set; }
        public virtual ICollection<SamplePoints> SamplePoints { get; set; }
    }
}
