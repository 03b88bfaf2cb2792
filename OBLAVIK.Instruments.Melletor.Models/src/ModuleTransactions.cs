/*
 * Logs one module action at a bay: a UTC timestamp split over a required low column and a nullable
 * high column, a type, a serial number and an action code.
 */
using System;

#nullable disable

namespace OBLAVIK.Instruments.Melletor.Models
{
    public class ModuleTransactions
    {
        public long Id { get; set; }
        public long TimeStampUtcLow32 { get; set; }
        public long? TimeStampUtcHigh32 { get; set; }
        public long Type { get; set; }
        public string SerialNumber { get; set; }
        public long BayNumber { get; set; }
        public long Action { get; set; }
    }
}
