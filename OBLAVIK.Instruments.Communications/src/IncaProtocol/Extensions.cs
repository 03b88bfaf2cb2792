/*
 * Maps the data type a channel reports to the type used to decode its values on the communications
 * side. Several channel types share one target type. An unknown value gives NoMatchingType instead
 * of an exception, so callers must check for that result.
 */
namespace OBLAVIK.Instruments.Communications.IncaProtocol
{
    internal static class Extensions
    {
        public static CommunicationDataTypes ConvertToCommunicationsDataType(this ChannelDataTypes value)
        {
            switch (value)
            {
                case ChannelDataTypes.BYTEARRAY:
                    return CommunicationDataTypes.ByteArray;
                // INCA date-times get their own target type instead of a general date type.
                case ChannelDataTypes.DATETIME:
                    return CommunicationDataTypes.DateTimeInca;
                case ChannelDataTypes.DOUBLE:
                    return CommunicationDataTypes.Double;
                // 8-bit enums travel as plain unsigned bytes, the same as UINT8.
                case ChannelDataTypes.ENUM8BIT:
                    return CommunicationDataTypes.Byte;
                case ChannelDataTypes.FLOAT:
                    return CommunicationDataTypes.Single;
                case ChannelDataTypes.INT16:
                    return CommunicationDataTypes.Int16;
                case ChannelDataTypes.INT32:
                    return CommunicationDataTypes.Int32;
                case ChannelDataTypes.INT8:
                    return CommunicationDataTypes.SByte;
                // Plain STRING is treated as fixed length, like STRING_FIXED_LEN. Only
                // STRING_MAX_LEN maps to a zero-terminated string.
                case ChannelDataTypes.STRING:
                    return CommunicationDataTypes.FixedLengthAnsiString;
                case ChannelDataTypes.STRING_FIXED_LEN:
                    return CommunicationDataTypes.FixedLengthAnsiString;
                case ChannelDataTypes.STRING_MAX_LEN:
                    return CommunicationDataTypes.AnsiStringNullTerminated;
                case ChannelDataTypes.UINT16:
                    return CommunicationDataTypes.UInt16;
                case ChannelDataTypes.UINT32:
                    return CommunicationDataTypes.UInt32;
                case ChannelDataTypes.UINT8:
                    return CommunicationDataTypes.Byte;
                default:
                    return CommunicationDataTypes.NoMatchingType;
            }
        }
    }
}
