/*
 * Stores a timestamp with target, offset, slope and negative and positive pressure coefficients in
 * a 27-byte image: a two-byte year, single bytes for month through second, then five floats at
 * offsets 7, 11, 15, 19 and 23. The high-gas temperature coefficient, its trigger ratio, the
 * Charles's-law flag and the nested lookup table appear only in XML. SetData and GetBytes neither
 * read nor write them.
 */
using System;
using System.Text;
using System.Xml.Serialization;

namespace OBLAVIK.Melletor.Modules.Communications.Data
{
    [XmlRoot("Table")]
    public class TableCalSet : CalSet
    {
        public TableCalSet(DateTime time, float target, float offset, float scale,
            float negCoeff, float posCoeff)
            : base()
        {
            // 27 bytes is 7 header bytes plus five 4-byte floats.
            this.DataLength = 27;
            this.DateTimeSet = time;
            this.Target = target;
            this.Offset = offset;
            // The constructor argument named scale is stored in Slope, which takes bytes 15 to 18
            // of the image.
            this.Slope = scale;
            this.NegPressureCoeff = negCoeff;
            this.PosPressureCoeff = posCoeff;
        }

        public TableCalSet()
            : base()
        {
            this.DataLength = 27;
            // Defaults to the local current time, which SetData keeps if the received date is
            // invalid.
            this.DateTimeSet = DateTime.Now;
            this.Target = 0;
            this.Offset = 0;
            this.Slope = 0;
            this.NegPressureCoeff = 0;
            this.PosPressureCoeff = 0;
        }

        [XmlAttribute]
        public DateTime DateTimeSet { get; set; }
        [XmlAttribute]
        public float Target { get; set; }
        [XmlAttribute]
        public float Offset { get; set; }
        [XmlAttribute]
        public float Slope { get; set; }
        [XmlAttribute]
        public float NegPressureCoeff { get; set; }
        [XmlAttribute]
        public float PosPressureCoeff { get; set; }

        /// <summary> Temperature coefficient for >3% data
        /// Once target sweeps (usually) this value overwrites the previously-calculated
        /// or set TemperatureCoefficient in CommonCalSet. </summary>
        public float? TemperatureCoefficientForHighGasLevel { get; set; }

        /// <summary> Threshold for router to enable/disable "target sweeps". </summary>
        [XmlAttribute]
        public float TemperatureCoefficientForHighGasLevelTriggerRatio { get; set; }


        /// <summary> Backwards-compatible sensor setting </summary>
        [XmlAttribute]
        public bool AdjustForCharlesLaw { get; set; }

        /// <summary>
        /// Serialized as a child element holding its TableDataEntry list. Neither constructor
        /// creates it, so it is null unless set or read from XML.
        /// </summary>
        public LookupTableCalSet TableData { get; set; }

        /// <summary>
        /// Needs at least 27 bytes. An invalid date leaves DateTimeSet unchanged through the empty
        /// catch, while the five floats are still read.
        /// </summary>
        public override void SetData(byte[] data)
        {
            ushort Year = BitConverter.ToUInt16(data, 0);
            try {
                this.DateTimeSet = new DateTime(
                    Year, data[2], data[3], data[4], data[5], data[6]);
            }
            catch { }
            this.Target = BitConverter.ToSingle(data, 7);
            this.Offset = BitConverter.ToSingle(data, 11);
            this.Slope = BitConverter.ToSingle(data, 15);
            this.NegPressureCoeff = BitConverter.ToSingle(data, 19);
            this.PosPressureCoeff = BitConverter.ToSingle(data, 23);
        }

        public override byte[] GetBytes()
        {
            byte[] data = new byte[DataLength];
            // Milliseconds and DateTimeKind are not encoded, so a timestamp read back keeps only
            // whole seconds.
            Array.Copy(BitConverter.GetBytes((ushort)DateTimeSet.Year), 0, data, 0, 2);
            data[2] = (byte)DateTimeSet.Month;
            data[3] = (byte)DateTimeSet.Day;
            data[4] = (byte)DateTimeSet.Hour;
            data[5] = (byte)DateTimeSet.Minute;
            data[6] = (byte)DateTimeSet.Second;
            Array.Copy(BitConverter.GetBytes(this.Target), 0, data, 7, 4);
            Array.Copy(BitConverter.GetBytes(this.Offset), 0, data, 11, 4);
            Array.Copy(BitConverter.GetBytes(this.Slope), 0, data, 15, 4);
            Array.Copy(BitConverter.GetBytes(this.NegPressureCoeff), 0, data, 19, 4);
            Array.Copy(BitConverter.GetBytes(this.PosPressureCoeff), 0, data, 23, 4);
            return data;
        }
    }
}
