using System;

namespace OBLAVIK.Melletor.Modules.Communications.Commands
{
    /// <summary>
    /// Layout: block number (2), block size (2), then the block's bytes.
    /// </summary>
    public class WriteFlash : Command
    {
        public WriteFlash(ushort blockNumber, ushort blockSize, byte[] data)
        {
            this.Data = new byte[4 + data.Length];
            Array.Copy(BitConverter.GetBytes(blockNumber), 0, this.Data, 0, 2);
            Array.Copy(BitConverter.GetBytes(blockSize), 0, this.Data, 2, 2);
            data.CopyTo(this.Data, 4);
        }
    }
}
