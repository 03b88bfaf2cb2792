/*
 * Builds and parses the battery-parameter payload. The parameterless constructor prepares a write
 * request, the byte-array constructor decodes a reply, and ToBytes packs the current properties.
 */
using System;
using OBLAVIK.Melletor.Modules.Communications.Commands;

namespace OBLAVIK.Melletor.Modules.Communications.Data
{
    /// <summary>
    /// Layout: command, capacity, charge voltage threshold, discharge voltage threshold, each
    /// value 4 bytes little-endian, 13 bytes in all.
    /// </summary>
    public class BatteryParams : Command
    {
        public BatteryCommand Command { get; set; }

        public uint Capacity { get; set; }

        public uint ChargeVThreshold { get; set; }

        public uint DischargeVThreshold { get; set; }

        public BatteryParams()
        {
            // Because the command defaults to a write, a caller only sets the three values before
            // calling ToBytes.
            this.Command = BatteryCommand.WriteBatteryParameters;
        }

        /// <summary>
        /// data needs at least 13 bytes, or BitConverter throws; Data keeps the caller's array
        /// itself.
        /// </summary>
        public BatteryParams(byte[] data)
        {
            this.Data = data;
            this.Command = (BatteryCommand)data[0];
            this.Capacity = BitConverter.ToUInt32(data, 1);
            this.ChargeVThreshold = BitConverter.ToUInt32(data, 5);
            this.DischargeVThreshold = BitConverter.ToUInt32(data, 9);
        }

        public byte[] ToBytes()
        {
            this.Data = new byte[13];
            this.Data[0] = (byte)this.Command;
            // Capacity 2000 (0x7D0) becomes D0 07 00 00 at offsets 1 to 4 on a little-endian
            // machine.
            Array.Copy(BitConverter.GetBytes(this.Capacity), 0, this.Data, 1, 4);
            Array.Copy(BitConverter.GetBytes(this.ChargeVThreshold), 0, this.Data, 5, 4);
            Array.Copy(BitConverter.GetBytes(this.DischargeVThreshold), 0, this.Data, 9, 4);
            return this.Data;
        }
    }
}
