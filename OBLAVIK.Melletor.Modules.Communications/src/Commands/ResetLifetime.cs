/*
 * Packs a lifetime reset into 6 bytes once, in the constructor; ToBytes returns that same array.
 */
using System;
using OBLAVIK.Melletor.Modules.Communications.Data;

namespace OBLAVIK.Melletor.Modules.Communications.Commands
{
    /// <summary>
    /// Layout: device type, channel, maximum life (4, little-endian).
    /// </summary>
    public class ResetLifetime : Command
    {
        public ResetLifetime(DeviceTypeCode type, byte channel, uint maxlife)
        {
            this.Data = new byte[6];
            this.Data[0] = (byte)type;
            this.Data[1] = channel;
            // maxlife fills offsets 2 to 5; for example, 1000 (0x3E8) gives E8 03 00 00.
            Array.Copy(BitConverter.GetBytes(maxlife), 0, this.Data, 2, 4);
        }

        public byte[] ToBytes()
        {
            return this.Data;
        }
    }
}
