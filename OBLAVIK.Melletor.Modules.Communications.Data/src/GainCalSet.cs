/*
 * Holds three gain values, which XmlSerializer writes as attributes of a Gains element inside a
 * CalSet list.
 */
using System;
using System.Xml.Serialization;

namespace OBLAVIK.Melletor.Modules.Communications.Data
{
    [XmlRoot("Gains")]
    public class GainCalSet : CalSet
    {
        [XmlAttribute]
        public float RefGain { get; set; }

        [XmlAttribute]
        public float CH4Gain { get; set; }

        [XmlAttribute]
        public float CO2Gain { get; set; }

        /// <summary>
        /// XmlSerializer uses this constructor and then sets the gains from the attributes; any
        /// gain missing from the XML stays 0.
        /// </summary>
        public GainCalSet()
            : base()
        {}

        public GainCalSet(float refgain, float ch4gain, float co2gain)
            :base()
        {
            RefGain = refgain;
            CH4Gain = ch4gain;
            CO2Gain = co2gain;
        }

        public override byte[] GetBytes()
        {
            throw new NotImplementedException();
        }

        public override void SetData(byte[] data)
        {
            throw new NotImplementedException();
        }
    }
}
