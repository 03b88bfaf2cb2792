namespace OBLAVIK.Instruments.Communications
{
    /// <summary>
    /// Used to convert between raw bytes from instrument into strongly typed values
    /// </summary>
    public enum CommunicationDataTypes
    {
        //System.TypeCode.Empty 
        /// <summary>
        /// No value
        /// </summary>
        Empty = 0,  //0x0000,

        //
        // Summary:
        //     A Boolean value (System.Boolean).
        Boolean = 3, //0x0003,

        //
        // Summary:
        //     A Unicode character (System.Char).
        Char = 4,// 0x0004,

        //
        // Summary:
        //     A signed byte (System.SByte).
        SByte = 5, // 0x0005,

        //
        // Summary:
        //     An unsigned byte (System.Byte).
        Byte = 6, // 0x0006,

        //
        // Summary:
        //     A 16-bit signed integer (System.Int16).
        Int16 = 7, // 0x0007,

        //
        // Summary:
        //     A 16-bit unsigned integer (System.UInt16).
        UInt16 = 8, // 0x0008,

        //
        // Summary:
        //     A 32-bit signed integer (System.Int32).
        Int32 = 9, // 0x0009,

        //
        // Summary:
        //     A 32-bit unsigned integer (System.UInt32).
        UInt32 = 10, // 0x000a,

        //
        // Summary:
        //     A 64-bit signed integer (System.Int64).
        Int64 = 11, // 0x000b,

        //
        // Summary:
        //     A 64-bit unsigned integer (System.UInt64).
        UInt64 = 12, // 0x000c,

        //
        // Summary:
        //     A single-precision floating point number (System.Single).
        Single = 13, // 0x000d,

        //
        // Summary:
        //     A double-precision floating point number (System.Double).
        Double = 14, //0x000e,


        //
        // Summary:
        //     A System.DateTime value.
        DateTime = 16, // 0x0010,


        //
        // Summary:
        //     A character string (System.String).
        String = 18, // 0x0012,


        //
        // Summary:
        //     A 16-bit Big Endian signed integer (System.Int16).
        BEInt16 = 100, // 0x0064,

        //
        // Summary:
        //     A 16-bit Big Endian unsigned integer (System.UInt16).
        BEUInt16 = 101, // 0x0065,

        //
        // Summary:
        //     A 32-bit Big Endian signed integer (System.Int32).
        BEInt32 = 102, // 0x0066,

        //
        // Summary:
        //     A 32-bit Big Endian unsigned integer (System.UInt32).
        BEUInt32 = 103, // 0x0067,

        //
        // Summary:
        //     A 64-bit Big Endian signed integer (System.Int64).
        BEInt64 = 104, // 0x0068,

        //
        // Summary:
        //     A 64-bit Big Endian unsigned integer (System.UInt64).
        BEUInt64 = 105, // 0x0069,

        //
        // Summary:
        //     A Big Endian single-precision floating point number (System.Single).
        BESingle = 106, // 0x006a,

        //
        // Summary:
        //     A Big Endian double-precision floating point number (System.Double).
        BEDouble = 107, // 0x006b,

        //
        // Summary:
        //     A NULL terminated ANSI/ASCII string (System.String).
        AnsiStringNullTerminated = 108, // 0x006c,

        //
        // Summary:
        //     A NULL terminated Unicode/UTF-16 string (System.String).
        UnicodeStringNullTerminated = 109, // 0x006d,

        //
        // Summary:
        //     A fixed length, ANSI/ASCII string (System.String).
        FixedLengthAnsiString = 110, // 0x006e,

        //
        // Summary:
        //     A fixed length, Unicode/UTF-16 string (System.String).
        FixedLengthUnicodeString = 111, // 0x006f,

        //
        // Summary:
        //     An ANSI/ASCII string with a length prefix (System.String).
        LengthPrefixAnsiString = 112, // 0x0070,

        //
        // Summary:
        //     A Unicode/UTF-16 string with a length prefix (System.String).
        LengthPrefixUnicodeString = 113, // 0x0071,

        //
        // Summary:
        //     A 3 byte signed integer representing days since 30 Dec 1899 (@see TimeDateDMY1998).
        TimeDateDMY1998 = 114, // 0x0072,

        //
        // Summary:
        //     A 3 byte signed integer representing days since 30 Dec 1899 (@see TimeDateMDY1998).
        TimeDateMDY1998 = 115, // 0x0073,

        //
        // Summary:
        //    A 3 byte signed integer representing SG/INCA DateTime format - number of seconds since 01/01/2010.
        DateTimeInca = 116, // 0x0074,

        //
        // Summary:
        //     A byte array type
        ByteArray = 117, // 0x0075


        //
        // Summary:
        //     Not an actual communication type, but placed here to avoid collision with the underlying type value
        NoMatchingType = 0xFFFF,

        // Summary: Not an actual communication type, but placed here to avoid collision with the underlying type value
        DateTimeSecondsSince1970Low = NoMatchingType + 1,

        // Summary: Not an actual communication type, but placed here to avoid collision with the underlying type value
        DateTimeSecondsSince1970High = NoMatchingType + 2,
    };
}
