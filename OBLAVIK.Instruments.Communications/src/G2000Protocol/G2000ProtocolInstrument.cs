/*
 * Drives a G2000 analyser through the inherited G2000ProtocolCommands members and presents it as
 * an IInstrument. Discovery and normal use share one transport. DiscoveryConnectAsync reads the
 * identity and marks the instrument as held for discovery. ConnectAsync opens the port if it is
 * closed and takes the connection over. Disconnect(bool) decides whether the port closes. The
 * transport's Disconnected event clears IsConnected and raises Removed with whatever Information
 * holds at that moment. Configuration is gathered from EEPROM bytes and the supported-features
 * reply into InstrumentConfiguration settings, and SetConfigurationAsync writes back only the
 * dirty ones that carry a writer; jobs the G2000 lacks throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using OBLAVIK.Instruments.Communications.Data;
using OBLAVIK.Instruments.Communications.SamplePoints;
using OBLAVIK.Melletor.GasAnalyserManager.Data;

namespace OBLAVIK.Instruments.Communications.G2000Protocol
{
    /// <summary>
    /// A G2000 instrument on a serial port: IInstrument over the G2000 command set. The G2000 has
    /// no file system, database or plug-in modules, so those jobs are not offered.
    /// </summary>
    public class G2000ProtocolInstrument : G2000ProtocolCommands, IInstrument
    {
        /// <summary>
        /// May be null when no logger factory is given, so every log call goes through the
        /// null-conditional operator.
        /// </summary>
        private readonly ILogger<G2000ProtocolInstrument> logger;

        /// <summary>
        /// Set while only discovery holds the connection; a normal connect takes it over.
        /// </summary>
        internal bool isConnectedForDiscovery;

        /// <summary>
        /// Raised only from the transport's Disconnected handler wired in the constructor, after
        /// IsConnected has been cleared.
        /// </summary>
        public event InstrumentRemovedHandler Removed;

        /// <summary>
        /// Filled by DiscoveryConnectAsync or by the first ConnectAsync; ConnectAsync keeps a value
        /// that is already here, so an earlier identity is not re-read.
        /// </summary>
        public InstrumentInformation Information { get; set; }

        public bool IsConnected { get; private set; }

        /// <summary>
        /// The command handler is this object itself, so callers reach the inherited G2000 commands
        /// directly.
        /// </summary>
        public object InstrumentCommandHandler => this;

        public G2000ProtocolInstrument(ISerialTransport transport, ILoggerFactory loggerFactory) : base(transport)
        {
            logger = loggerFactory?.CreateLogger<G2000ProtocolInstrument>();
            // The handler reads Information when the disconnect happens; before any identity has
            // been read, DevicePath and SerialNumber in the event are null.
            transport.Disconnected += (sender, args) =>
            {
                IsConnected = false;
                Removed?.Invoke(this, new InstrumentRemovedEventArgs { Instrument = this, DevicePath = Information?.Port, SerialNumber = Information?.SerialNumber });
            };
        }

        /// <summary>
        /// The discovery handshake: reads the instrument's identity at the current baud rate.
        /// </summary>
        public async Task<bool> DiscoveryConnectAsync()
        {
            // The identity reply does not carry the port, so the port being probed is saved here
            // and put back on the new Information; without this the fresh object would lose it.
            var port = Information?.Port;
            Information = await GetInformationAsync(CancellationToken.None);
            Information.Port = port;
            // Both flags go up together: the instrument counts as connected while discovery holds
            // it, and ConnectAsync later clears only the discovery flag.
            IsConnected = isConnectedForDiscovery = true;
            // The result is always true; a failed identity read surfaces as an exception from the
            // await above, not as false.
            return true;
        }

        public async Task<bool> ConnectAsync()
        {
            // The port is opened only when it is closed, so a port left open by discovery is
            // reused as it stands.
            if (!transport.IsOpen())
            {
                transport.Open();
            }
            // The identity is read only when none is held, so after discovery the existing
            // Information and its port are kept.
            if (Information == null)
            {
                Information = await GetInformationAsync(CancellationToken.None);
            }
            isConnectedForDiscovery = false;
            // Returns true; failures from Open or the identity read propagate as exceptions
            // instead.
            return IsConnected = true;
        }

        public void Disconnect()
        {
            // The plain overload always closes the port.
            Disconnect(false);
        }

        /// <summary>
        /// Ends the connection; the port stays open when discovery still owns it.
        /// </summary>
        public void Disconnect(bool keepPortOpen)
        {
            // Both flags are cleared whether or not the port stays open.
            IsConnected = isConnectedForDiscovery = false;
            // Passing true leaves the transport open so discovery can keep using the same port.
            if (!keepPortOpen)
            {
                transport.Close();
            }
        }

        public Task<InstrumentInformation> GetInformationAsync(CancellationToken cancellationToken)
        {
            // The inherited members are plain property reads, so they run on a pool thread to keep
            // the caller free; the token only stops the task if it is cancelled before the task
            // starts.
            return Task.Run(() =>
            {
                // Read once, so the logged code and the code used for the name lookup are the same
                // value.
                var modelCode = ModelCode;
                logger?.LogDebug("G2000 model code {modelCode}", modelCode);
                // A model code missing from ProductNameMap gives ModelName "G2000". Port is not
                // set here; DiscoveryConnectAsync restores it afterwards.
                return new InstrumentInformation
                {
                    SerialNumber = SerialNumber,
                    FirmwareVersion = FirmwareVersion,
                    ModelCode = modelCode,
                    ModelName = ProductNameMap.TryGetValue(modelCode, out var name) ? name : "G2000",
                    Platform = HardwarePlatform.G2000_R1
                };
            }, cancellationToken);
        }

        public async Task<InstrumentStatus> GetStatusAsync(CancellationToken cancellationToken)
        {
            // Memory status is fetched first and each remaining value is awaited one after
            // another. BatteryAvailable is fixed at true. The counts add both modes: 120 GA
            // readings plus 30 GEM readings give QtyOfReadings 150.
            var memory = await GetMemoryStatusAsync();
            return new InstrumentStatus
            {
                BatteryAvailable = true,
                BatteryPercentage = await GetBatteryPercentageAsync(),
                BatteryVolts = await GetBatteryVoltsAsync(),
                AvailableMemoryPercentage = await GetAvailableMemoryPercentageAsync(),
                QtyOfReadings = memory.GAModeReadingCount + memory.GEMModeReadingCount,
                QtyOfIds = memory.GAModeIdCount + memory.GEMModeIdCount,
                PumpState = await GetPumpStateAsync()
            };
        }

        /// <summary>
        /// Any nonzero state means On: 0 gives Off, while 1 or 255 give On.
        /// </summary>
        public Task<bool> ControlOutputAsync(DigitalOutputs output, ushort newState, CancellationToken cancellationToken)
            => ControlOutputAsync(output, newState != 0 ? DigitalStates.On : DigitalStates.Off, cancellationToken);

        /// <summary>
        /// The output argument is passed on unchanged, so neither this method nor the solenoid one
        /// forces a particular output.
        /// </summary>
        public Task<bool> TurnOnOffPump(DigitalOutputs output, DigitalStates newState, CancellationToken cancellationToken)
            => ControlOutputAsync(output, newState, cancellationToken);

        public Task<bool> TurnOnOffSolenoid(DigitalOutputs output, DigitalStates newState, CancellationToken cancellationToken)
            => ControlOutputAsync(output, newState, cancellationToken);

        public Task<List<Channel>> GetChannelsAsync(CancellationToken cancellationToken) => GetChannelListAsync(cancellationToken);

        /// <summary>
        /// The G2000 clears one area per command.
        /// </summary>
        public Task<bool> DeleteMemoryAreaAsync(MemoryAreas areas, CancellationToken token)
        {
            // Each MemoryAreas value maps to one G2000 clear code and one command. Any value not
            // listed returns false with nothing sent.
            switch (areas)
            {
                case MemoryAreas.All: return DeleteMemoryAreaAsync(G2000MemoryAreas.CLEARMEMORY_ALLAREAS, token);
                case MemoryAreas.Readings: return DeleteMemoryAreaAsync(G2000MemoryAreas.CLEARMEMORY_READINGS, token);
                case MemoryAreas.SamplePoints: return DeleteMemoryAreaAsync(G2000MemoryAreas.CLEARMEMORY_IDS, token);
                case MemoryAreas.SiteQuestions: return DeleteMemoryAreaAsync(G2000MemoryAreas.CLEARMEMORY_SITEQUESTIONS, token);
                case MemoryAreas.EventLog: return DeleteMemoryAreaAsync(G2000MemoryAreas.CLEARMEMORY_EVENTLOG, token);
                case MemoryAreas.CalibrationActivity: return DeleteMemoryAreaAsync(G2000MemoryAreas.CLEARMEMORY_CALDATA, token);
                case MemoryAreas.Routes: return DeleteMemoryAreaAsync(G2000MemoryAreas.CLEARMEMORY_ROUTES, token);
                case MemoryAreas.Alarms: return DeleteMemoryAreaAsync(G2000MemoryAreas.CLEARMEMORY_ALARMS, token);
                default: return Task.FromResult(false);
            }
        }

        /// <summary>
        /// The count is 1 when the clear succeeded and 0 when it did not; it is not a number of
        /// readings.
        /// </summary>
        public async Task<int> DeleteReadings(IProgress<CommunicationProgress> progress, CancellationToken token)
            => await DeleteMemoryAreaAsync(MemoryAreas.Readings, token) ? 1 : 0;

        public async Task<int> DeleteSamplePoints(IProgress<CommunicationProgress> progress, CancellationToken token)
            => await DeleteMemoryAreaAsync(MemoryAreas.SamplePoints, token) ? 1 : 0;

        /// <summary>
        /// Readings come from DownloadReadingsAsync with the caller's progress and token.
        /// </summary>
        public Task<ReadingSet> GetReadingsAsync(IProgress<CommunicationProgress> progress, CancellationToken cancellationToken, bool resetMeasured)
            => DownloadReadingsAsync(progress, cancellationToken);

        /// <summary>
        /// The G2000 has no plug-in modules.
        /// </summary>
        public Task<ModulesList> GetInstalledModulesAsync(CancellationToken cancellationToken) => Task.FromResult(new ModulesList());

        /// <summary>
        /// Forwards to the overload that takes no progress and returns that overload's count.
        /// </summary>
        public async Task<int> WriteTechniciansAsync(List<Technician> list, IProgress<CommunicationProgress> progress, CancellationToken cancellationToken)
            => await WriteTechniciansAsync(list, cancellationToken);

        /// <summary>
        /// The settings kept in the instrument's EEPROM (the flow fail point and technician login
        /// can be written back), its capacities from the supported features, and what this
        /// protocol can control: the pump only, and the filtered, user linear and raw readings.
        /// </summary>
        public Task<InstrumentConfiguration> GetConfigurationAsync(CancellationToken cancellationToken)
        {
            // The EEPROM reads inside are synchronous, so the whole gathering runs on a pool
            // thread.
            return Task.Run(() =>
            {
                // One EEPROM byte per flag: 0 gives false and any other value gives true.
                bool Flag(ushort address) => ReadEEPROMBytes(address, 1)[0] != 0;
                // Settings passed true with no writer are fixed. FlowFailPoint and
                // TechnicianLoginEnabled pass false and a writer lambda, so they are the only ones
                // SetConfigurationAsync can write back. The flow fail point is converted with
                // Convert.ToInt16, so 25 or "25" write 25, and a value outside the short range
                // throws at write time. The login flag writes byte 1 for true and 0 for false.
                var configuration = new InstrumentConfiguration
                {
                    [ConfigurationId.FlowFailPoint] = new ConfigurationSetting(ReadEEPROMInt16(EEPROMAddresses.FlowFailPoint), false,
                        value => WriteEEPROMAsync(EEPROMAddresses.FlowFailPoint, Convert.ToInt16(value))),
                    [ConfigurationId.TechnicianLoginInstalled] = new ConfigurationSetting(Flag(EEPROMAddresses.TechnicianLoginInstalled), true),
                    [ConfigurationId.TechnicianLoginEnabled] = new ConfigurationSetting(Flag(EEPROMAddresses.TechnicianLoginEnabled), false,
                        value => WriteEEPROMAsync(EEPROMAddresses.TechnicianLoginEnabled, (byte)(Convert.ToBoolean(value) ? 1 : 0))),
                    [ConfigurationId.IsMCertsCertified] = new ConfigurationSetting(Flag(EEPROMAddresses.IsMCertsCertified), true),
                    [ConfigurationId.InternalFlowInstalled] = new ConfigurationSetting(Flag(EEPROMAddresses.InternalFlowInstalled), true),
                    [ConfigurationId.GNSSInstalled] = new ConfigurationSetting(Flag(EEPROMAddresses.GPSFItted), true),
                    [ConfigurationId.CanControlPump] = new ConfigurationSetting(true, true),
                    [ConfigurationId.CanControlSolenoid] = new ConfigurationSetting(false, true),
                    [ConfigurationId.SupportedReadingTypes] = new ConfigurationSetting(ChannelReadingTypes.Filtered | ChannelReadingTypes.UserLinear | ChannelReadingTypes.Raw, true)
                };
                // When the features reply is null, the four capacity settings are left out, so
                // callers must check that those keys are present.
                var features = GetSupportedFeatures(cancellationToken);
                if (features != null)
                {
                    configuration[ConfigurationId.MaximumReadingCount] = new ConfigurationSetting((int)features.ReadingCapacity, true);
                    configuration[ConfigurationId.MaximumSamplePointCount] = new ConfigurationSetting((int)features.IDCapacity, true);
                    configuration[ConfigurationId.MaximumIDQuestionCount] = new ConfigurationSetting((int)features.IDQuestionCount, true);
                    configuration[ConfigurationId.IDLabelLength] = new ConfigurationSetting((int)features.MaxIDLength, true);
                }
                return configuration;
            }, cancellationToken);
        }

        /// <summary>
        /// Writes the changed, writable settings; returns how many were written.
        /// </summary>
        public Task<int> SetConfigurationAsync(InstrumentConfiguration configuration, CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                // Counts only the settings actually written.
                int written = 0;
                foreach (var setting in configuration.Values)
                {
                    // Checked before each setting; settings already written stay written when
                    // cancellation stops the loop.
                    cancellationToken.ThrowIfCancellationRequested();
                    // Null entries are skipped, as are settings that are unchanged, read-only or
                    // without a writer.
                    if (setting != null && setting.IsDirty && !setting.IsReadOnly && setting.Writer != null)
                    {
                        // Wait blocks until the write finishes, so writes go one at a time in the
                        // dictionary's order. A failed write throws, which leaves this setting
                        // dirty and the later ones unwritten.
                        setting.Write().Wait();
                        // Cleared only after a successful write, so calling again does not rewrite
                        // the same value.
                        setting.IsDirty = false;
                        written++;
                    }
                }
                return written;
            }, cancellationToken);
        }

        /// <summary>
        /// Returns the exception rather than throwing it. The expression-bodied members below throw
        /// it as soon as they are called, before any task exists, so callers see it at the call and
        /// not at an await.
        /// </summary>
        private static NotSupportedException NotSupported(string job) => new NotSupportedException(job + " is not offered by the G2000 protocol");

        public Task<IFirmwareUpdate> PrepareForFirmwareUpdateAsync(FirmwareUpdateConfiguration configuration, CancellationToken token) => throw NotSupported("Firmware update");
        public Task<int> WriteSamplePointConfigurationAsync(TopLevelGroupList topLeveLGroupList, IProgress<CommunicationProgress> progress, CancellationToken token) => throw NotSupported("Writing sample point groups");
        public Task<byte> DebugOutputControlAsync(uint flags) => throw NotSupported("Debug output");
        public Task<int> WriteFileAsync(string filename, string remoteTargetFile, FileMode fileMode, int blockSize, IProgress<CommunicationProgress> progress, CancellationToken cancellationToken) => throw NotSupported("Writing a file");
        public Task<int> ReadFileAsync(string remoteFilename, string localFilename, IProgress<CommunicationProgress> progress, CancellationToken cancellationToken) => throw NotSupported("Reading a file");
        public Task<int> DeleteFileAsync(string remoteFilename) => throw NotSupported("Deleting a file");
        public Task<LocationInformation> GetLocationAsync() => throw NotSupported("The location");
        public Task<bool> GetGpsConfigurationAsync(CancellationToken cancellationToken) => throw NotSupported("The GPS configuration");
        public Task<Dictionary<byte, Dictionary<byte, object>>> GetConfigValuesAsync(string file, CancellationToken Token) => throw NotSupported("Reading a configuration map");
        public Task<byte[]> ModulePassThroughAsync(byte moduleAddress, byte[] rawPacket) => throw NotSupported("Module pass-through");
        public Task<byte[]> ModulePassThroughAsync(byte moduleAddress, byte commandId, byte[] commandData) => throw NotSupported("Module pass-through");
        public Task<DataTable> ReadTable(string table, string whereClause, int maxRecords, int offset) => throw NotSupported("Reading a table");
        public Task<int> ExecuteCommandSQL(string sql) => throw NotSupported("SQL");
        public Task<DataTable> ExecuteCommandSQLQuery(string sql) => throw NotSupported("SQL");
        public Task<int> UploadData(DataTable dataTable) => throw NotSupported("Uploading a table");
        public Task<List<ComponentVersion>> GetComponentVersionsAsync() => throw NotSupported("Component versions");
        public Task<List<GasMix>> ReadGasMixesAsync(CancellationToken cancellationToken) => throw NotSupported("Reading gas mixes");
        public Task<int> WriteGasMixesAsync(IList<GasMix> mixes, bool replaceExisting, IProgress<CommunicationProgress> progress, CancellationToken cancellationToken) => throw NotSupported("Writing gas mixes");
        public Task<int> WriteRoutesAsync(IList<SamplingRoute> routes, IProgress<CommunicationProgress> progress, CancellationToken cancellationToken) => throw NotSupported("Writing routes");
        public Task<int> WriteGenericAlarmsAsync(List<AlarmTargetSetting> Alarms, IProgress<CommunicationProgress> progress, CancellationToken token) => throw NotSupported("Writing alarms");
    }
}
