using System;
using OBLAVIK.Melletor.Modules.Communications.Commands;

namespace OBLAVIK.Melletor.Modules.Communications.Data
{
    /// <summary>
    /// Payload of ReadModuleMemory: start address (4), then the number of bytes (2), both
    /// little-endian.
    /// </summary>
    public class ReadMemoryRequest : Command
    {
        public ReadMemoryRequest(uint address, ushort bytes)
        {
            this.Data = new byte[6];
            Array.Copy(BitConverter.GetBytes(address), 0, this.Data, 0, 4);
            Array.Copy(BitConverter.GetBytes(bytes), 0, this.Data, 4, 2);
        }

        public byte[] ToBytes()
        {
            return this.Data;
        }
    }
}
