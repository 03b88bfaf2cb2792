using System;
using System.Collections.Generic;
using OBLAVIK.Melletor.Modules.Communications.Data;

namespace OBLAVIK.Melletor.Modules.Communications.Commands
{
    /// <summary>
    /// Layout: channel, flags, channel status, then the readings as 4-byte floats in the order
    /// given; the same layout GetReading replies with.
    /// </summary>
    public class SetReading : Command
    {
        public SetReading(byte channel, ReadingType flags, byte status, List<float> readings)
        {
            this.Data = new byte[3 + 4 * readings.Count];
            this.Data[0] = channel;
            this.Data[1] = (byte)flags;
            this.Data[2] = status;
            for (int i = 0; i < readings.Count; i++)
            {
                Array.Copy(BitConverter.GetBytes(readings[i]), 0, this.Data, 3 + 4 * i, 4);
            }
        }

        public byte[] ToBytes()
        {
            return this.Data;
        }
    }
}
