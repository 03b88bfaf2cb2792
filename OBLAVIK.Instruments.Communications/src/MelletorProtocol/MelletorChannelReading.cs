/*
 * Converts one MelletorReading into the shared channel-reading shape. It stamps the reading with
 * the current UTC time and takes a quality code from the reading's status byte. It collects one
 * value per requested reading type, and the first of those also becomes the single, double and
 * raw-bit value.
 */
using System;
using OBLAVIK.Instruments.Communications.MelletorProtocol.Data;
using OBLAVIK.Melletor.GasAnalyserManager.Data;

namespace OBLAVIK.Instruments.Communications.MelletorProtocol
{
    /// <summary>
    /// A live reading of one channel as the Melletor gives it: the values of each reading type
    /// asked for (in Values, keyed by type) and the first of them as the reading's value.
    /// </summary>
    public class MelletorChannelReading : ChannelReading
    {
        public MelletorChannelReading() { }

        public MelletorChannelReading(MelletorReading reading, ChannelReadingTypes readingTypes)
        {
            ChannelId = reading.Id;
            ReadingType = (byte)readingTypes;
            // Quality comes from bits 1 to 3 of Status. For example, status 0x0B is 1011 in
            // binary; shifting right by one gives 101, and masking gives 5.
            Quality = (ReadingStatus)((reading.Status >> 1) & 0x07);
            // This is the time the object is built on the host, not a time reported by the
            // instrument.
            EpochReading = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            foreach (ChannelReadingTypes type in Enum.GetValues(typeof(ChannelReadingTypes)))
            {
                // Any flag not set is skipped. An enum member equal to 0 is always skipped too,
                // because ANDing with 0 gives 0.
                if ((readingTypes & type) == 0)
                    continue;
                // A type that matches none of the named cases falls through to Maximum.
                float value = type == ChannelReadingTypes.UserLinear ? reading.LinU
                    : type == ChannelReadingTypes.FactoryLinear ? reading.LinF
                    : type == ChannelReadingTypes.AgentLinear ? reading.LinA
                    : type == ChannelReadingTypes.Raw ? reading.Raw
                    : type == ChannelReadingTypes.Filtered ? reading.Filtered
                    : type == ChannelReadingTypes.PeakMin ? reading.Minimum
                    : reading.Maximum;
                // Enum.GetValues lists members in ascending numeric order, so the lowest set flag
                // supplies SingleValue, DoubleValue and SignedBits.
                if (Values.Count == 0)
                {
                    SingleValue = value;
                    DoubleValue = value;
                    // SignedBits holds the IEEE single-precision bit pattern. For example, 1.0f
                    // gives 0x3F800000, which is 1065353216.
                    SignedBits = BitConverter.SingleToInt32Bits(value);
                }
                // The indexer assignment overwrites any earlier entry for the same type rather
                // than adding a duplicate.
                Values[type] = new ChannelValue { Number = value, Status = Quality };
            }
        }

        /// <summary>The channel code; the same as Id.</summary>
        public int ChannelId
        {
            get { return Id; }
            set { Id = value; }
        }

        public double DoubleValue { get; set; }
        public float SingleValue { get; set; }
        public int SignedBits { get; set; }
        public byte ReadingType { get; set; }
        public long EpochReading { get; set; }
        public int SamplePointID { get; set; }
        public int TimeIntervalID { get; set; }
        public ReadingStatus Quality { get; set; }

        public double ConvertedValue { get; set; }
        public UomTypes ConvertedValueUOM_TYPE { get; set; }
        public int ConvertedValueUOMId { get; set; }
        public double RawValue { get; set; }
        public int RawIntervalCount { get; set; }
        public int IntervalSeconds { get; set; }
        public ReadingStatus ReadingQuality { get; set; }
    }
}
