/*
 * For each device model code, holds optional maximum reading and sample point counts and two
 * percentage thresholds.
 */
#nullable disable

namespace OBLAVIK.Instruments.Melletor.Models
{
    public class MemoryThresholds
    {
        public long DeviceModelCode { get; set; }
        public long? MaxReadingCnt { get; set; }
        public long? MaxSamplePointCnt { get; set; }
        public long? LowThreshPerc { get; set; }
        public long? CriticalThreshPerc { get; set; }
    }
}
