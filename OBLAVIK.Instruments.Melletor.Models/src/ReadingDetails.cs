/*
 * Holds one channel's value, status, minimum and peak within a reading, linked by required ids to
 * both the reading and the reading channel.
 */
#nullable disable

namespace OBLAVIK.Instruments.Melletor.Models
{
    public class ReadingDetails
    {
        public long Id { get; set; }
        public long ReadingMasterId { get; set; }
        public long ReadingChannelId { get; set; }
        public double Value { get; set; }
        public long ValueStatus { get; set; }
        public double MinValue { get; set; }
        public double PeakValue { get; set; }

        public virtual ReadingChannels ReadingChannel { get; set; }
        public virtual ReadingMaster ReadingMaster { get; set; }
    }
}
