/*
 * Decodes the supported-features reply into flags and capacity limits. Bytes 0 to 2 hold feature
 * bits, which are tested with the masks below, and byte 3 is not read. Bytes 4 to 19 hold eight
 * 16-bit capacities, read with ReadUInt16BE in field order, so the buffer must be at least 20
 * bytes or the MemoryStream constructor throws.
 */
using System.IO;

namespace OBLAVIK.Instruments.Communications.G2000Protocol
{
    public class SupportedFeatures
    {
        /// <summary>
        /// Masks for byte 0; the trailing comments number bits from 1, so bit 1 is 0x01 and bit 8
        /// is 0x80.
        /// </summary>
        private byte BaseCommandsBit = 0x01;            // byte 0 (bit 1)
        private byte DownloadReadingsBit = 0x02;        // byte 0 (bit 2)
        private byte UploadReadingsBit = 0x04;          // byte 0 (bit 3)
        private byte GetSetIDsBit = 0x08;               // byte 0 (bit 4)
        private byte GetSetSiteQuestionsBit = 0x10;     // byte 0 (bit 5)
        private byte GetSetCommentsBit = 0x20;          // byte 0 (bit 6)
        private byte UsesAgentServiceDateBit = 0x40;    // byte 0 (bit 7)
        private byte GetSetAlarmsBit = 0x80;            // byte 0 (bit 8)

        /// <summary>
        /// Masks for byte 1, tested against buffer[1]; the same mask values recur for each byte, so
        /// each mask must be paired with its own byte.
        /// </summary>
        private byte GetSetPerIDAlarmsBit = 0x01;       // byte 1 (bit 1)
        private byte CanSetGA5KCommsBit = 0x02;         // byte 1 (bit 2)
        private byte CanSetGA5KBinaryCommsBit = 0x04;   // byte 1 (bit 3)
        private byte UserCalHistoryCmdsBit = 0x08;      // byte 1 (bit 4)
        private byte SupportsReportSupportedFeatures2Bit = 0x10;// byte 1 (bit 5)
        private byte CanSetIDLenAndIDQuestionCountBit = 0x20;   // byte 1 (bit 6)
        private byte AdvancedAlarmsBit = 0x40;          // byte 1 (bit 7)
        private byte RoutesBit = 0x80;                  // byte 1 (bit 8)

        private byte ExtendedChannelParametersBit = 0x01;  // byte 2 (bit 1)

        public SupportedFeatures( byte[] buffer )
        {
            // Each flag is true when its bit is set: buffer[0] = 0x03 sets SupportsBaseCommands
            // and CanDownloadReadings and clears the other byte-0 flags.
            SupportsBaseCommands = (buffer[0] & BaseCommandsBit) != 0;
            CanDownloadReadings = (buffer[0] & DownloadReadingsBit) != 0;
            CanUploadReadings = (buffer[0] & UploadReadingsBit) != 0;
            // The GetSetIDs bit drives CanUploadSamplePoints.
            CanUploadSamplePoints = (buffer[0] & GetSetIDsBit) != 0;
            CanSetSiteQuestions = (buffer[0] & GetSetSiteQuestionsBit) != 0;
            CanSetCommentStrings = (buffer[0] & GetSetCommentsBit) != 0;
            SupportAgentServiceDate = (buffer[0] & UsesAgentServiceDateBit) != 0;
            CanSetGlobalAlarms = (buffer[0] & GetSetAlarmsBit) != 0;
            CanSetPerSamplePointAlarms = (buffer[1] & GetSetPerIDAlarmsBit) != 0;
            CanDownloadCalibrationHistory = (buffer[1] & CanSetGA5KCommsBit) != 0;
            CanDownloadCalibrationHistory = (buffer[1] & UserCalHistoryCmdsBit) != 0;
            // One bit sets both CanSetIDLength and CanSetIDQuestionCount, so the two are equal
            // after construction.
            CanSetIDLength = CanSetIDQuestionCount = (buffer[1] & CanSetIDLenAndIDQuestionCountBit) != 0;
            CanSetAdvancedAlarms = (buffer[1] & AdvancedAlarmsBit) != 0;
            CanUploadRoutes = (buffer[1] & RoutesBit) != 0;
            CanDiscoverAdvancedChannelInfo = (buffer[2] & ExtendedChannelParametersBit) != 0;

            // The window starts at byte 4 and spans 16 bytes, exactly the eight 16-bit values read
            // below; a 19-byte buffer throws here.
            BinaryReader br = new BinaryReader( new MemoryStream( buffer, 4, 16 ) );
            ReadingCapacity = br.ReadUInt16BE();
            IDCapacity = br.ReadUInt16BE();
            MaxIDLength =  br.ReadUInt16BE();
            IDQuestionCount = br.ReadUInt16BE();
            MaxRouteCount = br.ReadUInt16BE();
            MaxIDsPerRoute = br.ReadUInt16BE();
            MaxSiteNameLength = br.ReadUInt16BE();
            MaxRouteNameLength = br.ReadUInt16BE();
        }

        public bool SupportsBaseCommands { get; internal set; }
        public bool CanDownloadReadings { get; internal set; }
        public bool CanUploadReadings { get; internal set; }
        public bool CanUploadSamplePoints { get; internal set; }
        public bool CanSetSiteQuestions { get; internal set; }
        public bool CanSetCommentStrings { get; internal set; }
        public bool SupportAgentServiceDate { get; internal set; }
        public bool CanSetGlobalAlarms { get; internal set; }
        public bool CanSetPerSamplePointAlarms { get; internal set; }
        public bool CanDownloadCalibrationHistory { get; internal set; }
        public bool CanSetIDLength { get; internal set; }
        public bool CanSetIDQuestionCount { get; internal set; }
        public bool CanSetAdvancedAlarms { get; internal set; }
        public bool CanUploadRoutes { get; internal set; }
        public bool CanDiscoverAdvancedChannelInfo { get; internal set; }

        /// <summary>
        /// Public fields rather than properties, filled in this order from bytes 4 to 19.
        /// </summary>
        public ushort ReadingCapacity;
        public ushort IDCapacity;
        public ushort MaxIDLength;
        public ushort IDQuestionCount;
        public ushort MaxRouteCount;
        public ushort MaxIDsPerRoute;
        public ushort MaxSiteNameLength;
        public ushort MaxRouteNameLength;
    }
}
