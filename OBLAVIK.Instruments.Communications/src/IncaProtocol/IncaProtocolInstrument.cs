/*
 * Speaks to an INCA instrument through an IncaProtocol built on the given transport and presents
 * it as an IInstrument. Every command goes through ExecuteAsync, which runs
 * protocol.ExecuteCommand on a pool thread and turns an unanswered command into an
 * IncaCommunicationsException. Reply payloads are parsed by INCA types such as IncaMemoryStatus,
 * ChannelsData, IncaChannelReading and Capabilities. The channel list is fetched once and cached
 * for later channel queries and live readings. The transport's Disconnected event clears
 * IsConnected and raises Removed. Jobs outside the INCA command set throw NotSupportedException,
 * and SetConfigurationAsync writes nothing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OBLAVIK.Instruments.Communications.Data;
using OBLAVIK.Instruments.Communications.SamplePoints;
using OBLAVIK.Melletor.GasAnalyserManager.Data;

namespace OBLAVIK.Instruments.Communications.IncaProtocol
{
    /// <summary>
    /// An INCA instrument on USB HID: IInstrument over the INCA command set (identity, clock,
    /// memory, channels, live readings, pump). The INCA has no file system, database or plug-in
    /// modules, so those jobs are not offered.
    /// </summary>
    public class IncaProtocolInstrument : IInstrument
    {
        /// <summary>
        /// Kept to report the HID device path; commands themselves go through protocol, which wraps
        /// the same transport.
        /// </summary>
        private readonly ISerialTransport transport;
        private readonly IncaProtocol protocol;
        /// <summary>
        /// Filled by the first GetChannelsDataAsync and never cleared in this class, so it survives
        /// Disconnect and a later reconnect.
        /// </summary>
        private ChannelsData channels;

        public event InstrumentRemovedHandler Removed;

        public InstrumentInformation Information { get; set; }

        public bool IsConnected { get; private set; }

        /// <summary>
        /// Callers get the IncaProtocol itself, not this wrapper, as the command handler.
        /// </summary>
        public object InstrumentCommandHandler => protocol;

        public IncaProtocolInstrument(ISerialTransport transport)
        {
            this.transport = transport;
            protocol = new IncaProtocol(transport);
            transport.Disconnected += (sender, args) =>
            {
                IsConnected = false;
                // DevicePath comes from the transport only when it is an HIDTransport; any other
                // transport gives null.
                Removed?.Invoke(this, new InstrumentRemovedEventArgs { Instrument = this, DevicePath = (transport as HIDTransport)?.DevicePath, SerialNumber = Information?.SerialNumber });
            };
        }

        /// <summary>
        /// Sends one command and returns the reply's payload; a reply that never came throws.
        /// </summary>
        private Task<byte[]> ExecuteAsync(CommandCode code, byte[] payload = null)
        {
            // ExecuteCommand is a blocking call, so it runs on a pool thread. An exception thrown
            // inside the task reaches the caller at its await.
            return Task.Run(() =>
            {
                var response = protocol.ExecuteCommand(code, payload);
                // An unanswered command throws here, so callers never parse the payload of a
                // failed reply.
                if (!response.Success)
                {
                    throw new IncaCommunicationsException($"INCA command {code} was not answered");
                }
                return response.Payload;
            });
        }

        /// <summary>
        /// The whole payload length is decoded as one INCA string, so serial number and version
        /// replies must carry only the text.
        /// </summary>
        private static string DecodeText(byte[] payload) => IncaChannel.DecodeIncaString(new BinaryReader(new MemoryStream(payload)), payload.Length);

        public async Task<bool> ConnectAsync()
        {
            // IsConnected takes the result of Connect. The identity read runs either way, and an
            // unanswered command throws out of ConnectAsync.
            IsConnected = protocol.Connect();
            Information = await GetInformationAsync(CancellationToken.None);
            // The result is Connect's own result, even though Information has been refreshed by
            // then.
            return IsConnected;
        }

        public void Disconnect()
        {
            // IsConnected drops before the protocol disconnects; the cached channel list is kept.
            IsConnected = false;
            protocol.Disconnect();
        }

        public async Task<InstrumentInformation> GetInformationAsync(CancellationToken cancellationToken)
        {
            // Two commands run in order, serial number then firmware version. ModelName is fixed
            // as "INCA", and Port is the HID device path or null.
            return new InstrumentInformation
            {
                SerialNumber = DecodeText(await ExecuteAsync(CommandCode.GetSerialNumber)),
                FirmwareVersion = DecodeText(await ExecuteAsync(CommandCode.GetVersionNumber)),
                ModelName = "INCA",
                Platform = HardwarePlatform.Inca,
                Port = (transport as HIDTransport)?.DevicePath
            };
        }

        public async Task<InstrumentStatus> GetStatusAsync(CancellationToken cancellationToken)
        {
            // Only the memory figures come from the instrument; the battery and pump fields of the
            // status are not set here.
            var memory = new IncaMemoryStatus(await ExecuteAsync(CommandCode.GetMemory));
            return new InstrumentStatus
            {
                AvailableMemoryPercentage = memory.PercentageFreeReadings,
                QtyOfReadings = memory.NumReadingsUsed,
                QtyOfIds = memory.NumPIDsUsed
            };
        }

        public async Task<bool> SetCurrentTimeAsync(DateTime time, CancellationToken cancellationToken)
        {
            // The time is sent as IncaDateTime bytes. True is returned once the command is
            // answered; an unanswered command throws instead of giving false.
            await ExecuteAsync(CommandCode.SetCurrentTimeDate, new IncaDateTime(time).ToArray());
            return true;
        }

        public async Task<DateTime> GetCurrentTimeAsync(CancellationToken cancellationToken)
        {
            // The reply converts to a nullable DateTime, and a null result becomes an exception
            // rather than a default date.
            DateTime? time = new IncaDateTime(await ExecuteAsync(CommandCode.GetCurrentTimeDate));
            return time ?? throw new IncaCommunicationsException("The INCA clock is not set");
        }

        /// <summary>
        /// The pump is the INCA's only output.
        /// </summary>
        public async Task<bool> ControlOutputAsync(DigitalOutputs output, DigitalStates newState, CancellationToken cancellationToken)
        {
            // Outputs other than the pump, and states other than On or Off, return false with
            // nothing sent, so TurnOnOffSolenoid returns false unless it is called with the pump
            // output.
            if (output != DigitalOutputs.Pump || (newState != DigitalStates.On && newState != DigitalStates.Off))
            {
                return false;
            }
            // A one-byte payload: 1 turns the pump on and 0 turns it off.
            await ExecuteAsync(CommandCode.OperatePump, new[] { (byte)(newState == DigitalStates.On ? 1 : 0) });
            return true;
        }

        /// <summary>
        /// Any nonzero state means On: 0 gives Off, while 1 or 255 give On.
        /// </summary>
        public Task<bool> ControlOutputAsync(DigitalOutputs output, ushort newState, CancellationToken cancellationToken)
            => ControlOutputAsync(output, newState != 0 ? DigitalStates.On : DigitalStates.Off, cancellationToken);

        public Task<bool> TurnOnOffPump(DigitalOutputs output, DigitalStates newState, CancellationToken cancellationToken)
            => ControlOutputAsync(output, newState, cancellationToken);

        public Task<bool> TurnOnOffSolenoid(DigitalOutputs output, DigitalStates newState, CancellationToken cancellationToken)
            => ControlOutputAsync(output, newState, cancellationToken);

        public async Task<bool> ControlDeviceAsync(ControlCommands output, object data, CancellationToken cancellationToken)
        {
            switch (output)
            {
                // Both power-off variants send the same PowerOff command, so the purge choice
                // makes no difference here.
                case ControlCommands.PowerOffWithoutPurge:
                case ControlCommands.PowerOffWithPurge:
                    await ExecuteAsync(CommandCode.PowerOff);
                    return true;
                // A hard reset is sent as ColdStart.
                case ControlCommands.HardReset:
                    await ExecuteAsync(CommandCode.ColdStart);
                    return true;
                // Any other command returns false with nothing sent.
                default:
                    return false;
            }
        }

        private async Task<ChannelsData> GetChannelsDataAsync()
        {
            // Only the first call sends GetChannelData; later calls return the cached parse.
            if (channels == null)
            {
                var payload = await ExecuteAsync(CommandCode.GetChannelData);
                channels = new ChannelsData(payload, payload.Length);
            }
            return channels;
        }

        public async Task<List<Channel>> GetChannelsAsync(CancellationToken cancellationToken)
        {
            // Each channel's number becomes the Id that GetChannelReadingsAsync expects back in
            // channelIds.
            return (await GetChannelsDataAsync()).Select(c => new Channel { Id = c.Number, Name = c.Name }).ToList();
        }

        /// <summary>
        /// Reads each channel's instant, delayed and smoothed values; the reading types asked for
        /// pick which of them are returned.
        /// </summary>
        public async Task<List<ChannelReading>> GetChannelReadingsAsync(List<int> channelIds, ChannelReadingTypes readingTypes, CancellationToken cancellationToken)
        {
            // The channel list comes from the cache, and one GetChannel command is then sent for
            // each requested id it knows.
            var all = await GetChannelsDataAsync();
            var readings = new List<ChannelReading>();
            foreach (var id in channelIds)
            {
                var channel = all.GetChannelByNumber(id);
                // Ids the channel list does not know are skipped, so the result can be shorter
                // than channelIds; each entry's Id still matches its request.
                if (channel == null)
                {
                    continue;
                }
                // The payload is the channel's number as a single byte.
                var reading = new IncaChannelReading(channel, await ExecuteAsync(CommandCode.GetChannel, new[] { channel.Number }));
                // A value is kept when its key shares a bit with readingTypes. Asking for Filtered
                // | PeakMax drops a UserLinear entry, and passing 0 leaves every channel with
                // empty Values.
                readings.Add(new ChannelReading
                {
                    Id = id,
                    Values = reading.Values.Where(v => (readingTypes & v.Key) != 0).ToDictionary(v => v.Key, v => v.Value)
                });
            }
            return readings;
        }

        /// <summary>
        /// The INCA clears its memory as a whole.
        /// </summary>
        public async Task<bool> DeleteMemoryAreaAsync(MemoryAreas areas, CancellationToken token)
        {
            // Any area other than All returns false with nothing sent; All sends ClearMemory,
            // which wipes everything.
            if (areas != MemoryAreas.All)
            {
                return false;
            }
            await ExecuteAsync(CommandCode.ClearMemory);
            return true;
        }

        /// <summary>
        /// The capacities from the capabilities reply, the reading types of its channel readings
        /// (instant, delayed, smoothed), and the pump as its only output; none can be written.
        /// </summary>
        public async Task<InstrumentConfiguration> GetConfigurationAsync(CancellationToken cancellationToken)
        {
            // The full payload is parsed as Capabilities, and its capacities are cast to int.
            // Every setting is passed true with no writer, so none can be written back.
            var payload = await ExecuteAsync(CommandCode.GetCapabilities);
            var capabilities = new Capabilities(payload, payload.Length);
            return new InstrumentConfiguration
            {
                [ConfigurationId.MaximumReadingCount] = new ConfigurationSetting((int)capabilities.MaxNoOfReadings, true),
                [ConfigurationId.MaximumSamplePointCount] = new ConfigurationSetting((int)capabilities.MaxNoOfPIDs, true),
                [ConfigurationId.CanControlPump] = new ConfigurationSetting(true, true),
                [ConfigurationId.CanControlSolenoid] = new ConfigurationSetting(false, true),
                [ConfigurationId.SupportedReadingTypes] = new ConfigurationSetting(ChannelReadingTypes.PeakMax | ChannelReadingTypes.Filtered | ChannelReadingTypes.UserLinear, true)
            };
        }

        /// <summary>
        /// The INCA's settings are read-only, so nothing is written.
        /// </summary>
        public Task<int> SetConfigurationAsync(InstrumentConfiguration configuration, CancellationToken cancellationToken) => Task.FromResult(0);

        /// <summary>
        /// The INCA has no plug-in modules.
        /// </summary>
        public Task<ModulesList> GetInstalledModulesAsync(CancellationToken cancellationToken) => Task.FromResult(new ModulesList());

        /// <summary>
        /// Returns the exception rather than throwing it. Each member below throws it synchronously
        /// through a throw expression, so a caller sees it at the call, before any await.
        /// </summary>
        private static NotSupportedException NotSupported(string job) => new NotSupportedException(job + " is not offered by the INCA protocol");

        public Task<EventLog> GetEventLogAsync(IProgress<int> percent, CancellationToken cancellationToken) => throw NotSupported("The event log");
        public Task<IFirmwareUpdate> PrepareForFirmwareUpdateAsync(FirmwareUpdateConfiguration configuration, CancellationToken token) => throw NotSupported("Firmware update");
        public Task<SamplePointOrganisation> GetSamplePointOrganisationAsync(CancellationToken token) => throw NotSupported("Sample points");
        public Task<int> WriteSamplePointsCollectionAsync(SamplePointDataSet dataSet, IProgress<int> progress, CancellationToken token) => throw NotSupported("Writing sample points");
        public Task<int> WriteSamplePointConfigurationAsync(TopLevelGroupList topLeveLGroupList, IProgress<CommunicationProgress> progress, CancellationToken token) => throw NotSupported("Writing sample points");
        public Task<byte> DebugOutputControlAsync(uint flags) => throw NotSupported("Debug output");
        public Task<int> WriteFileAsync(string filename, string remoteTargetFile, FileMode fileMode, int blockSize, IProgress<CommunicationProgress> progress, CancellationToken cancellationToken) => throw NotSupported("Writing a file");
        public Task<int> ReadFileAsync(string remoteFilename, string localFilename, IProgress<CommunicationProgress> progress, CancellationToken cancellationToken) => throw NotSupported("Reading a file");
        public Task<int> DeleteFileAsync(string remoteFilename) => throw NotSupported("Deleting a file");
        public Task<LocationInformation> GetLocationAsync() => throw NotSupported("The location");
        public Task<ReadingSet> GetReadingsAsync(IProgress<CommunicationProgress> progress, CancellationToken cancellationToken, bool resetMeasured) => throw NotSupported("Downloading readings");
        public Task<bool> GetGpsConfigurationAsync(CancellationToken cancellationToken) => throw NotSupported("The GPS configuration");
        public Task<Dictionary<byte, Dictionary<byte, object>>> GetConfigValuesAsync(string file, CancellationToken Token) => throw NotSupported("Reading a configuration map");
        public Task<byte[]> ModulePassThroughAsync(byte moduleAddress, byte[] rawPacket) => throw NotSupported("Module pass-through");
        public Task<byte[]> ModulePassThroughAsync(byte moduleAddress, byte commandId, byte[] commandData) => throw NotSupported("Module pass-through");
        public Task<int> WriteTechniciansAsync(List<Technician> list, IProgress<CommunicationProgress> progress, CancellationToken cancellationToken) => throw NotSupported("Writing technicians");
        public Task<List<Technician>> ReadTechniciansAsync(CancellationToken cancellationToken) => throw NotSupported("Reading technicians");
        public Task<DataTable> ReadTable(string table, string whereClause, int maxRecords, int offset) => throw NotSupported("Reading a table");
        public Task<int> ExecuteCommandSQL(string sql) => throw NotSupported("SQL");
        public Task<DataTable> ExecuteCommandSQLQuery(string sql) => throw NotSupported("SQL");
        public Task<int> UploadData(DataTable dataTable) => throw NotSupported("Uploading a table");
        public Task<List<ComponentVersion>> GetComponentVersionsAsync() => throw NotSupported("Component versions");
        public Task<List<GasMix>> ReadGasMixesAsync(CancellationToken cancellationToken) => throw NotSupported("Reading gas mixes");
        public Task<int> WriteGasMixesAsync(IList<GasMix> mixes, bool replaceExisting, IProgress<CommunicationProgress> progress, CancellationToken cancellationToken) => throw NotSupported("Writing gas mixes");
        public Task<int> WriteRoutesAsync(IList<SamplingRoute> routes, IProgress<CommunicationProgress> progress, CancellationToken cancellationToken) => throw NotSupported("Writing routes");
        public Task<int> WriteGenericAlarmsAsync(List<AlarmTargetSetting> Alarms, IProgress<CommunicationProgress> progress, CancellationToken token) => throw NotSupported("Writing alarms");
        /// <summary>
        /// Unlike the G2000, deleting readings or sample points alone throws here;
        /// DeleteMemoryAreaAsync with MemoryAreas.All is the only clear, and it removes everything.
        /// </summary>
        public Task<int> DeleteReadings(IProgress<CommunicationProgress> progress, CancellationToken token) => throw NotSupported("Deleting readings");
        public Task<int> DeleteSamplePoints(IProgress<CommunicationProgress> progress, CancellationToken token) => throw NotSupported("Deleting sample points");
    }
}
