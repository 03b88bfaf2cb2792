/*
 * Stores a timestamp plus target, offset and slope in a 19-byte image: a two-byte year, then
 * month, day, hour, minute and second as single bytes, then the three floats at offsets 7, 11 and
 * 15.
 */
using System;
using System.Text;
using System.Xml.Serialization;

namespace OBLAVIK.Melletor.Modules.Communications.Data
{
    [XmlRoot("Default")]
    public class DefaultCalSet : CalSet
    {
        
        [XmlAttribute]
        public DateTime DateTimeSet { get; set; }

        [XmlAttribute]
        public float Target { get; set; }

        [XmlAttribute]
        public float Offset { get; set; }

        [XmlAttribute]
        public float Slope { get; set; }

        public DefaultCalSet(DateTime time, float target, float offset, float slope)
            : base()
        {
            this.DataLength = 19;
            this.Target = target;
            this.DateTimeSet = time;
            this.Offset = offset;
            this.Slope = slope;
        }

        public DefaultCalSet() : base()
        {
            this.DataLength = 19;
            // The default timestamp is the local current time, and SetData keeps it if the
            // received date bytes are invalid.
            this.DateTimeSet = DateTime.Now;
            this.Target = 0;
            this.Offset = 0;
            this.Slope = 0;
        }

        public override void SetData(byte[] data)
        {
            ushort Year = BitConverter.ToUInt16(data, 0);
            // An out-of-range part, such as a month byte of 13, makes the DateTime constructor
            // throw. The catch leaves DateTimeSet at its previous value, and the three floats are
            // still read.
            try { this.DateTimeSet = new DateTime(Year, data[2], data[3], data[4], data[5], data[6]); }
            catch (Exception) {}
            this.Target = BitConverter.ToSingle(data, 7);
            this.Offset = BitConverter.ToSingle(data, 11);
            this.Slope = BitConverter.ToSingle(data, 15);
        }

        public override byte[] GetBytes()
        {
            byte[] data = new byte[DataLength];
            // Milliseconds and DateTimeKind are not written, so a round trip through these bytes
            // keeps the time only to the second.
            Array.Copy(BitConverter.GetBytes((ushort)DateTimeSet.Year), 0, data, 0, 2);
            data[2] = (byte)DateTimeSet.Month;
            data[3] = (byte)DateTimeSet.Day;
            data[4] = (byte)DateTimeSet.Hour;
            data[5] = (byte)DateTimeSet.Minute;
            data[6] = (byte)DateTimeSet.Second;
            Array.Copy(BitConverter.GetBytes(Target), 0, data, 7, 4);
            Array.Copy(BitConverter.GetBytes(Offset), 0, data, 11, 4);
            Array.Copy(BitConverter.GetBytes(Slope), 0, data, 15, 4);
            return data;
        }
    }
}
