/*
 * Groups the values captured at one optional timestamp and links them to the logging session they
 * belong to.
 */
using System;
using System.Collections.Generic;

namespace OBLAVIK.Melletor.GasAnalyserManager.Data
{
    public class DataLog
    {
        public int Id { get; set; }
        public DateTime? TimeStamp { get; set; }
        public List<DataLogValue> Values { get; set; }
        public ReadingLoggingSession LoggingSession { get; set; }
    }
}
