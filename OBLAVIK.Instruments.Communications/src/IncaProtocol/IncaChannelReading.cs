/*
 * Decodes a channel's reading block into three values, each with a status. The block is read as
 * three little-endian 16-bit words. Each word is checked against reserved values that mark error,
 * no data, over range and under range. Two of the words are then scaled by the channel's scale
 * factor.
 */
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using System;
using System.Collections.Generic;
using System.IO;

namespace OBLAVIK.Instruments.Communications.IncaProtocol
{
    public class IncaChannelReading
    {
        public const ushort Error_UInt16 = 65532;
        public const ushort UnderRange_UInt16 = 65533;
        public const ushort OverRange_UInt16 = 65534;
        public const ushort NoData_UInt16 = 65535;
        public const short Error_Int16 = -32767;
        public const short UnderRange_Int16 = -32766;
        public const short OverRange_Int16 = 32767;
        public const short NoData_Int16 = -32768;

        public Dictionary<ChannelReadingTypes, ChannelValue> Values { get; set; }
        public IncaChannel Channel { get; set; }

        public IncaChannelReading(IncaChannel channel, byte[] sourceData)
        {
            this.Channel = channel;

            // sourceData needs at least 6 bytes, or BinaryReader throws EndOfStreamException.
            BinaryReader reader = new BinaryReader(new MemoryStream(sourceData));

            ushort instantValue = reader.ReadUInt16();
            ushort instantDelayed = reader.ReadUInt16();
            ushort smoothedValue = reader.ReadUInt16();

            this.Values = new Dictionary<ChannelReadingTypes, ChannelValue>();
            // The first word is stored without scaling. The third word goes to Filtered and the
            // second to UserLinear, and both of those are scaled.
            this.Values[ChannelReadingTypes.PeakMax] = DecodeUInt16Reading(instantValue, null);
            this.Values[ChannelReadingTypes.Filtered] = DecodeUInt16Reading(smoothedValue, channel.ScaleFactor);
            this.Values[ChannelReadingTypes.UserLinear] = DecodeUInt16Reading(instantDelayed, channel.ScaleFactor);
        }

        ChannelValue DecodeUInt16Reading(ushort int16reading, sbyte? scaleFactor)
        {
            ChannelValue value = new ChannelValue();
            if (int16reading == Error_UInt16)
            {
                value.Status = ReadingStatus.Error;
            }
            else if (int16reading == NoData_UInt16)
            {
                value.Status = ReadingStatus.NoData;
            }
            else if (int16reading == OverRange_UInt16)
            {
                value.Status = ReadingStatus.OverRange;
            }
            else if (int16reading == UnderRange_UInt16)
            {
                value.Status = ReadingStatus.UnderRange;
            }
            else
            {
                value.Status = ReadingStatus.Good;
            }


            // Divides by ten to the power of the scale factor, in float precision: 1234 with
            // factor 2 gives 12.34, and with factor -1 gives 12340. Number is set even for
            // reserved status values, so 65535 with factor 1 gives 6553.5; check Status before
            // using Number.
            if (scaleFactor.HasValue)
            {
                value.Number = (double)((float)int16reading / (float)Math.Pow(10, scaleFactor.Value));
            }
            else
            {
                value.Number = (double)int16reading;
            }

            return value;
        }
    }
}
