using OBLAVIK.Melletor.Modules.Communications.Commands;

namespace OBLAVIK.Melletor.Modules.Communications.Data
{
    /// <summary>
    /// Reply to GetStatus: the first byte is the module status.
    /// </summary>
    public class Status : Command
    {
        public ModuleStatus ModuleStatus { get; set; }

        public Status(byte[] data)
        {
            this.Data = data;
            this.ModuleStatus = (ModuleStatus)data[0];
        }
    }
}
