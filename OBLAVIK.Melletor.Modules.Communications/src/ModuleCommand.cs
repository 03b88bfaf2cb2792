using OBLAVIK.Melletor.Modules.Communications.Commands;

namespace OBLAVIK.Melletor.Modules.Communications
{
    /// <summary>
    /// One request to a module: the command code and its payload (null for none).
    /// </summary>
    public class ModuleCommand
    {
        public CommandCode Code { get; set; }

        public byte[] Payload { get; set; }

        public ModuleCommand(CommandCode code, byte[] payload)
        {
            this.Code = code;
            this.Payload = payload;
        }
    }
}
