/*
 * Defines an alarm on one channel, with target-type and trigger-rule codes and two optional
 * values, Value1 and Value2.
 */
#nullable disable

namespace OBLAVIK.Instruments.Melletor.Models
{
    public class GenericAlarm
    {
        public long Id { get; set; }
        public long ChannelId { get; set; }
        public long AlarmTargetTypes { get; set; }
        public long TriggerRules { get; set; }
        public double? Value1 { get; set; }
        public double? Value2 { get; set; }
    }
}
