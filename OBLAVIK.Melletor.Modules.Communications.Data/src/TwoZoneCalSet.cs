/*
 * Stores a timestamp with target, low and high offsets, low and high slopes and a high trigger in
 * a 31-byte image. The image is a two-byte year, single bytes for month through second, then
 * floats Target at 7, Offset at 11, OffsetHigh at 15, Slope at 19, SlopeHigh at 23 and HighTrigger
 * at 27. SetData and GetBytes share this layout, and the constructor takes its arguments in the
 * same order.
 */
using System;
using System.Text;
using System.Xml.Serialization;

namespace OBLAVIK.Melletor.Modules.Communications.Data
{
    [XmlRoot("TwoZone")]
    public class TwoZoneCalSet : CalSet
    {
        public TwoZoneCalSet(DateTime time, float target, float offset, float offsetH,
            float slope, float slopeH, float HT)
            : base()
        {
            // 31 bytes is 7 header bytes plus six 4-byte floats, the same size as a Series5CalSet
            // image, so length alone does not tell the two apart.
            this.DataLength = 31;
            this.DateTimeSet = time;
            this.Target = target;
            this.Offset = offset;
            this.OffsetHigh = offsetH;
            this.Slope = slope;
            this.SlopeHigh = slopeH;
            this.HighTrigger = HT;
        }

        public TwoZoneCalSet()
            : base()
        {
            this.DataLength = 31;
            // Local current time by default, which SetData keeps if the received date bytes are
            // invalid.
            this.DateTimeSet = DateTime.Now;
            this.Target = 0;
            this.Offset = 0;
            this.OffsetHigh = 0;
            this.Slope = 0;
            this.SlopeHigh = 0;
            this.HighTrigger = 0;
        }

        [XmlAttribute]
        public DateTime DateTimeSet { get; set; }
        [XmlAttribute]
        public float Target { get; set; }
        [XmlAttribute]
        public float Offset { get; set; }
        [XmlAttribute]
        public float OffsetHigh { get; set; }
        [XmlAttribute]
        public float Slope { get; set; }
        [XmlAttribute]
        public float SlopeHigh { get; set; }
        [XmlAttribute]
        public float HighTrigger { get; set; }

        /// <summary>
        /// Requires at least 31 bytes. The year is read in host byte order; for example, bytes 0x02
        /// 0x01 on a little-endian host read as 0x0102 = 258.
        /// </summary>
        public override void SetData(byte[] data)
        {
            ushort Year = BitConverter.ToUInt16(data, 0);
            try
            {
                this.DateTimeSet = new DateTime(
                    Year, data[2], data[3], data[4], data[5], data[6]);
            }
            catch { }
            this.Target = BitConverter.ToSingle(data, 7);
            this.Offset = BitConverter.ToSingle(data, 11);
            this.OffsetHigh = BitConverter.ToSingle(data, 15);
            this.Slope = BitConverter.ToSingle(data, 19);
            this.SlopeHigh = BitConverter.ToSingle(data, 23);
            this.HighTrigger = BitConverter.ToSingle(data, 27);
        }

        public override byte[] GetBytes()
        {
            byte[] data = new byte[DataLength];
            // Only whole seconds are encoded; milliseconds and DateTimeKind are lost in the round
            // trip.
            Array.Copy(BitConverter.GetBytes((ushort)DateTimeSet.Year), 0, data, 0, 2);
            data[2] = (byte)DateTimeSet.Month;
            data[3] = (byte)DateTimeSet.Day;
            data[4] = (byte)DateTimeSet.Hour;
            data[5] = (byte)DateTimeSet.Minute;
            data[6] = (byte)DateTimeSet.Second;
            Array.Copy(BitConverter.GetBytes(this.Target), 0, data, 7, 4);
            Array.Copy(BitConverter.GetBytes(this.Offset), 0, data, 11, 4);
            Array.Copy(BitConverter.GetBytes(this.OffsetHigh), 0, data, 15, 4);
            Array.Copy(BitConverter.GetBytes(this.Slope), 0, data, 19, 4);
            Array.Copy(BitConverter.GetBytes(this.SlopeHigh), 0, data, 23, 4);
            Array.Copy(BitConverter.GetBytes(this.HighTrigger), 0, data, 27, 4);
            return data;
        }
    }
}
