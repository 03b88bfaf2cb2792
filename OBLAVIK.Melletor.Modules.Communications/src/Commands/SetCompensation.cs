/*
 * Packs a compensation value into 5 bytes at construction; ToBytes returns that array.
 */
using System;

namespace OBLAVIK.Melletor.Modules.Communications.Commands
{
    /// <summary>
    /// Layout: index, value (4-byte float).
    /// </summary>
    public class SetCompensation : Command
    {
        public SetCompensation(byte index, float value)
        {
            this.Data = new byte[5];
            this.Data[0] = index;
            // Writes the float's four IEEE 754 bytes, so 1.0f becomes 00 00 80 3F.
            Array.Copy(BitConverter.GetBytes(value), 0, this.Data, 1, 4);
        }

        public byte[] ToBytes()
        {
            return this.Data;
        }
    }
}
