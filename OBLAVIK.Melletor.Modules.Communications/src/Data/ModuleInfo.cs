using System.Text;
using OBLAVIK.Melletor.Modules.Communications.Commands;

namespace OBLAVIK.Melletor.Modules.Communications.Data
{
    /// <summary>
    /// Reply to GetModuleInfo, laid out as SetModuleInfo writes it: module type, then serial and
    /// part numbers of SetModuleInfo.TextLength ASCII bytes each, NUL-padded.
    /// </summary>
    public class ModuleInfo : Command
    {
        public ModuleType ModuleType { get; set; }

        public string SerialNumber { get; set; }

        public string PartNumber { get; set; }

        public ModuleInfo(byte[] data)
        {
            this.Data = data;
            this.ModuleType = (ModuleType)data[0];
            this.SerialNumber = Encoding.ASCII.GetString(data, 1, SetModuleInfo.TextLength).TrimEnd('\0');
            this.PartNumber = Encoding.ASCII.GetString(data, 1 + SetModuleInfo.TextLength, SetModuleInfo.TextLength).TrimEnd('\0');
        }
    }
}
