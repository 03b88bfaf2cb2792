/*
 * Identifies a reading channel by type and optional unit, linked to a Units row, and collects the
 * detail values recorded on it.
 */
using System.Collections.Generic;

#nullable disable

namespace OBLAVIK.Instruments.Melletor.Models
{
    public class ReadingChannels
    {
        public ReadingChannels()
        {
            ReadingDetails = new HashSet<ReadingDetails>();
        }

        public long Id { get; set; }
        public long? ChnType { get; set; }
        public long? ChnUoM { get; set; }

        public virtual Units ChnUoMNavigation { get; set; }
        public virtual ICollection<ReadingDetails> ReadingDetails { get; set; }
    }
}
