/*
 * Holds one channel's target, before and after readings for a calibration run. The channel is a
 * nullable id with no navigation, and its name and unit are stored on the row itself.
 */
#nullable disable

namespace OBLAVIK.Instruments.Melletor.Models
{
    public class CalHistoryChannels
    {
        public long Id { get; set; }
        public long CalHistoryId { get; set; }
        public long? ChannelId { get; set; }
        public double? TargetReading { get; set; }
        public double? BeforeReading { get; set; }
        public double? AfterReading { get; set; }
        public long? Result { get; set; }
        public string CachedChName { get; set; }
        public long? CachedChUoM { get; set; }
        public long? ChannelNotFound { get; set; }

        public virtual CalHistory CalHistory { get; set; }
    }
}
