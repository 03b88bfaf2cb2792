/*
 * A tag activity records a timestamp, a computer name and optional user, instrument and site. It
 * groups the Tags entered with it and the readings that refer back to it through their TagActivity
 * key.
 */
using System;
using System.Collections.Generic;

namespace OBLAVIK.Melletor.GasAnalyserManager.DataAccess
{
    public class TagActivities
    {
        public TagActivities()
        {
            // Both collections start empty so tags and readings can be attached right after
            // construction.
            ReadingMaster = new HashSet<ReadingMaster>();
            Tags = new HashSet<Tags>();
        }

        public int Id { get; set; }
        public DateTime TimeStamp { get; set; }
        public string ComputerName { get; set; }
        /// <summary>
        /// UserId, InstrumentId and SiteId are all nullable; SiteId pairs with the Site property,
        /// whose type is TopLevelGroups.
        /// </summary>
        public Guid? UserId { get; set; }
        public int? InstrumentId { get; set; }
        public int? SiteId { get; set; }

        public virtual Instruments Instrument { get; set; }
        public virtual TopLevelGroups Site { get; set; }
        public virtual Users User { get; set; }
        public virtual ICollection<ReadingMaster> ReadingMaster { get; set; }
        public virtual ICollection<Tags> Tags { get; set; }
    }
}
