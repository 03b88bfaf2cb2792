using System;
using System.Text;
using OBLAVIK.Melletor.Modules.Communications.Data;

namespace OBLAVIK.Melletor.Modules.Communications.Commands
{
    /// <summary>
    /// Layout: module type, then serial and part numbers as ASCII, each NUL-padded or cut to
    /// TextLength bytes; the same layout GetModuleInfo replies with.
    /// </summary>
    public class SetModuleInfo : Command
    {
        public const int TextLength = 16;

        public SetModuleInfo(ModuleType moduleType, string serial, string pn)
        {
            this.Data = new byte[1 + 2 * TextLength];
            this.Data[0] = (byte)moduleType;
            Array.Copy(Encoding.ASCII.GetBytes(serial.PadRight(TextLength, '\0')), 0, this.Data, 1, TextLength);
            Array.Copy(Encoding.ASCII.GetBytes(pn.PadRight(TextLength, '\0')), 0, this.Data, 1 + TextLength, TextLength);
        }

        public byte[] ToBytes()
        {
            return this.Data;
        }
    }
}
