using System;

namespace OBLAVIK.Melletor.Modules.Communications.Commands
{
    /// <summary>
    /// Layout: CRC-32 of the whole image (4), then the number of blocks to follow (2), both
    /// little-endian.
    /// </summary>
    public class BeginFirmwareUpdate : Command
    {
        public BeginFirmwareUpdate(uint crc, ushort expectedBlockQty)
        {
            this.Data = new byte[6];
            Array.Copy(BitConverter.GetBytes(crc), 0, this.Data, 0, 4);
            Array.Copy(BitConverter.GetBytes(expectedBlockQty), 0, this.Data, 4, 2);
        }

        public byte[] ToBytes()
        {
            return this.Data;
        }
    }
}
