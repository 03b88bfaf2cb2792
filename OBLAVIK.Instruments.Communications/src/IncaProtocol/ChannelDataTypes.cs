namespace OBLAVIK.Instruments.Communications.IncaProtocol
{
    /// <summary>
    /// Wire type codes: the high nibble groups the family, 0x0x unsigned, 0x1x float, 0x2x signed,
    /// 0x4x special, 0x8x strings.
    /// </summary>
    public enum ChannelDataTypes
    {
        /// <summary>
        /// 8 Bit usigned integer 
        /// </summary>
        UINT8   = 0x00,
        
        /// <summary>
        /// 16 Bit usigned integer 
        /// </summary>
        UINT16  = 0x01,

        /// <summary>
        /// 32 Bit usigned integer 
        /// </summary>
        UINT32  = 0x02,

        /// <summary>
        /// 32 Bit float 
        /// </summary>
        FLOAT   = 0x10,

        /// <summary>
        /// 64 bit float 
        /// </summary>
        DOUBLE  = 0x11,

        /// <summary>
        /// 8 Bit signed integer 
        /// </summary>
        INT8    = 0x20,

        /// <summary>
        /// 16 Bit signed integer 
        /// </summary>
        INT16   = 0x21,

        /// <summary>
        /// 32 Bit signed integer 
        /// </summary>
        INT32   = 0x22,

        /// <summary>
        /// 32 bit unisigned integer in seconds since year 2000 date and time 
        /// </summary>
        DATETIME    = 0x40,

        /// <summary>
        /// A byte Array that contains binary data.
        /// Packaged as a 8 bit unsigned integer representing length followed by the data, that is length bytes long.
        /// </summary>
        BYTEARRAY   = 0x41,

        /// <summary>
        /// An enumerated type of 8 bit usigned integer
        /// </summary>
        ENUM8BIT    = 0x42,

        /// <summary>
        /// 8 bit unsigned integer length followed by an up to 255 character null terminated string.
        /// </summary>
        [System.Obsolete]
        STRING      = 0x80,

        /// <summary>
        /// same as sting, maximum length is 255 bytes.
        /// </summary>
        STRING_MAX_LEN = 0x81,

        /// <summary>
        /// A fixed length string that is not null terminated and requires no length byte.
        /// </summary>
        STRING_FIXED_LEN = 0x82,
    }
}
