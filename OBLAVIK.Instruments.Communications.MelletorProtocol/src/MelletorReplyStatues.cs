/*
 * Fourteen reply codes, 0x00 to 0x0D, each distinct, with COMMAND_OK the only zero. Unlike
 * MelletorCommandIds they are const, so they work as switch case labels.
 */
namespace OBLAVIK.Instruments.Communications.MelletorProtocol
{
    /// <summary>
    /// Symbolic constants for the reply status byte of a command
    /// </summary>
    public static class MelletorReplyStatues
    {
        public const byte COMMAND_OK = 0x00;
        public const byte COMMAND_SIZE_ERROR = 0x01;
        public const byte COMMAND_INVALID_CHAN_ID = 0x02;
        public const byte COMMAND_NOT_VALID = 0x03;   
        public const byte COMMAND_NOT_IMPLEMENTED = 0x04;    
        public const byte COMMAND_ACCESS_DENIED = 0x05;     
        public const byte COMMAND_NO_DATA_AVAILABLE = 0x06;   
        public const byte COMMAND_INTERNAL_ERROR = 0x07;    
        public const byte COMMAND_INVALID_ARGUMENT = 0x08;        
        public const byte COMMAND_BUFFER_FULL = 0x09;  
        public const byte COMMAND_TIMEOUT = 0x0A;  
        public const byte COMMAND_TABLE_NOT_EXIST = 0x0B;
        public const byte COMMAND_COLUMN_NOT_EXIST = 0x0C;
        /// <summary>
        /// Const values are copied into the code that uses them, so after changing one, dependent
        /// assemblies must be rebuilt.
        /// </summary>
        public const byte COMMAND_END_OF_RECORDS = 0x0D;
    }
}
