using OBLAVIK.Instruments.Communications.IncaProtocol.Commands;

namespace OBLAVIK.Instruments.Communications.IncaProtocol
{
    public class IncaProtocolCommands
    {

        public IncaProtocolCommands()
        {
        }
    }
}
