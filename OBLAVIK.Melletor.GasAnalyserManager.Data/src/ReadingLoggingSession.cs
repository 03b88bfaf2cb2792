/*
 * Describes a logging session: its start time, optional end time, interval, computer, session
 * name, user, and the ids of the instruments taking part.
 */
using System;
using System.Collections.Generic;

namespace OBLAVIK.Melletor.GasAnalyserManager.Data
{
    public class ReadingLoggingSession
    {
        public int Id { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime? EndTime { get; set; }
        public int Interval { get; set; }
        public string ComputerName { get; set; }
        public string SessionName { get; set; }
        public Guid UserId { get; set; }
        public string UserName { get; set; }
        public List<int> InstrumentsIDs { get; set; }
      }
  }
