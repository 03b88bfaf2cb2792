/*
 * Maps one logging session: its name, start and optional end time, computer, interval and user. It
 * also holds the readings logged in the session and the instrument link rows that tie instruments
 * to it.
 */
using System;
using System.Collections.Generic;

namespace OBLAVIK.Melletor.GasAnalyserManager.DataAccess
{
    public partial class ReadingLoggingSession
    {
        public ReadingLoggingSession()
        {
            DataLogMaster = new HashSet<DataLogMaster>();
            ReadingLoggingSessionInstruments = new HashSet<ReadingLoggingSessionInstruments>();
        }

        public long Id { get; set; }
        public string SessionName { get; set; }
        public DateTime? StartTime { get; set; }
        /// <summary>
        /// Null while the session is open; the controller's End endpoint sets it, and LogData
        /// refuses the session once it has a value.
        /// </summary>
        public DateTime? EndTime { get; set; }
        public string ComputerName { get; set; }
        public int? Interval { get; set; }
        public Guid? UserId { get; set; }

        public virtual ICollection<DataLogMaster> DataLogMaster { get; set; }
        public virtual ICollection<ReadingLoggingSessionInstruments> ReadingLoggingSessionInstruments { get; set; }
    }
}
