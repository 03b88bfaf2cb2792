using OBLAVIK.Melletor.Modules.Communications.Commands;

namespace OBLAVIK.Melletor.Modules.Communications.Data
{
    /// <summary>
    /// Input channel configuration, kept as the module sends it and written back
    /// unchanged by SetInputChannelInfo.
    /// </summary>
    public class InputChannel : Command
    {
        public InputChannel(byte[] data)
        {
            this.Data = data;
        }

        public byte[] ToBytes()
        {
            return this.Data;
        }
    }
}
