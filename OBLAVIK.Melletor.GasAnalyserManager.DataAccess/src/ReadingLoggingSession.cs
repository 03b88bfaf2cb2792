/*
 * Describes a named logging session with optional start and end times, an interval, and the
 * computer and user that ran it. Its two child collections hold the data log records and the link
 * rows that tie instruments to the session.
 */
using System;
using System.Collections.Generic;

namespace OBLAVIK.Melletor.GasAnalyserManager.DataAccess
{
    public class ReadingLoggingSession
    {
        public ReadingLoggingSession()
        {
            // Both collections start empty rather than null, so code can add to them right after
            // construction without checks.
            DataLogMaster = new HashSet<DataLogMaster>();
            ReadingLoggingSessionInstruments = new HashSet<ReadingLoggingSessionInstruments>();
        }

        public long Id { get; set; }
        public string SessionName { get; set; }
        public DateTime? StartTime { get; set; }
        public DateTime? EndTime { get; set; }
        /// <summary>
        /// Interval is a nullable int and this class gives it no unit.
        /// </summary>
        public int? Interval { get; set; }
        public string ComputerName { get; set; }
        public Guid? UserId { get; set; }

        public virtual Users User { get; set; }
        public virtual ICollection<DataLogMaster> DataLogMaster { get; set; }
        public virtual ICollection<ReadingLoggingSessionInstruments> ReadingLoggingSessionInstruments { get; set; }
    }
}
