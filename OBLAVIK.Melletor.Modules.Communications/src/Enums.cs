/*
 * Outcomes of a packet exchange, with Good at zero, and the kinds of port a connection can be made
 * through.
 */
namespace OBLAVIK.Melletor.Modules.Communications
{
    public enum PacketStatuses : int
    {
        Good = 0,
        Unintialised = 1,
        ReceiveTimeout = 2,
        TransmitError = 3,
        ChecksumMismatch = 4,
        SequenceError = 5,
        ReceiveError = 6,
        RetryFailure = 7,
        InvalidData = 8
    }

    public enum PortTypeEnum : int
    {
        NotACommPort = 0,
        CommPort = 1,
        DataQ = 2,
        Devantech = 3
    }
}
