/*
 * Records one calibration run: when it happened, which technician ran it, at what position, with
 * which gas mix and with what result, plus one child row per channel.
 */
using System;
using System.Collections.Generic;

#nullable disable

namespace OBLAVIK.Instruments.Melletor.Models
{
    public class CalHistory
    {
        public CalHistory()
        {
            CalHistoryChannels = new HashSet<CalHistoryChannels>();
        }

        public long Id { get; set; }
        public long TimeStampLow32 { get; set; }
        public long? TimeStampHigh32 { get; set; }
        public long Type { get; set; }
        public long? TechnicianId { get; set; }
        /// <summary>
        /// ShortName and TechnicianName are text stored on the row next to TechnicianId, so they
        /// can be read without loading Technician.
        /// </summary>
        public string ShortName { get; set; }
        public string TechnicianName { get; set; }
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }
        public long GasMixId { get; set; }
        public long? Result { get; set; }

        public virtual GasMixes GasMix { get; set; }
        public virtual Technicians Technician { get; set; }
        public virtual ICollection<CalHistoryChannels> CalHistoryChannels { get; set; }
    }
}
