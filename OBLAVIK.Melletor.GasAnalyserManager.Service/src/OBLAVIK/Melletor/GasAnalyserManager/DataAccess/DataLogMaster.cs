/*
 * Maps one logged reading: a timestamp, an optional owning session, and its per-channel value
 * rows, with the value collection starting empty rather than null.
 */
using System;
using System.Collections.Generic;

namespace OBLAVIK.Melletor.GasAnalyserManager.DataAccess
{
    public partial class DataLogMaster
    {
        public DataLogMaster()
        {
            DataLogValues = new HashSet<DataLogValues>();
        }

        public long Id { get; set; }
        public DateTime TimeStamp { get; set; }
        public long? LoggingSessionId { get; set; }

        public virtual ReadingLoggingSession LoggingSession { get; set; }
        public virtual ICollection<DataLogValues> DataLogValues { get; set; }
    }
}
