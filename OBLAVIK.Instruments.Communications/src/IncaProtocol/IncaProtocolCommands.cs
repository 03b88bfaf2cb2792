
/*
 * Declares an empty command class whose only member is a parameterless constructor.
 */
namespace OBLAVIK.Instruments.Communications.IncaProtocol
{
    public class IncaProtocolCommands
    {

        public IncaProtocolCommands()
        {
        }
    }
}
