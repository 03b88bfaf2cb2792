using System;

namespace OBLAVIK.Melletor.Modules.Communications.Commands
{
    /// <summary>
    /// Layout: date type, year (2, little-endian), month, day, hour, minute, second; the same
    /// layout GetDates replies with.
    /// </summary>
    public class SetDates : Command
    {
        public SetDates(DateRequest dateType, DateTime value)
        {
            this.Data = new byte[8];
            this.Data[0] = (byte)dateType;
            Array.Copy(BitConverter.GetBytes((ushort)value.Year), 0, this.Data, 1, 2);
            this.Data[3] = (byte)value.Month;
            this.Data[4] = (byte)value.Day;
            this.Data[5] = (byte)value.Hour;
            this.Data[6] = (byte)value.Minute;
            this.Data[7] = (byte)value.Second;
        }

        public byte[] ToBytes()
        {
            return this.Data;
        }
    }
}
