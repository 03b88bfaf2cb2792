using OBLAVIK.Melletor.Modules.Communications.Commands;

namespace OBLAVIK.Melletor.Modules.Communications.Data
{
    /// <summary>
    /// The module's protocol version, as the module sends it.
    /// </summary>
    public class ProtocolVersion : Command
    {
        public ProtocolVersion(byte[] data)
        {
            this.Data = data;
        }
    }
}
