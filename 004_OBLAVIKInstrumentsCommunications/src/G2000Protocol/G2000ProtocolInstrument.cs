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
        private readonly ILogger<G2000ProtocolInstrument> logger;

        /// <summary>
        /// Set while only discovery holds the connection; a normal connect takes it over.
        /// </summary>
        internal bool isConnectedForDiscovery;

        public event InstrumentRemovedHandler Removed;

        public InstrumentInformation Information { get; set; }

        public bool IsConnected { get; private set; }

        public object InstrumentCommandHandler => this;

        public G2000ProtocolInstrument(ISerialTransport transport, ILoggerFactory loggerFactory) : base(transport)
        {
            logger = loggerFactory?.CreateLogger<G2000ProtocolInstrument>();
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
            var port = Information?.Port;
            Information = await GetInformationAsync(CancellationToken.None);
            Information.Port = port;
            IsConnected = isConnectedForDiscovery = true;
            return true;
        }

        public async Task<bool> ConnectAsync()
        {
            if (!transport.IsOpen())
            {
                transport.Open();
            }
            if (Information == null)
            {
                Information = await GetInformationAsync(CancellationToken.None);
            }
            isConnectedForDiscovery = false;
            return IsConnected = true;
        }

        public void Disconnect()
        {
            Disconnect(false);
        }

        /// <summary>
        /// Ends the connection; the port stays open when discovery still owns it.
        /// </summary>
        public void Disconnect(bool keepPortOpen)
        {
            IsConnected = isConnectedForDiscovery = false;
            if (!keepPortOpen)
            {
                transport.Close();
            }
        }

        public Task<InstrumentInformation> GetInformationAsync(CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                var modelCode = ModelCode;
                logger?.LogDebug("G2000 model code {modelCode}", modelCode);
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

        public Task<bool> ControlOutputAsync(DigitalOutputs output, ushort newState, CancellationToken cancellationToken)
            => ControlOutputAsync(output, newState != 0 ? DigitalStates.On : DigitalStates.Off, cancellationToken);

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

        public async Task<int> DeleteReadings(IProgress<CommunicationProgress> progress, CancellationToken token)
            => await DeleteMemoryAreaAsync(MemoryAreas.Readings, token) ? 1 : 0;

        public async Task<int> DeleteSamplePoints(IProgress<CommunicationProgress> progress, CancellationToken token)
            => await DeleteMemoryAreaAsync(MemoryAreas.SamplePoints, token) ? 1 : 0;

        public Task<ReadingSet> GetReadingsAsync(IProgress<CommunicationProgress> progress, CancellationToken cancellationToken, bool resetMeasured)
            => DownloadReadingsAsync(progress, cancellationToken);

        /// <summary>
        /// The G2000 has no plug-in modules.
        /// </summary>
        public Task<ModulesList> GetInstalledModulesAsync(CancellationToken cancellationToken) => Task.FromResult(new ModulesList());

        public async Task<int> WriteTechniciansAsync(List<Technician> list, IProgress<CommunicationProgress> progress, CancellationToken cancellationToken)
            => await WriteTechniciansAsync(list, cancellationToken);

        private static NotSupportedException NotSupported(string job) => new NotSupportedException(job + " is not offered by the G2000 protocol");

        public Task<IFirmwareUpdate> PrepareForFirmwareUpdateAsync(FirmwareUpdateConfiguration configuration, CancellationToken token) => throw NotSupported("Firmware update");
        public Task<int> WriteSamplePointConfigurationAsync(TopLevelGroupList topLeveLGroupList, IProgress<CommunicationProgress> progress, CancellationToken token) => throw NotSupported("Writing sample point groups");
        public Task<byte> DebugOutputControlAsync(uint flags) => throw NotSupported("Debug output");
        public Task<int> WriteFileAsync(string filename, string remoteTargetFile, FileMode fileMode, int blockSize, IProgress<CommunicationProgress> progress, CancellationToken cancellationToken) => throw NotSupported("Writing a file");
        public Task<int> ReadFileAsync(string remoteFilename, string localFilename, IProgress<CommunicationProgress> progress, CancellationToken cancellationToken) => throw NotSupported("Reading a file");
        public Task<int> DeleteFileAsync(string remoteFilename) => throw NotSupported("Deleting a file");
        public Task<LocationInformation> GetLocationAsync() => throw NotSupported("The location");
        public Task<bool> GetGpsConfigurationAsync(CancellationToken cancellationToken) => throw NotSupported("The GPS configuration");
        public Task<InstrumentConfiguration> GetConfigurationAsync(CancellationToken cancellationToken) => throw NotSupported("Reading the configuration");
        public Task<int> SetConfigurationAsync(InstrumentConfiguration configuration, CancellationToken cancellationToken) => throw NotSupported("Writing the configuration");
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
