/*
 * Holds one alarm or target rule for a channel: the target type, the trigger rule and up to two
 * optional numeric values.
 */
using System;

namespace OBLAVIK.Melletor.GasAnalyserManager.Data
{
    public class AlarmTargetSetting
    {
        public int ChannelId { get; set; }
        public AlarmTargetTypes Type { get; set; }
        public TriggerRules Rule { get; set; }
        public double? Value1 { get; set; }
        public double? Value2 { get; set; }


    }
}
