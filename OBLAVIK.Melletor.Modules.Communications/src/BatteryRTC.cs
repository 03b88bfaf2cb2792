/*
 * Packs a clock-setting request into 8 bytes; Command defaults to WriteRTC, so only RealTimeClock
 * needs setting.
 */
using System;
using OBLAVIK.Melletor.Modules.Communications.Commands;

namespace OBLAVIK.Melletor.Modules.Communications.Data
{
    /// <summary>
    /// Layout: command, then the clock as BatteryGeneralParams writes it: year (2 little-endian),
    /// month, day, hour, minute, second.
    /// </summary>
    public class BatteryRTC : Command
    {
        public BatteryCommand Command { get; set; } = BatteryCommand.WriteRTC;

        public DateTime RealTimeClock { get; set; }

        public byte[] ToBytes()
        {
            // Only the fields below are sent: the DateTime's Kind and its milliseconds are
            // dropped.
            this.Data = new byte[8];
            this.Data[0] = (byte)this.Command;
            // The year is cut to 16 bits and written low byte first on little-endian hardware;
            // each remaining field fits in one byte.
            Array.Copy(BitConverter.GetBytes((ushort)this.RealTimeClock.Year), 0, this.Data, 1, 2);
            this.Data[3] = (byte)this.RealTimeClock.Month;
            this.Data[4] = (byte)this.RealTimeClock.Day;
            this.Data[5] = (byte)this.RealTimeClock.Hour;
            this.Data[6] = (byte)this.RealTimeClock.Minute;
            this.Data[7] = (byte)this.RealTimeClock.Second;
            return this.Data;
        }
    }
}
