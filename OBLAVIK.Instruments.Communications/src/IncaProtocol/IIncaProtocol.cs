/*
 * Internal contract to connect, disconnect and execute one command with a payload.
 */
namespace OBLAVIK.Instruments.Communications.IncaProtocol
{
    interface IIncaProtocol
    {
        bool Connect();
        void Disconnect();
        INCAResponse ExecuteCommand(CommandCode code, byte[] payload);
    }
}
