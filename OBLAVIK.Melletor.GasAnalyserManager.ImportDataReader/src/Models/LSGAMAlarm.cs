/*
 * Holds one alarm trigger read from XML and turns it into an AlarmTargetSetting for a resolved
 * channel.
 */
using System;
using System.Xml.Serialization;

using OBLAVIK.Melletor.GasAnalyserManager.Data;

namespace OBLAVIK.Melletor.GasAnalyserManager.ImportDataReader.Models
{
    [XmlRoot(ElementName = "Trigger")]
    public class LSGAMAlarm
    {
        [XmlElement(ElementName = "Channel")]
        public string Channel { get; set; }

        [XmlElement(ElementName = "Type")]
        public string Type { get; set; }

        [XmlElement(ElementName = "Value")]
        public float Value { get; set; }

        [XmlElement(ElementName = "Enabled")]
        public bool Enabled { get; set; }

        /// <summary>
        /// The id comes from actual rather than from the Channel string, and Enabled is not carried
        /// over.
        /// </summary>
        public AlarmTargetSetting ConvertData(Channel actual)
        {
            var toreturn = new AlarmTargetSetting();
            toreturn.ChannelId = actual.Id;
            toreturn.Value1 = Value;
            // Only the exact strings Low and High set a rule; any other Type leaves Rule as the
            // new setting had it.
            if (Type == "Low")
                toreturn.Rule = TriggerRules.Below;
            else if (Type == "High")
                toreturn.Rule = TriggerRules.Above;

            return toreturn;
        }
    }
}
