/*
 * Holds one set of answers, optionally tied to a top-level group, a sample point and a reading.
 * Its choice, numeric and text answers sit in three child collections, and two back-collections
 * list the readings that point at it.
 */
using System.Collections.Generic;

#nullable disable

namespace OBLAVIK.Instruments.Melletor.Models
{
    public class Answers
    {
        /// <summary>
        /// Every collection starts as an empty HashSet, so children can be added to a new instance
        /// before any load. These classes do not override Equals, so a set drops an item only when
        /// the same object is added twice.
        /// </summary>
        public Answers()
        {
            AnswersChoices = new HashSet<AnswersChoices>();
            AnswersNumeric = new HashSet<AnswersNumeric>();
            AnswersString = new HashSet<AnswersString>();
            ReadingMasterSiteAnswer = new HashSet<ReadingMaster>();
            ReadingMasterSpAnswer = new HashSet<ReadingMaster>();
        }

        public long Id { get; set; }
        public long? Tlgid { get; set; }
        public long? SamplePointId { get; set; }
        public long TimeStampLow32 { get; set; }
        public long? TimeStampHigh32 { get; set; }
        public long? ReadingId { get; set; }

        public virtual ReadingMaster Reading { get; set; }
        public virtual SamplePoints SamplePoint { get; set; }
        public virtual TopLevelGroup Tlg { get; set; }
        public virtual ICollection<AnswersChoices> AnswersChoices { get; set; }
        public virtual ICollection<AnswersNumeric> AnswersNumeric { get; set; }
        public virtual ICollection<AnswersString> AnswersString { get; set; }
        public virtual ICollection<ReadingMaster> ReadingMasterSiteAnswer { get; set; }
        public virtual ICollection<ReadingMaster> ReadingMasterSpAnswer { get; set; }
    }
}
