/*
 * Exception for INCA protocol failures. The message-only form passes zero as both the error code
 * and the command.
 */
namespace OBLAVIK.Instruments.Communications.IncaProtocol
{
    public class IncaCommunicationsException : InstrumentCommunicationsException
    {
        public IncaCommunicationsException(int errorCode, byte command, string message="")
            : base(errorCode, command, message)
        {
        }

        public IncaCommunicationsException(string message="")
            : base(0, 0, message)
        {
        }

    }
}
