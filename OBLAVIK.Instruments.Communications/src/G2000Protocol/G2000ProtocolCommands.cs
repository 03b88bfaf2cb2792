/*
 * Implements the instrument's command set on top of G2000SerialProtocol. Each method builds a
 * request, either by passing a DataPacket to SendCommand or by finalising a CommandPacket and
 * writing its bytes to the transport. It then reads a fixed-size reply, or walks a framed reply
 * while adding each byte to a running checksum. The single-slot semaphore operation is held around
 * each request and reply so exchanges on one object do not interleave; because it is not
 * reentrant, helpers that take it themselves, such as ReadEEPROMBytes and SerialNumber, are called
 * before a method takes it. Readings and sample points are described by a text format the
 * instrument sends, parsed into Property objects that drive both decoding in ReadValue and
 * encoding in WriteProperty. The event-log decoder and the unit table are static and shared by
 * every instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.IO;
using System.Threading;
using OBLAVIK.Instruments.Communications.SamplePoints;
using System.Data.Common;

using OBLAVIK.Instruments.Communications.Data;
using OBLAVIK.Melletor.GasAnalyserManager.Data;

namespace OBLAVIK.Instruments.Communications.G2000Protocol
{
    /// <summary>
    /// Most command methods follow the same shape: wait on operation, send, read the reply,
    /// release. GetChannelListAsync and ReadTechniciansAsync return a Task but contain no await, so
    /// all of their transport work runs synchronously on the caller's thread and they return an
    /// already completed task.
    /// </summary>
    public class G2000ProtocolCommands : G2000SerialProtocol
    {
        /// <summary>
        /// EEPROM offsets for ReadEEPROMBytes and WriteEEPROMAsync. GetEventLogAsync reads one byte
        /// at LanguageAndDateFormat to learn the date order of the log. The model and serial number
        /// reads in this class use the separate G2000EEPROMAddresses class instead.
        /// </summary>
        protected class EEPROMAddresses
        {
            public const ushort InstrumentFlags = 1;
            public const ushort FlowFailPoint = 15;
            public const ushort LanguageAndDateFormat = 17;
            public const ushort LastUserCalDate = 60;
            public const ushort LastServiceDate = 63;
            public const ushort NextServiceMonthYear = 58;
            public const ushort NextServiceDay = 144;
            public const ushort NextAgentServiceDate = 136;
            public const ushort PurgeTime = 68;
            public const ushort ServicePlan = 69;
            public const ushort IsMCertsCertified = 139;
            public const ushort TechnicianLoginEnabled = 140;
            public const ushort InternalFlowInstalled = 141;
            public const ushort TechnicianLoginInstalled = 142;
            public const ushort CiriaMode = 153;
            public const ushort GPSFItted = 154;
        }

        /// <summary>
        /// Year from which one-byte year fields count in the event log and in TimeDateDMY1998 and
        /// TimeDateMDY1998 values, where the same offset appears as the literal 1998.
        /// </summary>
        protected int BASE_YEAR = 1998;
        /// <summary>
        /// Codes placed in the command byte of a request. GetReadingWithModeCommand and
        /// GetChannelReadingCommand share the code 'g', and both send a channel byte followed by a
        /// mode byte.
        /// </summary>
        protected const byte ChangeUSBModeCommand = 1;
        protected const byte GetExtendedChannelParametersCommand = 13;
        protected const byte GetSupportedFeatures2Command = 15;
        protected const byte GetSupportedFeaturesCommand = 35;
        protected const byte GetEEPROMBytesCommand = 82;
        protected const byte SetEEPROMBytesCommand = 69;

        protected const byte GetVersionCommand = 86;
        protected const byte GetSerialNumberCommand = 115;
        protected const byte GetBatteryPercentageCommand = (byte)'B';
        protected const byte GetReadingWithModeCommand = (byte)'g';
        protected const byte GetAvailableMemoryCommand = (byte)'C';
        protected const byte GetMemoryUsageCommand = (byte)'N';
        protected const byte PumpCommand = (byte)'P';
        protected const byte GetCurrentTimeCommand = (byte)'t';
        protected const byte PowerOffCommand = (byte)'S';
        protected const byte SetCurrentTimeCommand = (byte)'T';
        protected const byte GetEventLogCommand = (byte)'J';
        protected const byte GetChannelReadingCommand = (byte)'g';
        protected const byte DeleteMemoryAreaCommand = (byte)'c';
        protected const byte GetSamplePointFormatCommand = (byte)'1';
        protected const byte WriteSamplePointsCommand = (byte)'d';
        protected const byte WriteCommentsCommand = (byte)'w';
        protected const byte WriteSiteQuestionsCommand = (byte)'q';
        protected const byte GetReadingsCurrentMode = (byte)'A';
        protected const byte GetReadingsForMode = (byte)'5';
        protected const byte GetReadingDownloadFormatForCurrentMode = (byte)'u';
        protected const byte GetReadingDownloadFormatForMode = (byte)'4';

        /// <summary>
        /// A successful reply begins with the base class's ReplyStart byte. The framed reads below
        /// also seed their running checksum with it once GetReplyHeader has consumed it.
        /// </summary>
        protected const byte ReplyHeaderSuccess = ReplyStart;

        protected const byte ReadTechniciansCommand = (byte)'I';
        protected const byte WriteTechniciansCommand = (byte)'i';

        /// <summary>
        /// Reserved values at the top of each integer range, which ReadValue turns into a reading
        /// status instead of a number. For example, a BEInt16 field holding short.MaxValue - 1
        /// becomes OverRange, and short.MaxValue itself becomes UnderRange; the ushort and int sets
        /// follow the same pattern.
        /// </summary>
        private const short UnderRangeShort = short.MaxValue;
        private const short OverRangeShort = short.MaxValue - 1;
        private const short ErrorShort = short.MaxValue - 2;
        private const short NoDataShort = short.MaxValue - 3;
        private const ushort UnderRangeUshort = ushort.MaxValue;
        private const ushort OverRangeUshort = ushort.MaxValue - 1;
        private const ushort ErrorUShort = ushort.MaxValue - 2;
        private const ushort NoDataUShort = ushort.MaxValue - 3;
        private const int UnderRangeInt32 = int.MaxValue;
        private const int OverRangeInt32 = int.MaxValue - 1;
        private const int ErrorInt32 = int.MaxValue - 2;
        private const int NoDataInt32 = int.MaxValue - 3;

        /// <summary>
        /// Argument bytes for PumpCommand: ControlOutputAsync sends 0 or 1 to set the pump off or
        /// on, and GetPumpStateAsync sends 3 to ask for its current state.
        /// </summary>
        private const byte PumpOff = 0;
        private const byte PumpOn = 1;
        private const byte PumpStatus = 3;

        /// <summary>
        /// Values for the newMode argument of ChangeUSBModeAsync, which sends the value unchanged
        /// as the command's single argument byte.
        /// </summary>
        public const byte USBMode_ActiveSync = 0;
        public const byte USBMode_RNDIS = 1;
        public const byte USBMode_SerialPort = 2;
        public const byte USBMode_MassStorage = 3;

        private Task isAliveTask;
        private CancellationToken cancellationToken;
        private CancellationTokenSource cancellationTokenSource;

        private const byte OP_LANG_ENGLISH = 0x01;
        private const byte OP_LANG_AMERICAN = 0x02;
        private const byte OP_LANG_GERMAN = 0x04;
        private const byte OP_LANG_SPANISH = 0x08;
        private const byte OP_LANG_FRENCH = 0x10;
        private const byte OP_LANG_ITALIAN = 0x20;

        /// <summary>
        /// The top bit of the LanguageAndDateFormat byte selects the date order. GetEventLogAsync
        /// masks with OP_DATE_USA and, when the bit is set, reads log dates month first.
        /// OP_DATE_ENGLISH is zero, so it names the state of that bit being clear rather than
        /// serving as a mask.
        /// </summary>
        private const byte OP_DATE_ENGLISH = 0x00;      // 'DD/MM/YY
        private const byte OP_DATE_USA = 0x80;          // 'MM/DD/YY

        internal readonly string[] G2000CellNames = { "---", "CO", "H2S", "SO2", "NO2", "CL2", "H2", "HCN", "NH3" };
        internal readonly double[] G2000CellRangesV3 = { 10d, 20d, 30d, 40d, 50d, 100d, 200d, 300d, 400d, 500d, 1000d, 2000d, 3000d, 4000d, 5000d, 9999d };
        internal readonly double[] G2000CellRangesV2 = { 20d, 50d, 100d, 200d, 1000d, 5000d, 9999d };
        /// <summary>
        /// Cache written by GetFirmwareVersion. It stays null until the first successful version
        /// query, and FirmwareVersion queries the instrument while it is null.
        /// </summary>
        private string firmwareVersion;
        /// <summary>
        /// Static, so it is loaded once by the first constructor and then shared by every instance.
        /// GetEventLogAsync attaches it to each EventLog and uses it to decode each record's twelve
        /// parameter bytes.
        /// </summary>
        private static EventLogDecoder g2000EventLogDecoder;
        /// <summary>
        /// Static, but reassigned by every constructor, so all instances see the table built most
        /// recently. DownloadReadingsAsync matches format unit text to it by symbol, and
        /// GetChannelListAsync matches instrument unit codes to it by DeviceId.
        /// </summary>
        protected static UnitsOfMeasurement uoms;
        /// <summary>
        /// Decides whether SerialNumber first tries GetSerialNumberCommand. It is cleared when the
        /// instrument reports that command as not supported, after which only the EEPROM copy of
        /// the serial number is read.
        /// </summary>
        private bool supportsSerialNumberCommand;
        public readonly Dictionary<int, string> ProductNameMap = new Dictionary<int, string>() { { 0x41, "GA5000" }, { 0x42, "GEM5000" }, { 0x43, "BIOGAS 5000" } };

        /// <summary>
        /// The null check means the event-log decoder is loaded only on first construction. The
        /// unit table, by contrast, is rebuilt and replaced on every construction.
        /// </summary>
        public G2000ProtocolCommands(ISerialTransport transport) : base(transport)
        {
            if (g2000EventLogDecoder == null)
            {
                g2000EventLogDecoder = EventLogDecoder.Load();
            }

            uoms = CreateNativeG2000Units();
        }

        /// <summary>
        /// Loads the unit catalogue and tags each unit the protocol uses with the instrument's
        /// numeric unit code in DeviceId. Codes read from the instrument can then be matched back
        /// to a Unit. Some units are found by catalogue key and others by display symbol.
        /// </summary>
        private UnitsOfMeasurement CreateNativeG2000Units()
        {
            UnitsOfMeasurement uoms = UnitsOfMeasurement.Load();

            uoms["N/A"].DeviceId = 0;
            uoms["Raw"].DeviceId = 1;
            uoms.FindBySymbol("%").DeviceId = 2;
            uoms.FindBySymbol("ppm").DeviceId = 3;
            uoms.FindBySymbol("mBar").DeviceId = 13;
            uoms["in_i'H2O"].DeviceId = 20;
            uoms["in_i'Hg"].DeviceId = 9;
            uoms["celcius"].DeviceId = 4;
            uoms["degF"].DeviceId = 5;
            // Units given -1 can never be chosen by GetChannelListAsync, because it compares
            // DeviceId with a ushort read from the instrument, and a ushort is never negative.
            uoms["mlperhour"].DeviceId = -1;
            uoms["scfm"].DeviceId = 21;
            uoms["m3/h"].DeviceId = 8;
            uoms["kilowatt"].DeviceId = 18;
            uoms["e3BTU/h"].DeviceId = 14;
            uoms["kpa"].DeviceId = -1;
            uoms["metrespersecond"].DeviceId = 17;
            uoms["litresperhour"].DeviceId = 19;
            uoms["volt"].DeviceId = 10;
            uoms["LMH"].DeviceId = 22;

            return uoms;
        }

        /// <summary>
        /// Reads one EEPROM byte on every access without caching. It goes through ReadEEPROMBytes,
        /// so it must not be read while the caller holds operation.
        /// </summary>
        public int ModelCode
        {
            get
            {
                return ReadEEPROMBytes(G2000EEPROMAddresses.Model, 1)[0];
            }
        }

        /// <summary>
        /// SemaphoreSlim is not reentrant. Code holding this gate must not call ReadEEPROMBytes,
        /// SerialNumber or GetReadingDownloadFormatAsync, which wait on it themselves, so callers
        /// such as GetEventLogAsync and DownloadReadingsAsync invoke those before taking it.
        /// </summary>
        protected SemaphoreSlim operation = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Builds the serial number from four bytes: two characters, then a big-endian 16-bit
        /// number padded to five digits. The bytes come from a dedicated command when
        /// supportsSerialNumberCommand is set, and otherwise from EEPROM.
        /// </summary>
        public string SerialNumber
        {
            get
            {
                byte[] SerialNumber = null;

                if (supportsSerialNumberCommand)
                {
                    operation.Wait();
                    try
                    {
                        SendCommand(GetSerialNumberCommand, null, 0);
                        SerialNumber = GetReply(4);
                    }
                    catch (InstrumentCommunicationsException ex)
                    {
                        // Only the not-supported error clears the flag. That sends this call, and
                        // every later one, to the EEPROM read below.
                        if (ex.ErrorCode == ExceptionCommandNotSupported)
                        {
                            supportsSerialNumberCommand = false;
                        }
                    }
                    // Sits after the try/catch, so it is reached both when the command succeeds
                    // and when it fails with an InstrumentCommunicationsException. The gate is
                    // freed before ReadEEPROMBytes takes it again.
                    operation.Release();
                }

                // Covers both cases: the flag was already clear, or the catch above has just
                // cleared it.
                if (!supportsSerialNumberCommand)
                {
                    SerialNumber = ReadEEPROMBytes(G2000EEPROMAddresses.SerialNumber, 4);
                }

                StringBuilder SerialNumberString = new StringBuilder(6);

                // Example: bytes 0x41 0x42 0x01 0x02 give 'A', 'B' and 0x01 * 0x100 + 0x02 = 258,
                // formatted as "AB00258".
                SerialNumberString.AppendFormat("{0}{1}{2:00000}", (char)SerialNumber[0], (char)SerialNumber[1], (int)(SerialNumber[2] * 0x100 + SerialNumber[3]));

                return SerialNumberString.ToString();
            }
        }

        /// <summary>
        /// Serves the cached string once a query has succeeded; until then, each access queries the
        /// instrument through GetFirmwareVersion.
        /// </summary>
        public string FirmwareVersion
        {
            get
            {
                if (firmwareVersion == null)
                {
                    return GetFirmwareVersion();
                }

                return firmwareVersion;
            }
        }

        /// <summary>
        /// Always queries the instrument and overwrites the cache, unlike FirmwareVersion. It reads
        /// a fixed 23-byte reply and keeps the bytes before the first zero.
        /// </summary>
        protected string GetFirmwareVersion()
        {
            operation.Wait();
            SendCommand(GetVersionCommand, null, 0);

            //On some versions of G2000 response is 19 bytes whereas on others response is 23 bytes.  The end of the firmware version is marked by a null character
            byte[] rxBuffer = GetReply(23);

            StringBuilder sb = new StringBuilder(23);

            //Cut at null character
            foreach (byte b in rxBuffer)
            {
                if (b == 0)
                {
                    break;
                }
                // Each byte becomes one char directly, so only single-byte characters come through
                // unchanged.
                sb.Append((char)b);
            }

            operation.Release();

            //Cache and return the firmare version string
            firmwareVersion = sb.ToString();

            return firmwareVersion;
        }

        /// <summary>
        /// Sends a 16-bit address and a 16-bit length, then reads exactly length reply bytes. The
        /// finally block releases the gate and restores the previous read timeout even when the
        /// send or the read throws.
        /// </summary>
        protected byte[] ReadEEPROMBytes(int address, int length)
        {
            DataPacket packet = new DataPacket();
            // Both values are narrowed to ushort, so an address or length above 65535 wraps; for
            // example, 65536 goes out as 0.
            packet.Add((ushort)address);
            packet.Add((ushort)length);

            operation.Wait();

            // Captured before the try so the finally block can put it back whatever happens
            // inside.
            int oldReadTimeout = transport.ReadTimeout;
            byte[] Buffer;
            try
            {
                SendCommand(GetEEPROMBytesCommand, packet, packet.Length);

                // Raised only after the request has been sent, so the longer timeout covers just
                // the reply read.
                transport.ReadTimeout = 2000;
                Buffer = GetReply(length);
            }
            finally
            {
                operation.Release();

                transport.ReadTimeout = oldReadTimeout;
            }
            return Buffer;
        }

        /// <summary>
        /// Reads two bytes and interprets them big-endian; for example, 0x01 0x2C gives 300.
        /// </summary>
        protected short ReadEEPROMInt16(ushort address)
        {
            return new BinaryReader(new MemoryStream(ReadEEPROMBytes(address, 2))).ReadInt16BE();
        }

        /// <summary>
        /// Builds a complete framed packet with CommandPacket rather than SendCommand, writes it to
        /// the transport and awaits an empty acknowledgement. The finally block releases the gate
        /// even when the write or the reply fails.
        /// </summary>
        protected async Task WriteEEPROMAsync(ushort address, byte[] bytes, int count)
        {
            CommandPacket packet = new CommandPacket(SetEEPROMBytesCommand);
            packet.Add(address);
            packet.Add((ushort)count);
            // The length field comes from count, not from bytes.Length, so the two must agree; the
            // single-byte and Int16 overloads below pass 1 and 2 with arrays of those sizes.
            packet.Add(bytes);

            packet.Finalise();

            byte[] txBuffer = packet;

            operation.Wait();

            try
            {
                // The finalised packet goes straight to the transport instead of through
                // SendCommand.
                transport.WriteBytes(txBuffer, 0, txBuffer.Length);

                await GetReplyAsync(0);
            }
            finally
            {
                operation.Release();
            }
        }

        protected Task WriteEEPROMAsync(ushort address, byte byteValue)
        {
            byte[] bytes = new byte[1];
            bytes[0] = byteValue;

            return WriteEEPROMAsync(address, bytes, 1);
        }

        /// <summary>
        /// Writes the value big-endian, matching ReadEEPROMInt16; for example, 300 goes out as 0x01
        /// 0x2C.
        /// </summary>
        protected Task WriteEEPROMAsync(ushort address, short i16Value)
        {
            MemoryStream mem = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(mem);

            bw.WriteBEInt16(i16Value);

            byte[] bytes = mem.ToArray();

            return WriteEEPROMAsync(address, bytes, 2);
        }

        /// <summary>
        /// The reply is an unsigned big-endian count of tenths; for example, 0x03 0xE7 is 999,
        /// which returns 99.9.
        /// </summary>
        internal async Task<float> GetBatteryPercentageAsync()
        {
            operation.Wait();
            SendCommand(GetBatteryPercentageCommand, null, 0);

            byte[] rxBuffer = await GetReplyAsync(2);

            operation.Release();

            return (float)new BinaryReader(new MemoryStream(rxBuffer)).ReadUInt16BE() / 10;
        }

        /// <summary>
        /// Sends the channel and mode bytes and decodes the 4-byte reply as a big-endian float. The
        /// release is in the finally block, so the gate is freed even when the reply read throws.
        /// </summary>
        internal async Task<float> GetChannelReadingAsync(byte channelNo, ChannelReadModes mode)
        {
            try
            {
                DataPacket dataPacket = new DataPacket();

                dataPacket.Add(channelNo);
                // The enum's numeric value is sent as it stands; GetChannelReadingsAsync instead
                // maps its reading types through Get2000ReadingType.
                dataPacket.Add((byte)mode);

                operation.Wait();

                SendCommand(GetReadingWithModeCommand, dataPacket, dataPacket.Length);

                byte[] rxBuffer = await GetReplyAsync(4);

                return new BinaryReader(new MemoryStream(rxBuffer)).ReadSingleBE();
            }
            finally
            {
                operation.Release();
            }
        }

        /// <summary>
        /// Shares its request and its tenths scaling with GetBatteryPercentageAsync, so the two
        /// return the same figure for the same reply.
        /// </summary>
        internal async Task<float> GetBatteryVoltsAsync()
        {
            operation.Wait();
            SendCommand(GetBatteryPercentageCommand, null, 0);

            byte[] rxBuffer = await GetReplyAsync(2);

            operation.Release();

            return (float)new BinaryReader(new MemoryStream(rxBuffer)).ReadUInt16BE() / 10;
        }

        /// <summary>
        /// The reply is in tenths of a percent; for example, 0x01 0xF4 is 500, which returns 50.0.
        /// </summary>
        internal async Task<float> GetAvailableMemoryPercentageAsync()
        {
            operation.Wait();
            SendCommand(GetAvailableMemoryCommand, null, 0);

            byte[] rxBuffer = await GetReplyAsync(2);

            operation.Release();

            return (float)new BinaryReader(new MemoryStream(rxBuffer)).ReadUInt16BE() / 10;
        }

        /// <summary>
        /// The eight reply bytes are passed unparsed to MemoryStatus, which does the decoding.
        /// </summary>
        internal async Task<MemoryStatus> GetMemoryStatusAsync()
        {
            operation.Wait();
            SendCommand(GetMemoryUsageCommand, null, 0);

            byte[] rxBuffer = await GetReplyAsync(8);

            operation.Release();

            return new MemoryStatus(rxBuffer);
        }

        /// <summary>
        /// Sends the status subcommand and reads a five-byte reply, of which only the first byte is
        /// the pump state.
        /// </summary>
        internal async Task<PumpStates> GetPumpStateAsync()
        {
            DataPacket dataPacket = new DataPacket();
            dataPacket.Add(PumpStatus);

            operation.Wait();

            SendCommand(PumpCommand, dataPacket, dataPacket.Length);

            byte[] rxBuffer = await GetReplyAsync(5);

            operation.Release();

            // A new reader over the reply starts at offset 0, so only the first byte is taken and
            // the remaining four are ignored.
            byte pumpStatus = new BinaryReader(new MemoryStream(rxBuffer)).ReadByte();

            // PumpOn is 1, so 0 and 1 pass and any value from 2 upward raises
            // ExceptionUnexpectedByte, with the status subcommand given as the failing code.
            if (pumpStatus > PumpOn)
            {
                throw new InstrumentCommunicationsException(
                    ExceptionUnexpectedByte,
                    PumpStatus,
                    string.Format("Expected pump status to be 0 or 1, received {0}", pumpStatus));
            }

            return (pumpStatus == PumpOff) ? PumpStates.Off : PumpStates.On;
        }

        /// <summary>
        /// Sends hour, minute, day, month and a year byte; seconds are not sent. The order differs
        /// from the reply layout of GetCurrentTimeAsync.
        /// </summary>
        public async Task<bool> SetCurrentTimeAsync(DateTime time, CancellationToken cancellationToken)
        {
            DataPacket txBuffer = new DataPacket();

            txBuffer.Add((byte)time.Hour);
            txBuffer.Add((byte)time.Minute);
            txBuffer.Add((byte)time.Day);
            txBuffer.Add((byte)time.Month);
            // The year is sent as Year minus 2000, narrowed to a byte, so years outside 2000 to
            // 2255 wrap.
            txBuffer.Add((byte)(time.Year - 2000));

            operation.Wait();
            SendCommand(SetCurrentTimeCommand, txBuffer, txBuffer.Length);
            await GetReplyAsync(0);
            operation.Release();

            return true;
        }

        /// <summary>
        /// Sends an empty payload and reads six bytes: hour, minute, second, day, month, and years
        /// since 2000.
        /// </summary>
        public async Task<DateTime> GetCurrentTimeAsync(CancellationToken cancellationToken)
        {
            DataPacket dataPacket = new DataPacket();

            operation.Wait();
            SendCommand(GetCurrentTimeCommand, dataPacket, dataPacket.Length);

            byte[] rxBuffer = await GetReplyAsync(6);
            operation.Release();

            // Out-of-range fields, such as a month byte of 0, make the DateTime constructor throw.
            // In that case the exception reaches the caller after the gate has already been
            // released.
            return new DateTime(rxBuffer[5] + 2000, rxBuffer[4], rxBuffer[3], rxBuffer[0], rxBuffer[1], rxBuffer[2]);
        }

        /// <summary>
        /// Only Pump with On or Off is acted on; anything else returns false without
        /// sending.
        /// </summary>
        public async Task<bool> ControlOutputAsync(DigitalOutputs output, DigitalStates newState, CancellationToken cancellationToken)
        {
            if (output != DigitalOutputs.Pump)
            {
                //Only the pump may be controlled via the output controls
                return await Task.FromResult<bool>(false);
            }

            if (newState != DigitalStates.Off && newState != DigitalStates.On)
            {
                //Only the pump may be controlled via the output controls
                return await Task.FromResult<bool>(false);
            }

            // Reached only with the pump and an On or Off state, once the guards above have
            // returned for everything else.
            if (output == DigitalOutputs.Pump)
            {
                DataPacket dataPacket = new DataPacket();
                dataPacket.Add(newState == DigitalStates.On ? PumpOn : PumpOff);

                operation.Wait();
                SendCommand(PumpCommand, dataPacket, dataPacket.Length);
                // The one-byte acknowledgement is read and discarded; the method reports success
                // once it arrives.
                await GetReplyAsync(1);
                operation.Release();

                return true;
            }

            throw new InstrumentCommunicationsException(
                0,
                112,
                "G2000 protocol can only control the pump");
        }

        /// <summary>
        /// Reads the date-order flag, then streams a framed reply: a header byte, a 16-bit record
        /// count, and for each record 7 header bytes followed by 12 parameter bytes. Header bytes
        /// are event type, hour, minute, second, two day/month bytes, and years since 1998.
        /// </summary>
        public Task<EventLog> GetEventLogAsync(IProgress<int> percent, CancellationToken cancellationToken)
        {
            // The token is given only to Task.Run, which can cancel the work before it starts; the
            // record loop itself does not check it.
            return Task.Run<EventLog>(() =>
           {
               // Read before operation is taken, because ReadEEPROMBytes waits on the same
               // non-reentrant gate.
               bool US_DateFormat = (ReadEEPROMBytes(EEPROMAddresses.LanguageAndDateFormat, 1)[0] & OP_DATE_USA) != 0;

               operation.Wait();

               SendCommand(GetEventLogCommand, null, 0);

               byte chksum = 0;
               // The checksum here starts at 0 and the header byte is read into it, whereas
               // methods that use GetReplyHeader start the sum at ReplyHeaderSuccess instead.
               byte replyHeader = ReadByte(ref chksum);
               if (replyHeader != ReplyHeaderSuccess)
               {
                   // Freed before throwing, so a bad header does not leave the gate held.
                   operation.Release();
                   throw new InstrumentCommunicationsException(ExceptionExpectedReplyStart, lastCommand, $"Got {replyHeader}");
               }

               // Read through the checksum-tracking reader, so the count bytes become part of the
               // running sum.
               ushort stackDepth = ReadUshort(ref chksum);

               EventLog eventLog = new EventLog() { Decoder = g2000EventLogDecoder };

               // progressScale is the percent contributed by each record; for example, 40 records
               // give 2.5. A count of zero gives float infinity without an exception, and the loop
               // then does not run.
               Single progress = 0, progressScale = 100f / stackDepth;

               byte[] logHeaderBuffer = new byte[7];
               byte[] logParametersBuffer = new byte[12];

               // Both buffers are reused for every record; each ReadBytes call overwrites them
               // completely before they are decoded.
               for (int record = 0; record < stackDepth; record++)
               {
                   ReadBytes(logHeaderBuffer, 0, 7, ref chksum);

                   EventLogRecord entry = new EventLogRecord();

                   entry.EventTypeId = logHeaderBuffer[0];

                   ReadBytes(logParametersBuffer, 0, 12, ref chksum);

                   /// <summary>
                   /// A failure while building the timestamp or decoding arguments is swallowed.
                   /// The record is still added, with its event type and any fields set before the
                   /// throw.
                   /// </summary>
                   try
                   {
                       // With the US flag, header offset 4 is the month and offset 5 the day;
                       // otherwise the two are swapped. Offset 6 counts years from 1998.
                       if (US_DateFormat)
                       {
                           entry.Time = new DateTime(logHeaderBuffer[6] + 1998, logHeaderBuffer[4], logHeaderBuffer[5], logHeaderBuffer[1], logHeaderBuffer[2], logHeaderBuffer[3]);
                       }
                       else
                       {
                           entry.Time = new DateTime(logHeaderBuffer[6] + 1998, logHeaderBuffer[5], logHeaderBuffer[4], logHeaderBuffer[1], logHeaderBuffer[2], logHeaderBuffer[3]);
                       }

                       // The parameter bytes are read before the date and the event type are
                       // decoded, so if either throws the stream stays in step for the next record.
                       EventLogDecodeRecord decodeRecord = g2000EventLogDecoder.FindEventType(entry.EventTypeId);

                       entry.Data = decodeRecord.DecodeMessageArguments(logParametersBuffer);
                   }
                   catch (Exception)
                   {
                   }

                   eventLog.Records.Add(entry);

                   progress += progressScale;

                   /// <summary>
                   /// The cast truncates, so reports go up in whole percents; with 3 records they
                   /// read 33, 66 and 100.
                   /// </summary>
                   if (percent != null) percent.Report((Int32)progress);
               }

               operation.Release();

               return eventLog;
           }, cancellationToken);
        }

        /// <summary>
        /// Factory restore clears every memory area. RebootToBootLoader and PowerOffWithoutPurge
        /// both send the same power-off command. Any other command returns false without sending
        /// anything.
        /// </summary>
        public async Task<bool> ControlDeviceAsync(ControlCommands command, object data, CancellationToken cancellationToken)
        {
            switch (command)
            {
                case ControlCommands.RestoreSystemToFactory:
                    {
                        return await DeleteMemoryAreaAsync(G2000MemoryAreas.CLEARMEMORY_ALLAREAS, cancellationToken);
                    }

                // Both cases send PowerOffCommand with no argument and wait for an empty
                // acknowledgement.
                case ControlCommands.RebootToBootLoader:
                case ControlCommands.PowerOffWithoutPurge:
                    {
                        operation.Wait();

                        SendCommand(PowerOffCommand, null, 0);

                        await GetReplyAsync(0);

                        operation.Release();
                        return true;
                    }
            }

            return false;
        }

        /// <summary>
        /// For each non-negative channel, sends one request per reading type flagged in
        /// readingTypes, tested in Filtered, UserLinear, Raw order, and stores the float under that
        /// type. A channel whose flags match none still appears in the result with no values.
        /// </summary>
        public async Task<List<ChannelReading>> GetChannelReadingsAsync(List<int> channels, ChannelReadingTypes readingTypes, CancellationToken cancellationToken)
        {
            List<ChannelReading> channelData = new List<ChannelReading>();

            foreach (int channelId in channels)
            {
                // Negative ids are skipped entirely and produce no ChannelReading.
                if (channelId < 0)
                {
                    continue;
                }

                ChannelReadingTypes[] ReadingTypes = { ChannelReadingTypes.Filtered, ChannelReadingTypes.UserLinear, ChannelReadingTypes.Raw };
                ChannelReading reading = new ChannelReading() { Id = channelId };

                channelData.Add(reading);

                foreach (ChannelReadingTypes mode in ReadingTypes)
                {
                    if ((readingTypes & mode) != 0)
                    {
                        DataPacket dataPacket = new DataPacket();

                        // Checked inside the type loop, so an id above 255 throws only when at
                        // least one requested type matches, and only after its empty reading has
                        // already been added.
                        if (channelId > 0xFF)
                        {
                            throw new InstrumentCommunicationsException(
                                1,
                                GetChannelReadingCommand,
                                string.Format("G2000 protocol GetChannelReadingsAsync specified channel Id {0} is invalid.", channelId));
                        }

                        dataPacket.Add((byte)channelId);
                        // Unlike GetChannelReadingAsync, the mode byte comes from
                        // Get2000ReadingType; for example, Raw sends 2.
                        dataPacket.Add(Get2000ReadingType(mode));

                        operation.Wait();

                        SendCommand(GetChannelReadingCommand, dataPacket, dataPacket.Length);

                        byte[] rxBuffer = await GetReplyAsync(4);

                        operation.Release();

                        float value = new BinaryReader(new MemoryStream(rxBuffer)).ReadSingleBE();

                        // Every live value is marked Good; the sentinel handling in ReadValue is
                        // not applied here.
                        reading.Values[mode] = new ChannelValue() { Number = value, Status = ReadingStatus.Good };
                    }
                }
            }

            return channelData;
        }

        /// <summary>
        /// Maps a reading type to the instrument's mode byte: Filtered 0, UserLinear 1, Raw 2.
        /// </summary>
        private byte Get2000ReadingType(ChannelReadingTypes mode)
        {
            switch (mode)
            {
                case ChannelReadingTypes.Raw:
                    return 2;

                case ChannelReadingTypes.UserLinear:
                    return 1;
            }

            // Any type other than Raw or UserLinear, including a value combining several flags,
            // falls through to 0.
            return 0;
        }

        /// <summary>
        /// Sends one area byte and waits for an empty acknowledgement. The result is true whenever
        /// GetReplyAsync returns.
        /// </summary>
        public async Task<bool> DeleteMemoryAreaAsync(G2000MemoryAreas area, CancellationToken token)
        {
            CommandPacket txBuffer = new CommandPacket(DeleteMemoryAreaCommand);

            txBuffer.Add((byte)area);
            txBuffer.Finalise();

            operation.Wait();

            byte[] bytes = txBuffer;

            transport.WriteBytes(bytes, 0, bytes.Length);

            await GetReplyAsync(0);

            operation.Release();

            return true;
        }

        /// <summary>
        /// Always sends 64 slots: each present comment is truncated and null-terminated, and each
        /// missing one is a single zero byte. For example, 3 comments give 3 strings followed by 61
        /// zero bytes; comments after the 64th are dropped.
        /// </summary>
        public async Task<int> WriteCommentsAsync(List<string> commentList)
        {
            CommandPacket Packet = new CommandPacket(WriteCommentsCommand);
            string Value = null;

            for (int Count = 0; Count < 64; Count++)
            {
                if (Count < commentList.Count)
                {
                    Value = commentList[Count];

                    // The limit counts characters before the terminator, so a 40-character comment
                    // loses its last 4.
                    if (Value.Length > 36)
                        Value = Value.Substring(0, 36);

                    Packet.AddAnsiNullTerminatedString(Value);
                }
                else
                {
                    // A lone zero byte is an empty null-terminated entry, which keeps the slot
                    // count at 64.
                    Packet.Add((byte)0);
                }
            }

            Packet.Finalise();

            byte[] txBuffer = Packet;

            operation.Wait();

            transport.WriteBytes(txBuffer, 0, txBuffer.Length);

            await GetReplyAsync(0);

            operation.Release();

            return 0;
        }

        /// <summary>
        /// Sends exactly five question entries, built by ConvertQuestionsToG2000Format, and returns
        /// 0 once the acknowledgement arrives.
        /// </summary>
        public async Task<int> WriteSiteQuestionsAsync(List<Question> questionList, List<string> choiceList)
        {
            CommandPacket packet = new CommandPacket(WriteSiteQuestionsCommand);

            packet.Add(ConvertQuestionsToG2000Format(5, questionList, choiceList));

            packet.Finalise();

            byte[] txBuffer = packet;

            operation.Wait();

            transport.WriteBytes(txBuffer, 0, txBuffer.Length);

            await GetReplyAsync(0);

            operation.Release();

            return 0;
        }

        /// <summary>
        /// Emits exactly requiredEntryCount entries. Missing questions become two zero bytes each,
        /// and questions beyond the count are dropped; for example, 2 questions with a count of 5
        /// add 3 empty pairs.
        /// </summary>
        protected static byte[] ConvertQuestionsToG2000Format(int requiredEntryCount, List<Question> questionList, List<string> choiceList)
        {
            DataPacket buffer = new DataPacket();

            for (int index = 0; index < requiredEntryCount; index++)
            {
                if (index < questionList.Count)
                {
                    buffer.Add(questionList[index].ToG2000ProtocolFormat(choiceList));
                }
                else
                {
                    buffer.Add((byte)0);
                    buffer.Add((byte)0);
                }
            }

            return buffer;
        }

        /// <summary>
        /// Requests the sample-point format with argument 1 and parses a text reply: a field count
        /// ended by 'P', a ':' byte, then count field descriptors each ended by ':', and a checksum
        /// byte. It builds a one-level tree whose root list type holds a single sample-point type
        /// with one Property per field element.
        /// </summary>
        public async Task<SamplePointOrganisation> GetSamplePointOrganisationAsync(CancellationToken token)
        {
            DataPacket dataPacket = new DataPacket();

            dataPacket.Add((byte)1);

            operation.Wait();

            SendCommand(GetSamplePointFormatCommand, dataPacket, dataPacket.Length);

            // A reply that does not start with the success byte falls through to the release at
            // the end and returns null.
            if (GetReplyHeader() == ReplyHeaderSuccess)
            {
                // Seeded with the header byte, which GetReplyHeader has already consumed.
                byte chksum = ReplyHeaderSuccess;

                byte[] fieldCount = new byte[1];

                // The digits before 'P' give the number of descriptors; non-numeric text makes
                // int.Parse throw while the gate is still held.
                int count = int.Parse(ReadBytesAsStringTo(3, (byte)'P', ref chksum).ToString());

                // Read straight from the transport, bypassing the checksum-tracking readers, so
                // the next line adds the byte to the sum by hand.
                transport.ReadBytes(fieldCount, 0, 1);
                chksum += fieldCount[0];

                // Anything other than ':' after the count falls through and returns null.
                if (fieldCount[0] == ':')
                {
                    SamplePointOrganisation organisation = new SamplePointOrganisation();

                    organisation.NumberOfLevels = 1;

                    organisation.RootItemType = new SamplePointListItemType(0xFA0) { Name = "Root" };

                    ItemTypeBase root = organisation.RootItemType;
                    SamplePointItemType spType = new SamplePointItemType();
                    root.ChildTypes.Add(spType);

                    for (int i = 0; i < count; i++)
                    {
                        //Read the line
                        String line = ReadBytesAsStringTo(0x014, (byte)':', ref chksum);
                        // A descriptor looks like NAME(UNITS) then a width, a type letter and an
                        // optional suffix. For example, TEMP(C)2n,1 gives width 2, type n and one
                        // decimal place, and NAME(-)8Cx3 gives width 8, type C repeated three
                        // times.
                        int indexOfOpenBracket = line.IndexOf('(');
                        int indexOfCloseBracket = line.IndexOf(')');
                        String name = line.Substring(0, indexOfOpenBracket);
                        String units = line.Substring(indexOfOpenBracket + 1, indexOfCloseBracket - indexOfOpenBracket - 1);

                        int i2 = indexOfCloseBracket + 1;
                        while (i2 < line.Length && Char.IsDigit(line[i2])) i2++;

                        int quantity = int.Parse(line.Substring(indexOfCloseBracket + 1, i2 - indexOfCloseBracket - 1));

                        String dataType = line.Substring(i2, 1);
                        int dp = 0;
                        int i3 = i2 + 1;
                        int size = 1;

                        // ',' introduces the decimal-place count and 'x' a repeat count. In each
                        // case the whole rest of the line is parsed as the number.
                        if (i3 < line.Length)
                        {
                            if (line[i3] == ',')
                            {
                                dp = int.Parse(line.Substring(++i3));
                            }
                            if (line[i3] == 'x')
                            {
                                size = int.Parse(line.Substring(++i3));
                            }
                        }

                        // A repeated field becomes size separate properties numbered from 1, each
                        // with the full width; ReadAndDecodeProtocolFormat instead keeps it as one
                        // property.
                        for (int s = 1; s <= size; s++)
                        {
                            Property dataItemType = new Property(name, s);

                            dataItemType.NativeLength = quantity;
                            dataItemType.Divisor = dp;

                            // The CODE field is flagged as the primary key of each sample point.
                            if (name == "CODE")
                            {
                                dataItemType.IsPrimaryKey = true;
                            }

                            // C with width 1 is a byte and any wider C is a fixed-length string. n
                            // and u with width 2 or 4 are signed or unsigned big-endian integers.
                            // Any other combination leaves DataType unset here.
                            switch (dataType)
                            {
                                case "C":
                                    {
                                        if (quantity == 1) dataItemType.DataType = CommunicationDataTypes.Byte;
                                        else dataItemType.DataType = CommunicationDataTypes.FixedLengthAnsiString;
                                        break;
                                    }

                                case "n":
                                    {
                                        if (quantity == 2) dataItemType.DataType = CommunicationDataTypes.BEInt16;
                                        else if (quantity == 4) dataItemType.DataType = CommunicationDataTypes.BEInt32;
                                        break;
                                    }

                                case "u":
                                    {
                                        if (quantity == 2) dataItemType.DataType = CommunicationDataTypes.BEUInt16;
                                        else if (quantity == 4) dataItemType.DataType = CommunicationDataTypes.BEUInt32;
                                        break;
                                    }
                            }

                            spType.PropertyTypes.Add(dataItemType);
                        }
                    }

                    // The trailing byte is read outside the sum. A mismatch discards everything
                    // parsed and returns null.
                    if (ReadByte() != chksum)
                        organisation = null;

                    operation.Release();
                    return organisation;
                }
            }

            operation.Release();
            return null;
        }

        /// <summary>
        /// Sends one block per sample point. The first block carries the command byte and the total
        /// point count, and later blocks start from NoCommand. It returns the number of points
        /// counted as transferred.
        /// </summary>
        public Task<int> WriteSamplePointsCollectionAsync(SamplePointDataSet samplePoints, IProgress<int> progress, System.Threading.CancellationToken token)
        {
            return Task.Run<int>(() =>
            {
                CommandPacket commandPacket = new CommandPacket(WriteSamplePointsCommand);

                // The count is written once, ahead of the first point's fields, because the packet
                // is replaced after each point.
                commandPacket.Add((UInt16)samplePoints.Root.Children.Count);

                int pointsTransferred = 0;

                operation.Wait();

                foreach (SamplePoints.SamplePoint point in samplePoints.Root.Children)
                {
                    MemoryStream dataStream = new MemoryStream();
                    BinaryWriter bw = new BinaryWriter(dataStream);

                    foreach (Property column in point.ItemType.PropertyTypes)
                    {
                        // Values are matched to columns by key. When there is no match,
                        // FirstOrDefault yields a default pair whose Value is null, so the column
                        // is written as NativeLength zero bytes.
                        var modifiedColumn = point.Values.Where(mc => mc.Key == column).FirstOrDefault();

                        if (null != modifiedColumn.Value)
                        {
                            WriteProperty(bw, column, modifiedColumn.Value);
                        }
                        else
                        {
                            // Zero padding keeps every column at its declared width, so the
                            // instrument can split records by position.
                            byte[] bytes = new byte[column.NativeLength];
                            bw.Write(bytes);
                        }
                    }

                    commandPacket.Add(dataStream.ToArray());
                    // Each point is finalised and sent as a separate block.
                    commandPacket.Finalise();

                    byte[] bytes1 = commandPacket;

                    //Retry this block up to 3 times to get an acknowledgement
                    int attemptsLeft = 3;
                    BlockAcknowledgements blockAcknowledgement;
                    // The loop condition is tested after each send, so a block goes out at most
                    // four times: once, plus three repeats.
                    do
                    {
                        transport.WriteBytes(bytes1, 0, bytes1.Length);
                        blockAcknowledgement = WaitForBlockAcknowledgement();

                        if (token.IsCancellationRequested || blockAcknowledgement == BlockAcknowledgements.Good)
                        {
                            break;
                        }
                    }
                    while (attemptsLeft-- > 0);

                    // A Fail acknowledgement ends the transfer without counting this point;
                    // cancellation does the same.
                    if (blockAcknowledgement == BlockAcknowledgements.Fail)
                    {
                        break;
                    }

                    if (token.IsCancellationRequested)
                    {
                        break;
                    }

                    //reinitialise the packet of data
                    commandPacket = new CommandPacket(NoCommand);

                    pointsTransferred++;

                    // Integer division truncates; for example, 3 points of 12 report 25. The loop
                    // never runs for an empty collection, so the divisor is not zero here.
                    if (progress != null) progress.Report(pointsTransferred * 100 / samplePoints.Root.Children.Count);
                }

                operation.Release();

                return pointsTransferred;
            });
        }

        /// <summary>
        /// Serialises one value in the column's wire type. It accepts several boxed integer types,
        /// writes zero for an integer type it does not recognise, and scales integers up by the
        /// property's Divisor.
        /// </summary>
        protected void WriteProperty(BinaryWriter bw, Property property, object value)
        {
            int i32Value;

            // A DataType without a case below, such as the date types, writes no bytes for the
            // value.
            switch (property.DataType)
            {
                case CommunicationDataTypes.Byte:
                    {
                        if (value.GetType() == typeof(Byte))
                        {
                            bw.Write((Byte)value);
                        }
                        else
                        {
                            // A long at or above 0x100 is written as 0, but an int is cast
                            // directly, so an int of 300 keeps only its low byte and is written as
                            // 44.
                            Byte _byteValue = 0;

                            if (value.GetType() == typeof(long))
                            {
                                long lValue = (long)value;

                                if (lValue < 0x100)
                                {
                                    _byteValue = (byte)lValue;
                                }
                            }
                            else if (value.GetType() == typeof(int))
                            {
                                int iValue = (int)value;
                                _byteValue = (byte)iValue;
                            }

                            bw.Write(_byteValue);
                        }

                        break;
                    }

                case CommunicationDataTypes.BEInt16:
                case CommunicationDataTypes.BEUInt16:
                    {
                        // Signed and unsigned columns share this path. The cast to UInt16 keeps
                        // the low 16 bits, so -5 goes out as 0xFFFB, the same bits a signed
                        // big-endian write gives.
                        i32Value = 0;

                        if (value.GetType() == typeof(long))
                        {
                            i32Value = (int)(long)value;
                        }
                        else if (value.GetType() == typeof(int))
                        {
                            i32Value = (int)value;
                        }
                        else if (value.GetType() == typeof(short))
                        {
                            i32Value = (short)value;
                        }

                        // The divisor is applied in the reverse direction to reading, so with a
                        // divisor of 1 a value of 125 is sent as 1250.
                        if (property.Divisor > 0)
                        {
                            i32Value *= (int)Math.Pow(10, property.Divisor);
                        }

                        bw.WriteBEUInt16((UInt16)i32Value);
                        break;
                    }

                case CommunicationDataTypes.BEInt32:
                case CommunicationDataTypes.BEUInt32:
                    {
                        i32Value = 0;

                        if (value.GetType() == typeof(long))
                        {
                            i32Value = (int)(long)value;
                        }
                        else if (value.GetType() == typeof(int))
                        {
                            i32Value = (int)value;
                        }
                        else if (value.GetType() == typeof(short))
                        {
                            i32Value = (short)value;
                        }

                        // Same scaling as the 16-bit case; for example, a divisor of 2 turns 7
                        // into 700 before the big-endian write.
                        if (property.Divisor > 0)
                        {
                            i32Value *= (int)Math.Pow(10, property.Divisor);
                        }

                        bw.WriteBEInt32(i32Value);
                        break;
                    }

                // Strings are written through a BinaryWriter overload that takes the field width;
                // a byte array is fitted to the width below; any other type writes nothing.
                case CommunicationDataTypes.FixedLengthAnsiString:
                    {
                        if (value.GetType() == typeof(string))
                        {
                            string v = value as string;
                            bw.Write(v, property.NativeLength);
                            break;
                        }

                        if (value.GetType() == typeof(byte[]))
                        {
                            byte[] bytes = value as byte[];

                            // The array is cut or zero-padded to NativeLength; for example, 5
                            // bytes in an 8-byte field are followed by 3 zero bytes.
                            if (bytes.Length > property.NativeLength)
                            {
                                bw.Write(bytes, 0, property.NativeLength);
                            }
                            else if (bytes.Length < property.NativeLength)
                            {
                                bw.Write(bytes);

                                for (int remaining = property.NativeLength - bytes.Length; remaining-- > 0;)
                                {
                                    bw.Write((byte)0);
                                }
                            }
                            else
                            {
                                bw.Write(bytes);
                            }
                        }

                        break;
                    }
            }
        }

        /// <summary>
        /// Parses the same descriptor text as GetSamplePointOrganisationAsync, but keeps a repeated
        /// field as one Property with its repeat count, stores the unit text in UoMName, accepts a
        /// one-byte u field, and maps d and D to the two date types. The caller must already hold
        /// the gate and have consumed the reply header.
        /// </summary>
        private List<Property> ReadAndDecodeProtocolFormat()
        {
            List<Property> Protocol = new List<Property>();

            byte chksum = ReplyStart;
            byte[] fieldCount = new byte[1];

            // The checksum starts at ReplyStart because GetReplyHeader has already consumed that
            // byte.
            int count = int.Parse(ReadBytesAsStringTo(3, (byte)'P', ref chksum).ToString());

            transport.ReadBytes(fieldCount, 0, 1);

            chksum += fieldCount[0];

            // Anything other than ':' after the count returns null without reading the checksum
            // byte.
            if (fieldCount[0] == ':')
            {
                for (int P = 0; P < count; P++)
                {
                    String line = ReadBytesAsStringTo(0x01E, (byte)':', ref chksum);
                    int indexOfOpenBracket = line.IndexOf('(');
                    int indexOfCloseBracket = line.IndexOf(')');
                    String name = line.Substring(0, indexOfOpenBracket);
                    String units = line.Substring(indexOfOpenBracket + 1, indexOfCloseBracket - indexOfOpenBracket - 1);

                    int i2 = indexOfCloseBracket + 1;
                    while (i2 < line.Length && Char.IsDigit(line[i2])) i2++;

                    int quantity = int.Parse(line.Substring(indexOfCloseBracket + 1, i2 - indexOfCloseBracket - 1));

                    String dataType = line.Substring(i2, 1);
                    int dp = 0;
                    int i3 = i2 + 1;
                    int size = 1;

                    if (i3 < line.Length)
                    {
                        if (line[i3] == ',')
                        {
                            dp = int.Parse(line.Substring(++i3));
                        }
                        if (line[i3] == 'x')
                        {
                            size = int.Parse(line.Substring(++i3));
                        }
                    }

                    // Divisor is the decimal-place count; ReadValue divides by 10 to that power,
                    // and WriteProperty multiplies by it.
                    Property property = new Property(name, size) { NativeLength = quantity, Divisor = dp, UoMName = units };

                    switch (dataType)
                    {
                        case "C":
                            {
                                if (quantity == 1) property.DataType = CommunicationDataTypes.Byte;
                                else property.DataType = CommunicationDataTypes.FixedLengthAnsiString;
                                break;
                            }

                        case "n":
                            {
                                if (quantity == 2) property.DataType = CommunicationDataTypes.BEInt16;
                                else if (quantity == 4) property.DataType = CommunicationDataTypes.BEInt32;
                                break;
                            }

                        case "u":
                            {
                                // Unlike the sample-point parser, a one-byte u field is read as a
                                // plain byte.
                                if (quantity == 1) property.DataType = CommunicationDataTypes.Byte;
                                else if (quantity == 2) property.DataType = CommunicationDataTypes.BEUInt16;
                                else if (quantity == 4) property.DataType = CommunicationDataTypes.BEUInt32;
                                break;
                            }

                        // d marks a six-byte time and day-month-year stamp counted from 1998,
                        // while D marks the layout that ReadValue decodes in reverse order,
                        // counting years from 1900.
                        case "d":
                            {
                                property.DataType = CommunicationDataTypes.TimeDateDMY1998;
                                break;
                            }

                        case "D":
                            {
                                property.DataType = CommunicationDataTypes.DateTime;
                                break;
                            }
                    }

                    Protocol.Add(property);
                }

                // The trailing byte is read outside the sum; a mismatch returns null instead of
                // the parsed list.
                if (ReadByte() != chksum)
                    Protocol = null;

                return Protocol;
            }

            return null;
        }

        /// <summary>
        /// Asks for the reading layout of the current mode and parses it with
        /// ReadAndDecodeProtocolFormat. It returns null on a bad header or when the format cannot
        /// be parsed, releasing the gate on both paths.
        /// </summary>
        protected List<Property> GetReadingDownloadFormatAsync()
        {
            CommandPacket CommandPacket = new CommandPacket(GetReadingDownloadFormatForCurrentMode);
            CommandPacket.Finalise();

            operation.Wait();

            byte[] bytes = CommandPacket;

            transport.WriteBytes(bytes, 0, bytes.Length);

            if (GetReplyHeader() == ReplyHeaderSuccess)
            {
                List<Property> DownloadFormat = ReadAndDecodeProtocolFormat();

                // LAT and LONG fields that arrive with empty unit text are given a degree sign as
                // their unit.
                Property Lat = DownloadFormat?.FirstOrDefault(p => p.Name == "LAT");

                if (Lat != null && string.IsNullOrEmpty(Lat.UoMName))
                {
                    Lat.UoMName = "°";
                }

                Lat = DownloadFormat?.FirstOrDefault(p => p.Name == "LONG");

                if (Lat != null && string.IsNullOrEmpty(Lat.UoMName))
                {
                    Lat.UoMName = "°";
                }

                operation.Release();

                return DownloadFormat;
            }

            operation.Release();

            return null;
        }

        /// <summary>
        /// Builds the property list from the download format, requests every stored reading for the
        /// current mode, and reads them one at a time. Each reading ends with a checksum byte that
        /// the host answers with a reply byte, and a mismatched reading is read again up to three
        /// more times.
        /// </summary>
        public virtual Task<ReadingSet> DownloadReadingsAsync(IProgress<CommunicationProgress> progress, CancellationToken cancellationToken)
        {
            // The token only reaches Task.Run. Progress reports are made without a null check, so
            // progress must not be null.
            return Task.Run<ReadingSet>(() =>
            {
                progress.Report(new CommunicationProgress(ProgressStates.Initialising, 0, 0, 0));

                // Both calls take the gate themselves, so they are made before this method waits
                // on it.
                string instrumentSerialNumber = SerialNumber;
                List<Property> commsDataItemList = GetReadingDownloadFormatAsync();
                if (commsDataItemList == null)
                {
                    progress.Report(new CommunicationProgress(ProgressStates.CompletedWithErrors, 0, 0, 0));
                    return null;
                }

                CommandPacket readingDataCommand = new CommandPacket(GetReadingsCurrentMode);
                List<ReadingProperty> readingPropertyList = new List<ReadingProperty>();

                // Maps each format field to a ReadingProperty: answers become AnswerText, chosen
                // lists become MultiChoice, TECH.ID and CODE become Text, and everything else
                // becomes a DateTime or Channel property with a unit found by symbol.
                foreach (Property item in commsDataItemList)
                {
                    if (item.Name == "ANSWER")
                    {
                        readingPropertyList.Add(new ReadingProperty()
                        {
                            PropertyType = ReadingPropertyTypes.AnswerText,
                            Name = item.Name
                        });
                    }
                    else if (item.Name == "SITEANSWER")
                    {
                        readingPropertyList.Add(new ReadingProperty()
                        {
                            PropertyType = ReadingPropertyTypes.AnswerText,
                            Name = item.Name
                        });
                    }
                    else if (item.Name == "CHOSEN")
                    {
                        // CHOSEN, SITECHOSEN, TECH.ID and CODE get one property no matter how
                        // often they appear, whereas each ANSWER or SITEANSWER field adds another
                        // AnswerText property.
                        if (readingPropertyList.Find(p => p.Name == item.Name) == null)
                            readingPropertyList.Add(
                                new ReadingProperty()
                                {
                                    PropertyType = ReadingPropertyTypes.MultiChoice,
                                    Name = item.Name
                                }); ;
                    }
                    else if (item.Name == "SITECHOSEN")
                    {
                        if (readingPropertyList.Find(p => p.Name == item.Name) == null)
                            readingPropertyList.Add(
                                new ReadingProperty()
                                {
                                    PropertyType = ReadingPropertyTypes.MultiChoice,
                                    Name = item.Name
                                }); ;
                    }
                    else if (item.Name == "TECH.ID" || item.Name == "CODE")
                    {
                        if (readingPropertyList.Find(p => p.Name == item.Name) == null)
                            readingPropertyList.Add(
                                new ReadingProperty()
                                {
                                    PropertyType = ReadingPropertyTypes.Text,
                                    Name = item.Name
                                });;

                        continue;
                    }
                    else
                    {
                        // An unmatched unit is written to the console, and the property is kept
                        // with no unit name or id.
                        Unit unit = uoms.FindBySymbol(item.UoMName);

                        if (unit == null)
                        {
                            Console.WriteLine(item.Name + " cannot match uom " + item.UoMName);
                        }

                        var rp = new ReadingProperty()
                        {
                            Name = item.Name
                        };

                        if (unit != null)
                        {
                            rp.UoMName = unit.PrintSymbol;
                            rp.UoMId = unit != null ? unit.Id : -1;
                        }

                        // Only the three date data types become DateTime properties; byte, integer
                        // and string fields all become Channel properties.
                        switch (item.DataType)
                        {
                            case CommunicationDataTypes.DateTime:
                            case CommunicationDataTypes.TimeDateDMY1998:
                            case CommunicationDataTypes.TimeDateMDY1998:
                                {
                                    rp.PropertyType = ReadingPropertyTypes.DateTime;
                                    break;
                                }
                            default:
                                {
                                    rp.PropertyType = ReadingPropertyTypes.Channel;
                                    break;
                                }
                        }

                        readingPropertyList.Add(rp);
                    }
                }

                // The request carries no arguments beyond the command byte.
                readingDataCommand.Finalise();

                operation.Wait();

                Byte chksum = ReplyHeaderSuccess;

                byte[] bytes = readingDataCommand;

                transport.WriteBytes(bytes, 0, bytes.Length);

                // A bad reply header releases the gate and reports CompletedWithErrors with a null
                // result.
                if (GetReplyHeader() == ReplyHeaderSuccess)
                {
                    ReadingDownloadActivity downloadActivity = new ReadingDownloadActivity()
                    {
                        TimeDownloadedUTC = DateTime.UtcNow,
                        ComputerName = Environment.MachineName,
                        InstrumentSerialNumber = instrumentSerialNumber
                    };

                    ReadingSet readingData = new ReadingSet()
                    {
                        Readings = new List<Reading>(),
                        PropertyList = readingPropertyList
                    };

                    //Retrieve the number of tests stored..
                    UInt16 tests = ReadUshort(ref chksum);

                    //Report an empty set if there are no tests to download
                    progress.Report(new CommunicationProgress(ProgressStates.Ready, 0, tests, 0));

                    // If no CODE field is present this index ends equal to the field count, not
                    // -1, so the tests below compare each index with the field count.
                    int indexOfCode;
                    for (indexOfCode = 0; indexOfCode < commsDataItemList.Count; indexOfCode++)
                    {
                        if (commsDataItemList[indexOfCode].Name == "CODE")
                            break;
                    }

                    // As with CODE, a missing DATE field leaves this index equal to the field
                    // count.
                    int indexOfDate;
                    for (indexOfDate = 0; indexOfDate < commsDataItemList.Count; indexOfDate++)
                    {
                        if (commsDataItemList[indexOfDate].Name == "DATE")
                            break;
                    }

                    // After the first reading, each reading carries its own checksum starting from
                    // 0; the first one's sum also covers the reply header and the test count.
                    for (ushort test = 0; test < tests; test++)
                    {
                        //Retry loop
                        int attempts = 0;

                        // Values are rebuilt from scratch on every attempt, so a failed attempt
                        // leaves nothing behind.
                        Reading item = new Reading() { DownloadSession = downloadActivity };
                        List<ReadingValue> readingValues = new List<ReadingValue>(commsDataItemList.Count);
                        // Snapshot of the running sum, so each retry starts from the same value as
                        // the first attempt.
                        Byte readingStartChksum = chksum;

                        do
                        {
                            readingValues.Clear();
                            chksum = readingStartChksum;
                            item.Values = readingValues;

                            foreach (Property commsDataItem in commsDataItemList)
                            {
                                // Fields with the same name share one ReadingProperty, which is
                                // found by name.
                                var cp = readingPropertyList.Find(p => p.Name == commsDataItem.Name);

                                ReadingValue rv = null;

                                // Each element of a repeated field is passed the same rv.
                                // Non-blank strings on a non-Text property collect into one list,
                                // while numeric types keep only the last element read.
                                for (int quantity = 0; quantity < commsDataItem.Quantity; quantity++)
                                {
                                    ReadValue(commsDataItem, cp, ref rv, ref chksum);
                                }

                                readingValues.Add(rv);
                            }

                            // The CODE value becomes the sample-point label.
                            if (indexOfCode < commsDataItemList.Count)
                                item.SamplePointLabel = readingValues[indexOfCode].Value.ToString();

                            // The timestamp is set only when the DATE field decoded to a DateTime;
                            // a failed date decode leaves TimeStamp unset.
                            if (indexOfDate < commsDataItemList.Count && readingValues[indexOfDate].Value is DateTime)
                                item.TimeStamp = (DateTime)readingValues[indexOfDate].Value;

                            if (indexOfDate < commsDataItemList.Count)
                                item.Values.RemoveAt(indexOfDate);
                            if (indexOfCode < commsDataItemList.Count)
                                item.Values.RemoveAt(indexOfCode);

                            // The checksum byte is read outside the sum.
                            byte replyChecksum = ReadByte();

                            if (chksum == replyChecksum)
                            {
                                // One reply byte accepts the reading. After a mismatch, a second
                                // byte is sent while repeats remain, and a third once the fourth
                                // attempt has also failed.
                                WriteByte(89);
                                break;
                            }
                            else
                            {
                                if (attempts < 3)
                                {
                                    WriteByte(78);
                                }
                                else
                                {
                                    WriteByte(70);
                                }
                            }
                        }
                        while (attempts++ < 3);

                        // attempts only exceeds 3 when every attempt failed, so the download
                        // stops and returns the readings gathered so far, reported as
                        // CompletedWithErrors.
                        if (attempts > 3)
                        {
                            operation.Release();
                            progress.Report(new CommunicationProgress(ProgressStates.CompletedWithErrors, test, tests, 0));
                            return readingData;
                        }

                        readingData.Readings.Add(item);

                        // Reset so the next reading's checksum covers only its own bytes.
                        chksum = 0;

                        // Reports the index of the reading just stored, so the last Transferring
                        // report shows tests - 1, and CompletedOK then shows tests of tests.
                        progress.Report(new CommunicationProgress(ProgressStates.Transferring, test, tests, 0));
                    }

                    operation.Release();

                    // The DATE and CODE properties are found by name, because repeated fields
                    // share one property and positions differ from the field list.
                    readingPropertyList.Remove(readingPropertyList.Find(p => p.Name == "DATE"));
                    readingPropertyList.Remove(readingPropertyList.Find(p => p.Name == "CODE"));

                    progress.Report(new CommunicationProgress(ProgressStates.CompletedOK, tests, tests, 0));

                    return readingData;
                }

                operation.Release();
                progress.Report(new CommunicationProgress(ProgressStates.CompletedWithErrors, 0, 0, 0));
                return null;
            }, cancellationToken);
        }

        /// <summary>
        /// Reads one element of a field into readingValue, creating it on first use, and adds every
        /// byte read to chksum. Integer fields turn the four top-of-range sentinels into statuses;
        /// otherwise they divide by 10 to the Divisor, so a BEInt16 of 1234 with divisor 2 gives
        /// 12.34.
        /// </summary>
        private ReadingValue ReadValue(Property commsDataItem, ReadingProperty rp, ref ReadingValue readingValue, ref Byte chksum)
        {
            ChannelValue cr = new ChannelValue();
            byte[] bytes;
            string s;

            if (readingValue == null)
            {
                readingValue = new ReadingValue() { Property = rp };
            }

            switch (commsDataItem.DataType)
            {
                case CommunicationDataTypes.FixedLengthAnsiString:
                    {
                        // The text stops at the first null within NativeLength bytes. Blank or
                        // whitespace-only text leaves the value unchanged.
                        s = ReadBytesAsStringTo(commsDataItem.NativeLength, (byte)'\0', ref chksum);

                        if (!string.IsNullOrWhiteSpace(s))
                        {
                            if (rp.PropertyType == ReadingPropertyTypes.Text)
                            {
                                readingValue.Value = s;
                            }
                            else
                            {
                                // For answer and choice properties, the value is a list of strings
                                // that grows with each non-blank element of a repeated field.
                                List<string> list = null;

                                if (readingValue.Value == null)
                                {
                                    readingValue.Value = list = new List<string>();
                                }
                                else
                                {
                                    list = readingValue.Value as List<string>;
                                }

                                list.Add(s);
                            }
                        }

                        break;
                    }

                case CommunicationDataTypes.Byte:
                    {
                        // A byte field is stored as it is, with no sentinel check and no divisor.
                        cr.Number = ReadByte(ref chksum);
                        cr.Status = ReadingStatus.Good;
                        readingValue.Value = cr;
                        return readingValue;
                    }

                case CommunicationDataTypes.BEInt16:
                    {
                        Int16 value = ReadShort(ref chksum);

                        // The sentinels are tested before scaling, so a reserved value is never
                        // divided and carries no Number.
                        switch (value)
                        {
                            case OverRangeShort:
                                {
                                    cr.Status = ReadingStatus.OverRange;
                                    break;
                                }
                            case UnderRangeShort:
                                {
                                    cr.Status = ReadingStatus.UnderRange;
                                    break;
                                }
                            case ErrorShort:
                                {
                                    cr.Status = ReadingStatus.Error;
                                    break;
                                }
                            case NoDataShort:
                                {
                                    cr.Status = ReadingStatus.NoData;
                                    break;
                                }
                            default:
                                {
                                    cr.Number = commsDataItem.Divisor == 0 ? value : (Double)value / (Math.Pow(10, commsDataItem.Divisor));
                                    cr.Status = ReadingStatus.Good;
                                    break;
                                }
                        }
                        readingValue.Value = cr;
                        return readingValue;
                    }

                case CommunicationDataTypes.BEUInt16:
                    {
                        UInt16 value = ReadUshort(ref chksum);

                        switch (value)
                        {
                            case OverRangeUshort:
                                {
                                    cr.Status = ReadingStatus.OverRange;
                                    break;
                                }
                            case UnderRangeUshort:
                                {
                                    cr.Status = ReadingStatus.UnderRange;
                                    break;
                                }
                            case ErrorUShort:
                                {
                                    cr.Status = ReadingStatus.Error;
                                    break;
                                }
                            case NoDataUShort:
                                {
                                    cr.Status = ReadingStatus.NoData;
                                    break;
                                }
                            default:
                                {
                                    cr.Number = (commsDataItem.Divisor == 0) ? value : (Double)value / (Math.Pow(10, commsDataItem.Divisor));
                                    cr.Status = ReadingStatus.Good;
                                    break;
                                }
                        }
                        readingValue.Value = cr;
                        return readingValue;
                    }

                case CommunicationDataTypes.BEInt32:
                    {
                        Int32 value = ReadLong(ref chksum);

                        switch (value)
                        {
                            case OverRangeInt32:
                                {
                                    cr.Status = ReadingStatus.OverRange;
                                    break;
                                }
                            case UnderRangeInt32:
                                {
                                    cr.Status = ReadingStatus.UnderRange;
                                    break;
                                }
                            case ErrorInt32:
                                {
                                    cr.Status = ReadingStatus.Error;
                                    break;
                                }
                            case NoDataInt32:
                                {
                                    cr.Status = ReadingStatus.NoData;
                                    break;
                                }
                            default:
                                {
                                    cr.Number = commsDataItem.Divisor == 0 ? value : (Double)value / (Math.Pow(10, commsDataItem.Divisor));
                                    cr.Status = ReadingStatus.Good;
                                    break;
                                }
                        }
                        readingValue.Value = cr;
                        return readingValue;
                    }

                case CommunicationDataTypes.TimeDateDMY1998:
                    {
                        // The bytes are hour, minute, second, day, month, and years since 1998. An
                        // impossible combination is caught, and the value stays as it was.
                        bytes = ReadBytes(6, ref chksum);

                        try
                        {
                            DateTime t = new DateTime(bytes[5] + 1998, bytes[4], bytes[3], bytes[0], bytes[1], bytes[2]);
                            readingValue.Value = t;
                        }
                        catch (Exception)
                        {
                            cr.Status = ReadingStatus.Error;
                        }

                        break;
                    }

                case CommunicationDataTypes.TimeDateMDY1998:
                    {
                        // Same layout as the DMY case with day and month swapped: offset 3 is the
                        // month and offset 4 the day.
                        bytes = ReadBytes(6, ref chksum);

                        try
                        {
                            DateTime t = new DateTime(bytes[5] + 1998, bytes[3], bytes[4], bytes[0], bytes[1], bytes[2]);
                            readingValue.Value = t;
                        }
                        catch (Exception) { }

                        break;
                    }

                // The bytes run second, minute, hour, day, month, and years since 1900, which is
                // the reverse time order of the 1998 layouts.
                case CommunicationDataTypes.DateTime:
                    {
                        bytes = ReadBytes(6, ref chksum);

                        try
                        {
                            DateTime t = new DateTime(bytes[5] + 1900, bytes[4], bytes[3], bytes[2], bytes[1], bytes[0]);
                            readingValue.Value = t;
                        }
                        catch (Exception) { }

                        break;
                    }
            }

            return readingValue;
        }

        /// <summary>
        /// For each channel it reads a name ended by a 0x0a byte, a 16-bit id, two 16-bit unit
        /// codes and four floats. Every field is read before any channel is skipped, so the stream
        /// stays in step.
        /// </summary>
        public Task<List<Channel>> GetChannelListAsync(CancellationToken cancellationToken)
        {
            List<Channel> Channels = new List<Channel>();

            CommandPacket rxPacket = new CommandPacket(GetExtendedChannelParametersCommand);

            rxPacket.Finalise();

            operation.Wait();

            byte[] bytes = rxPacket;

            transport.WriteBytes(bytes, 0, bytes.Length);

            if (GetReplyHeader() == ReplyHeaderSuccess)
            {
                Byte chksum = ReplyHeaderSuccess;

                // The channel count comes first. The index is an Int16 compared with this UInt16,
                // so counts up to 32767 loop as expected.
                UInt16 channels = ReadUshort(ref chksum);

                for (Int16 index = 0; index < channels; index++)
                {
                    Channel channel = new Channel() { Name = ReadStringUntil(0x0a, ref chksum) };

                    channel.Id = ReadUshort(ref chksum);

                    // Only the display code is used; the target code is read to keep the stream in
                    // step.
                    UInt16 targetUoMId = ReadUshort(ref chksum);                //"Target UoM channel number"
                    UInt16 displayUoMId = ReadUshort(ref chksum);

                    // No match leaves DisplayUoM null; units given -1 in CreateNativeG2000Units
                    // never match.
                    channel.DisplayUoM = uoms.UnitsList.FirstOrDefault(u => u.DeviceId == displayUoMId);

                    // The first and third floats become Minimum and Maximum, and the second and
                    // fourth are read and dropped.
                    channel.Minimum = ReadFloat(ref chksum); ReadFloat(ref chksum);
                    channel.Maximum = ReadFloat(ref chksum); ReadFloat(ref chksum);

                    // Ids 4 to 9 are skipped.
                    if (channel.Id > 0x03 && channel.Id < 0x0a)
                    {
                        continue;
                    }

                    if (channel.Id >= 0x28 && channel.Id <= 0x31)
                    {
                        //40-49 Are never displayed as readings (PID)
                        continue;
                    }

                    Channels.Add(channel);
                }

                byte replyChecksum = ReadByte();
                operation.Release();

                if (chksum == replyChecksum)
                {
                    return Task.FromResult<List<Channel>>(Channels);
                }

                return Task.FromResult<List<Channel>>(Channels);
            }

            operation.Release();
            return Task.FromResult<List<Channel>>(Channels);
        }

        /// <summary>
        /// Reads a length-prefixed block of feature bytes and builds SupportedFeatures from it only
        /// when the checksum matches; otherwise it returns null.
        /// </summary>
        public SupportedFeatures GetSupportedFeatures(CancellationToken cancellationToken)
        {
            CommandPacket rxPacket = new CommandPacket(GetSupportedFeatures2Command);

            rxPacket.Finalise();

            operation.Wait();

            byte[] bytes = rxPacket;

            transport.WriteBytes(bytes, 0, bytes.Length);

            if (GetReplyHeader() == ReplyHeaderSuccess)
            {
                Byte chksum = ReplyHeaderSuccess;

                // The length is read little-endian, unlike the big-endian fields elsewhere; for
                // example, 0x10 0x00 means 16 bytes.
                UInt16 byteCount = ReadUshortLE(ref chksum);
                Byte[] responseBuffer = new Byte[byteCount];

                ReadBytes(responseBuffer, 0, byteCount, ref chksum);

                byte replyChecksum = ReadByte();
                operation.Release();

                if (chksum == replyChecksum)
                {
                    return new SupportedFeatures(responseBuffer);
                }

                return null;
            }

            operation.Release();
            return null;
        }

        public async Task<bool> ChangeUSBModeAsync(Byte newMode)
        {
            CommandPacket rxPacket = new CommandPacket(ChangeUSBModeCommand);

            rxPacket.Add(newMode);
            rxPacket.Finalise();

            byte[] data = rxPacket;

            // The only method here that awaits WaitAsync instead of blocking on Wait.
            await operation.WaitAsync();
            transport.WriteBytes(data, 0, data.Length);
           
            try
            {
                // An IOException or InvalidOperationException while awaiting the acknowledgement
                // counts as success, as does a normal reply. Any other exception returns false.
                // The finally block releases the gate on every path.
                await GetReplyAsync(0);
            }
            catch (System.IO.IOException)
            {
                return true;
            }
            catch (System.InvalidOperationException)
            {
                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                operation.Release();
            }

            return true;
        }

        /// <summary>
        /// Returns 1 without sending anything when there are more than 20 technicians; otherwise it
        /// returns 0 once the acknowledgement arrives.
        /// </summary>
        public async Task<byte> WriteTechniciansAsync(List<Technician> technicianList, CancellationToken cancellationToken)
        {
            if (technicianList.Count > 20)
            {
                return 1;
            }

            CommandPacket commandPacket = new CommandPacket(WriteTechniciansCommand);

            // Payload is a count byte followed by a 4-byte ID and a 25-byte name for each
            // technician; for example, 3 technicians give 1 + 3 × 29 = 88 bytes.
            commandPacket.Add((byte)technicianList.Count);

            foreach (Technician technician in technicianList)
            {
                commandPacket.AddFixedLengthString(technician.TechID, 4);
                commandPacket.AddFixedLengthString(technician.Name, 25);
            }

            commandPacket.Finalise();

            byte[] dataBytes = commandPacket;

            operation.Wait();

            transport.WriteBytes(dataBytes, 0, dataBytes.Length);

            await GetReplyAsync(0);

            operation.Release();

            return 0;
        }

        /// <summary>
        /// Reads a count byte and then a 29-byte record for each technician. Each record is split
        /// into a 4-byte ID and a 25-byte name, and both are cut at the first null.
        /// </summary>
        public Task<List<Technician>> ReadTechniciansAsync(CancellationToken cancellationToken)
        {
            List<Technician> technicianList = new List<Technician>();

            CommandPacket rxPacket = new CommandPacket(ReadTechniciansCommand);
            rxPacket.Finalise();

            operation.Wait();

            byte[] bytes = rxPacket;

            transport.WriteBytes(bytes, 0, bytes.Length);

            if (GetReplyHeader() == ReplyHeaderSuccess)
            {
                Byte chksum = ReplyHeaderSuccess;

                byte count = ReadByte(ref chksum);

                for (byte i = 0; i < count; i++)
                {
                    // Read through the checksum-tracking reader, so every record byte counts
                    // towards the sum compared after the loop.
                    byte[] buffer = ReadBytes(29, ref chksum);

                    Technician technician = new Technician()
                    {
                        TechID = System.Text.Encoding.ASCII.GetString(buffer, 0, 4).TrimAtNullTerminator(),
                        Name = System.Text.Encoding.ASCII.GetString(buffer, 4, 25).TrimAtNullTerminator(),
                        Id = -1
                    };

                    // Inserting at the front returns the technicians in the reverse of their
                    // received order.
                    technicianList.Insert(0, technician);
                }

                byte replyChecksum = ReadByte();
                operation.Release();

                if (chksum == replyChecksum)
                {
                    return Task.FromResult<List<Technician>>(technicianList);
                }

                return Task.FromResult<List<Technician>>(technicianList);
            }

            operation.Release();
            return Task.FromResult<List<Technician>>(technicianList);
        }

    }
}
