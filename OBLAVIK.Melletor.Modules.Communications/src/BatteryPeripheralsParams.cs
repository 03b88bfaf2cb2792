/*
 * Builds and parses the battery-peripherals payload in the same 13-byte layout as BatteryParams:
 * the byte-array constructor decodes a reply and ToBytes packs the properties.
 */
using System;
using OBLAVIK.Melletor.Modules.Communications.Commands;

namespace OBLAVIK.Melletor.Modules.Communications.Data
{
    /// <summary>
    /// Layout: command, draw threshold, consumption, sleep mode, each value 4 bytes
    /// little-endian, 13 bytes in all.
    /// </summary>
    public class BatteryPeripheralsParams : Command
    {
        public BatteryCommand Command { get; set; }

        public uint DrawTreshold { get; set; }

        public uint Consumption { get; set; }

        public uint SleepMode { get; set; }

        /// <summary>
        /// Leaves Command at BatteryCommand's zero value, so callers set it before calling ToBytes.
        /// </summary>
        public BatteryPeripheralsParams()
        {
        }

        /// <summary>
        /// Reads offsets 0, 1, 5 and 9, so data needs at least 13 bytes or BitConverter throws.
        /// </summary>
        public BatteryPeripheralsParams(byte[] data)
        {
            this.Data = data;
            this.Command = (BatteryCommand)data[0];
            this.DrawTreshold = BitConverter.ToUInt32(data, 1);
            this.Consumption = BitConverter.ToUInt32(data, 5);
            this.SleepMode = BitConverter.ToUInt32(data, 9);
        }

        public byte[] ToBytes()
        {
            // Each call allocates a new array and points Data at it.
            this.Data = new byte[13];
            this.Data[0] = (byte)this.Command;
            Array.Copy(BitConverter.GetBytes(this.DrawTreshold), 0, this.Data, 1, 4);
            Array.Copy(BitConverter.GetBytes(this.Consumption), 0, this.Data, 5, 4);
            Array.Copy(BitConverter.GetBytes(this.SleepMode), 0, this.Data, 9, 4);
            return this.Data;
        }
    }
}
