using OBLAVIK.Melletor.Modules.Communications.Commands;

namespace OBLAVIK.Melletor.Modules.Communications.Data
{
    /// <summary>
    /// Output channel configuration, kept as the module sends it and written back
    /// unchanged by SetOutputChannelInfo.
    /// </summary>
    public class OutputChannel : Command
    {
        public OutputChannel(byte[] data)
        {
            this.Data = data;
        }

        public byte[] ToBytes()
        {
            return this.Data;
        }
    }
}
