/*
 * A top level group is the upper level of the grouping shown here. Second level groups, sample
 * points and collection entries refer to it, and readings and tag activities point to it through
 * their Site property. It holds site questions, id length and question limits, a profile id,
 * contact and location details, a sample point id template and created, modified and deleted UTC
 * dates.
 */
using System;
using System.Collections.Generic;

namespace OBLAVIK.Melletor.GasAnalyserManager.DataAccess
{
    public class TopLevelGroups
    {
        public TopLevelGroups()
        {
            // All five collections start empty so related rows can be attached right after
            // construction without null checks.
            ReadingMaster = new HashSet<ReadingMaster>();
            SamplePointCollectionsDetails = new HashSet<SamplePointCollectionsDetails>();
            SamplePoints = new HashSet<SamplePoints>();
            SecondLevelGroups = new HashSet<SecondLevelGroups>();
            TagActivities = new HashSet<TagActivities>();
        }

        public int Id { get; set; }
        public string Name { get; set; }
        public string SiteQuestions { get; set; }
        /// <summary>
        /// Both limits are shorts, so they cannot go above 32767. SecondLevelGroups keeps its own
        /// nullable MaximumSamplePointIdLength.
        /// </summary>
        public short MaximumSamplePointIdLength { get; set; }
        public short MaximumQtyIdQuestions { get; set; }
        /// <summary>
        /// Only the profile id is held here, with no SamplePointProfileMaster navigation property.
        /// </summary>
        public int SamplePointProfileId { get; set; }
        public string DefaultSamplePointQuestions { get; set; }
        public string Address { get; set; }
        public string ContactName { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        /// <summary>
        /// Latitude and Longitude are nullable doubles with no range check, and either may be set
        /// without the other.
        /// </summary>
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }
        public DateTime DateCreatedUtc { get; set; }
        public DateTime? DateModifiedUtc { get; set; }
        public DateTime? DateDeletedUtc { get; set; }
        /// <summary>
        /// The template string is not checked here, and SecondLevelGroups keeps a separate
        /// LabelTemplate.
        /// </summary>
        public string SamplePointIdTemplate { get; set; }

        public virtual ICollection<ReadingMaster> ReadingMaster { get; set; }
        public virtual ICollection<SamplePointCollectionsDetails> SamplePointCollectionsDetails { get; set; }
        public virtual ICollection<SamplePoints> SamplePoints { get; set; }
        public virtual ICollection<SecondLevelGroups> SecondLevelGroups { get; set; }
        public virtual ICollection<TagActivities> TagActivities { get; set; }
    }
}
