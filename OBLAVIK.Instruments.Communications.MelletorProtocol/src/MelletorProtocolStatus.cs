/*
 * Names the status byte values a Melletor reply can carry, with Success as zero. They are static
 * readonly fields rather than constants, so they cannot be used as switch case labels.
 */
namespace OBLAVIK.Instruments.Communications.MelletorProtocol
{
    public static class MelletorProtocolStatus
    {
        public static readonly byte Success = 0;
        public static readonly byte InvalidCommandId = 1;
        public static readonly byte SizeError = 2;
        public static readonly byte CouldNotExecute = 3;
        public static readonly byte NotImplemented = 4;
        public static readonly byte AccessDenied = 5;
        public static readonly byte NoDataAvailable = 6;
        public static readonly byte InternalError = 7;
        public static readonly byte InvalidArgument = 8;
    }
}
