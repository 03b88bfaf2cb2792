/*
 * Holds three float calibration values and maps them to a 12-byte image, one four-byte float at
 * each of offsets 0, 4 and 8, in the host's byte order as BitConverter gives it.
 */
using System;
using System.Text;
using System.Xml.Serialization;

namespace OBLAVIK.Melletor.Modules.Communications.Data
{
    [XmlRoot("Common")]
    public class CommonCalSet : CalSet
    {
        [XmlAttribute]
        public float BaroAtCal { get; set; }

        [XmlAttribute]
        public float TempAtCal { get; set; }

        [XmlAttribute]
        public float TempCoefficient { get; set; }

        public CommonCalSet(float Baro, float Temp, float TempCoeff)
            : base()
        {
            this.DataLength = 12;
            this.BaroAtCal = Baro;
            this.TempAtCal = Temp;
            this.TempCoefficient = TempCoeff;
        }

        /// <summary>
        /// XmlSerializer calls this parameterless constructor before it fills in the attributes, so
        /// DataLength still gets its value of 12 on deserialization.
        /// </summary>
        public CommonCalSet()
            : base()
        {
            this.DataLength = 12;
            this.BaroAtCal = 0;
            this.TempAtCal = 0;
            this.TempCoefficient = 0;
        }

        /// <summary>
        /// Reads the first 12 bytes without a length check; a shorter array makes a BitConverter
        /// read throw, and bytes past 12 are ignored.
        /// </summary>
        public override void SetData(byte[] data)
        {
            BaroAtCal = BitConverter.ToSingle(data, 0);
            TempAtCal = BitConverter.ToSingle(data, 4);
            TempCoefficient = BitConverter.ToSingle(data, 8);
        }

        public override byte[] GetBytes()
        {
            byte[] data = new byte[DataLength];
            Array.Copy(BitConverter.GetBytes((float)BaroAtCal), 0, data, 0, 4);
            Array.Copy(BitConverter.GetBytes((float)TempAtCal), 0, data, 4, 4);
            Array.Copy(BitConverter.GetBytes((float)TempCoefficient), 0, data, 8, 4);
            return data;
        }
    }
}
