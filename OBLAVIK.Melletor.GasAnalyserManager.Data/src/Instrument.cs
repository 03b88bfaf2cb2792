/*
 * Describes an instrument by id and serial number, with optional first and latest connection
 * times, next service date and model code, plus firmware version, model name and default alarms
 * held as text.
 */
using System;

namespace OBLAVIK.Melletor.GasAnalyserManager.Data
{
    public class Instrument
    {
        public int Id { get; set; }
        public string SerialNumber { get; set; }
        public DateTime? TimeFirstConnected { get; set; }
        public DateTime? TimeMostRecentConnection { get; set; }
        public string FirmwareVersion { get; set; }
        public DateTime? NextServiceDueDate { get; set; }
        public short? ModelCode { get; set; }
        public string ModelName { get; set; }
        public string DefaultAlarms { get; set; }
    }
}
