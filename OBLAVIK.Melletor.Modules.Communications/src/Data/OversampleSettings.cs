using OBLAVIK.Melletor.Modules.Communications.Commands;

namespace OBLAVIK.Melletor.Modules.Communications.Data
{
    /// <summary>
    /// Oversampling settings, kept as the module sends them and written back
    /// unchanged by SetOversampleSettings.
    /// </summary>
    public class OversampleSettings : Command
    {
        public OversampleSettings(byte[] data)
        {
            this.Data = data;
        }

        public byte[] ToBytes()
        {
            return this.Data;
        }
    }
}
