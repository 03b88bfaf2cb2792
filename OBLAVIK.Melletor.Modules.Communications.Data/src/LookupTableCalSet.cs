/*
 * Defines a piecewise-linear lookup table and the XML containers for per-channel calibration sets.
 * GetLinearFromValue searches TableData, which it expects in descending Value order as ZeroTable
 * builds it, then interpolates between neighbours or extrapolates past either end.
 * ModuleCharacterisationParameters is a list of channels, each holding CalSet records of any
 * included subclass.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace OBLAVIK.Melletor.Modules.Communications.Data
{
    public class LookupTableCalSet : CalSet
    {
        public List<TableDataEntry> TableData { get; set; }

		public LookupTableCalSet()
		{}

        /// <summary>
        /// Both entries have Linear 0, so every slope divisor in GetLinearFromValue becomes
        /// infinite in float arithmetic, and any finite input returns 0.
        /// </summary>
        public static LookupTableCalSet ZeroTable()
        {
            LookupTableCalSet toRet = new LookupTableCalSet();
            toRet.TableData = new List<TableDataEntry>();
            toRet.TableData.Add(new TableDataEntry { Value = 1000f, Linear = 0f });
            toRet.TableData.Add(new TableDataEntry { Value = 0f, Linear = 0f });

            return toRet;
        }

		public override byte[] GetBytes()
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Example: with entries (Value 1000, Linear 100) and (0, 0), an input of 500 stops the
		/// search at index 1. Interpolation then gives 100 + (500 − 1000) / ((0 − 1000) / (0 −
		/// 100)) = 100 − 500/10 = 50.
		/// </summary>
		public float GetLinearFromValue(float value)
		{
            TableDataEntry p1 = null, p2 = null;
            int index;

            float toRet = 0;
            // The loop stops at the first entry whose Value is below the input, with p2 on that
            // entry and p1 on the one before it. If no entry is below the input, p1 and p2 both
            // end on the last entry and index equals Count.
            for (index = 0; index < TableData.Count; index++)
            {
                p2 = TableData[index];
                if (p2.Value < value)
                    break;
                p1 = p2;
            }

            // p1 stays null only when the first entry is already below the input. The slope then
            // comes from entries 0 and 1, so the table needs at least two entries.
            if (p1 == null) //Lower than bottom of table
            {
                TableDataEntry p0 = TableData[index + 1];
                //Extrapolate from next point down
                toRet = p2.Linear - ((p2.Value - value) /
                    ((p0.Value - p2.Value) / (p0.Linear - p2.Linear)));
            }
            else if (p1 == p2) //Higher than top of table
            {
                p1 = TableData[index - 2];//NOTE: index is "one past current value", minus one to compensate, minus for previous
                //Extrapolate from previous point
                toRet = p2.Linear - ((p2.Value - value) /
                    ((p2.Value - p1.Value) / (p2.Linear - p1.Linear)));
            }
            else
            {
                //Interpolate
                toRet = p1.Linear + ((value - p1.Value) /
                    ((p2.Value - p1.Value) / (p2.Linear - p1.Linear)));
            }

            return toRet;
		}

		public override void SetData(byte[] data)
		{
			throw new NotImplementedException();
		}
    }

    public class TableDataEntry
    {
        [XmlAttribute]
        public float Value { get; set; }

        [XmlAttribute]
        public float Linear { get; set; }

        public TableDataEntry()
        { }
    }

    public class ModuleCharacterisationParameters : List<ChannelCharacterisationParameters>
    {
        public string ToXml()
        {
            XmlSerializer serializer = new XmlSerializer(typeof(ModuleCharacterisationParameters));
            using (System.IO.StringWriter writer = new System.IO.StringWriter())
            { 
                serializer.Serialize(writer, this);
                return writer.ToString();
            }
        }

        /// <summary>
        /// Returns a new object read from the stream; the instance it is called on is left
        /// unchanged.
        /// </summary>
        public ModuleCharacterisationParameters CreateFromXml(System.IO.Stream inStream)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(ModuleCharacterisationParameters));
            return ((ModuleCharacterisationParameters)serializer.Deserialize(inStream));
        }
    }

    public class ChannelCharacterisationParameters
    {
        public ChannelCharacterisationParameters()
        {
            Sets = new List<CalSet>();
        }

        /// <summary>
        /// ASRC Channel Identifier
        /// Bits [12..8] - Socket Position Number
        /// Bits [7..0]  - Channel Id (Channel Select 0, 1, 2)
        /// </summary>
        public ushort ChannelCode { get; set; }

        public List<CalSet> Sets { get; set; }

        public void AddSet(CalSet set)
        {
            this.Sets.Add(set);
        }
    }
}
