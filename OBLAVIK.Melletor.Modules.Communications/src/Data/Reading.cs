using System;
using OBLAVIK.Melletor.Modules.Communications.Commands;

namespace OBLAVIK.Melletor.Modules.Communications.Data
{
    /// <summary>
    /// Reply to GetReading, laid out as SetReading writes it: channel, flags, channel status, then
    /// one float for each value the flags name, in the order ModuleCommands.SetReadingAsync adds
    /// them (ADC only when both LinA and ADC are set).
    /// </summary>
    public class Reading : Command
    {
        public ChannelStatus ChannelStatus { get; set; }
        public float LinU { get; set; }
        public float LinF { get; set; }
        public float ADC { get; set; }
        public float Filtered { get; set; }
        public float Min { get; set; }
        public float Max { get; set; }

        public Reading(byte[] data)
        {
            this.Data = data;
            ReadingType flags = (ReadingType)data[1];
            this.ChannelStatus = new ChannelStatus { ByteValue = data[2] };
            int i = 3;
            if ((flags & ReadingType.LinU) != 0) { this.LinU = BitConverter.ToSingle(data, i); i += 4; }
            if ((flags & ReadingType.LinF) != 0) { this.LinF = BitConverter.ToSingle(data, i); i += 4; }
            if ((flags & ReadingType.LinA) != 0 && (flags & ReadingType.ADC) != 0) { this.ADC = BitConverter.ToSingle(data, i); i += 4; }
            if ((flags & ReadingType.FilteredADC) != 0) { this.Filtered = BitConverter.ToSingle(data, i); i += 4; }
            if ((flags & ReadingType.Min) != 0) { this.Min = BitConverter.ToSingle(data, i); i += 4; }
            if ((flags & ReadingType.Max) != 0) { this.Max = BitConverter.ToSingle(data, i); }
        }
    }

    /// <summary>
    /// The channel status byte of a reading (a ChnStat value).
    /// </summary>
    public class ChannelStatus
    {
        public byte ByteValue { get; set; }
    }
}
