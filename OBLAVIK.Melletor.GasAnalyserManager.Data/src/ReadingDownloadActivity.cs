/*
 * Records one download of readings: the UTC time, the computer, the user by id and name, and the
 * instrument by serial number and id.
 */
using System;

namespace OBLAVIK.Melletor.GasAnalyserManager.Data
{
    public class ReadingDownloadActivity
    {
        public long Id { get; set; }
        public DateTime TimeDownloadedUTC { get; set; }
        public string ComputerName { get; set; }
        public Guid UserId { get; set; }
        public string UserName { get; set; }
        public string InstrumentSerialNumber { get; set; }
        public int InstrumentId { get; set; }
    }
}
