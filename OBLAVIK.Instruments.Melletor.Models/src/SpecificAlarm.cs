/*
 * Plain data record that ties a sample point and a channel to alarm target and trigger-rule codes,
 * with two optional double values.
 */
using OBLAVIK.Instruments.Melletor.Models;

namespace OBLAVIK.Instruments.Melletor.Models
{
    public partial class SpecificAlarm
    {
        public long Id { get; set; }
        public long SamplePointId { get; set; }
        public long ChannelId { get; set; }
        public long AlarmTargetTypes { get; set; }
        public long TriggerRules { get; set; }
        public double? Value1 { get; set; }
        public double? Value2 { get; set; }
    }
}
