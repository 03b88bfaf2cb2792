/*
 * Stores a timestamp, primary and auxiliary offsets and four compensation values in a 31-byte
 * image: a two-byte year, single bytes for month, day, hour, minute and second, then six four-byte
 * floats at offsets 7, 11, 15, 19, 23 and 27. SetData and GetBytes use the same offsets, so a
 * value read by one is written back at the same place by the other. In XML each property is an
 * attribute of a SeriesA5F element.
 */
using System;
using System.Text;
using System.Xml.Serialization;

namespace OBLAVIK.Melletor.Modules.Communications.Data
{
    [XmlRoot("SeriesA5F")]
    public class Series5CalSet : CalSet
    {
        /// <summary>
        /// Construct a Series5CalSet from known good values.
        /// </summary>
        /// <param name="time">Creation/Calibration time.</param>
        /// <param name="primaryOffset">Value change at zero gas.</param>
        /// <param name="auxiliaryOffset">Temperature compensation A/D offset.</param>
        public Series5CalSet(DateTime time, float primaryOffset, float auxiliaryOffset,
            float CompA, float CompB, float CompC, float CompD)
            : base()
        {
            // 31 bytes is 7 header bytes plus six 4-byte floats; GetBytes sizes its buffer from
            // this value.
            this.DataLength = 31;
            this.DateTimeSet = time;
            this.PrimaryOffset = primaryOffset;
            this.AuxiliaryOffset = auxiliaryOffset;
            this.CompCellA = CompA;
            this.CompCellB = CompB;
            this.CompCellC = CompC;
            this.CompCellD = CompD;
        }

        public Series5CalSet()
            : base()
        {
            this.DataLength = 31;
            // Defaults to the local current time, which SetData keeps if the received date is
            // invalid.
            this.DateTimeSet = DateTime.Now;
            this.PrimaryOffset = 0;
            this.AuxiliaryOffset = 0;
            this.CompCellA = 0;
            this.CompCellB = 0;
            this.CompCellC = 0;
            this.CompCellD = 0;
        }

        [XmlAttribute]
        public DateTime DateTimeSet { get; set; }

        [XmlAttribute]
        public float PrimaryOffset { get; set; }

        [XmlAttribute]
        public float AuxiliaryOffset { get; set; }

        [XmlAttribute]
        public float CompCellA { get; set; }

        [XmlAttribute]
        public float CompCellB { get; set; }

        [XmlAttribute]
        public float CompCellC { get; set; }

        [XmlAttribute]
        public float CompCellD { get; set; }

        /// <summary>
        /// Needs at least 31 bytes with no length check; a shorter array makes a BitConverter read
        /// throw.
        /// </summary>
        public override void SetData(byte[] data)
        {
            ushort Year = BitConverter.ToUInt16(data, 0);
            try
            {
                // Invalid date parts, such as a day byte of 0, make the DateTime constructor
                // throw. The empty catch swallows this and keeps the previous timestamp, while the
                // six floats are still read.
                this.DateTimeSet = new DateTime(
                    Year, data[2], data[3], data[4], data[5], data[6]);
            }
            catch { }
            this.PrimaryOffset = BitConverter.ToSingle(data, 7);
            this.AuxiliaryOffset = BitConverter.ToSingle(data, 11);
            this.CompCellA = BitConverter.ToSingle(data, 15);
            this.CompCellB = BitConverter.ToSingle(data, 19);
            this.CompCellC = BitConverter.ToSingle(data, 23);
            this.CompCellD = BitConverter.ToSingle(data, 27);
        }

        public override byte[] GetBytes()
        {
            byte[] data = new byte[DataLength];
            // Sub-second precision and DateTimeKind are dropped, so the timestamp round-trips only
            // to whole seconds.
            Array.Copy(BitConverter.GetBytes((ushort)DateTimeSet.Year), 0, data, 0, 2);
            data[2] = (byte)DateTimeSet.Month;
            data[3] = (byte)DateTimeSet.Day;
            data[4] = (byte)DateTimeSet.Hour;
            data[5] = (byte)DateTimeSet.Minute;
            data[6] = (byte)DateTimeSet.Second;
            Array.Copy(BitConverter.GetBytes(this.PrimaryOffset), 0, data, 7, 4);
            Array.Copy(BitConverter.GetBytes(this.AuxiliaryOffset), 0, data, 11, 4);
            Array.Copy(BitConverter.GetBytes(this.CompCellA), 0, data, 15, 4);
            Array.Copy(BitConverter.GetBytes(this.CompCellB), 0, data, 19, 4);
            Array.Copy(BitConverter.GetBytes(this.CompCellC), 0, data, 23, 4);
            Array.Copy(BitConverter.GetBytes(this.CompCellD), 0, data, 27, 4);
            return data;
        }
    }
}
