/*
 * Names the one-byte command identifiers, one field per command, numbered 0x00 through 0x35 with
 * no gaps and no value used twice. The members are static fields, not const. As a result they
 * cannot serve as switch case labels or attribute arguments, and each use reads the field at run
 * time.
 */
namespace OBLAVIK.Instruments.Communications.MelletorProtocol.Data
{
    public static class MelletorCommandIds
    {
        public static byte GET_BASE_CONFIGURATION = 0x00;
        public static byte GET_STATUS = 0x01;
        public static byte GET_MODULE_CONFIGURATION = 0x02;
        public static byte GET_CHANNELS = 0x03;
        public static byte CONTROL_DIGITAL_OUTPUT = 0x04;
        public static byte GET_LIVE_READINGS = 0x05;
        /// <summary>
        /// READ_TABLE and GET_NEXT_RECORD (0x06, 0x07) are separate from
        /// EXECUTE_SQL_GET_NEXT_RECORD (0x2A) and GET_VERSIONS_NEXT_RECORD (0x2D); the next-record
        /// ids are not shared between them.
        /// </summary>
        public static byte READ_TABLE = 0x06;
        public static byte GET_NEXT_RECORD = 0x07;
        public static byte WRITE_TABLE = 0x08;
        public static byte EXECUTE_SQL = 0x09;
        public static byte CONTROL_DEVICE = 0x0A;
        public static byte GET_FILE_LIST = 0x0B;
        public static byte CHANGE_DIR = 0x0C;
        public static byte CURRENT_DIR = 0x0D;
        /// <summary>
        /// The file ids are not one block. OPEN_FILE to CLOSE_FILE fill 0x0E to 0x12, while
        /// GET_FILE_LIST, SEEK_FILE, GET_FILE_INFORMATION and HOT_SWAP_FILE sit at 0x0B, 0x21, 0x2F
        /// and 0x30, so a range test on 0x0E to 0x12 misses them.
        /// </summary>
        public static byte OPEN_FILE = 0x0E;
        public static byte WRITE_FILE = 0x0F;
        public static byte DELETE_FILE = 0x10;
        public static byte READ_FILE = 0x11;
        public static byte CLOSE_FILE = 0x12;
        public static byte MODULE_PASS_THRU = 0x13;
        public static byte GET_SCREENSHOT = 0x14;
        public static byte APPLY_CONFIGURATION = 0x15;
        public static byte PROCESS_CONTROL = 0x16;
        public static byte SEND_KEY_PRESS = 0x17;
        public static byte DEBUG_OUTPUT_CONTROL = 0x18;
        public static byte GET_TIME = 0x19;
        public static byte SET_TIME = 0x1A;
        public static byte GET_GNSS_POSITION = 0x1B;
        public static byte SET_CONFIGURATION_PARAMETER = 0x1C;
        public static byte GET_CONFIGURATION_PARAMETER = 0x1D;
        public static byte GET_WIFI_NODES = 0x1E;
        public static byte DELETE_DATA = 0x1F;
        public static byte CONTROL_ANALOGUE_OUTPUT = 0x20;
        public static byte SEEK_FILE = 0x21;
        public static byte GET_SAVED_READINGS = 0x22;
        public static byte GET_REFERENCED_SAMPLEPOINTS = 0x23;
        public static byte GET_REFERENCED_GROUPS = 0x24;
        public static byte GET_REFERENCED_TECHNICIANS = 0x25;
        public static byte PREPARE_READING_DOWNLOAD = 0x26;
        public static byte START_UPDATE_PROCESS = 0x27;
        public static byte READ_CURRENT_MODULES = 0x28;
        public static byte MODULE_TRANSACTIONS = 0x29;
        public static byte EXECUTE_SQL_GET_NEXT_RECORD = 0x2A;
        public static byte SQL_WRITE_NEXT_RECORD = 0x2B;
        public static byte GET_VERSION_INFO = 0x2C;
        public static byte GET_VERSIONS_NEXT_RECORD = 0x2D;
        public static byte WRITE_I2C = 0x2E;
        public static byte GET_FILE_INFORMATION = 0x2F;
        public static byte HOT_SWAP_FILE = 0x30;
        public static byte WRITE_UART = 0x31;
        /// <summary>
        /// PUMP_ON through SOLENOID_CLOSE close the table; 0x35 is the highest id.
        /// </summary>
        public static byte PUMP_ON = 0x32;
        public static byte PUMP_OFF = 0x33;
        public static byte SOLENOID_OPEN = 0x34;
        public static byte SOLENOID_CLOSE = 0x35;
    }
}
