/*
 * Declares the abstract members that each concrete instrument protocol must implement. They cover
 * connection, status and clock, digital outputs and device control, channels and live readings,
 * files, configuration, SQL-style table access, and uploads of sample points, technicians, gas
 * mixes, routes and alarms. Callers work through these members without knowing which protocol sits
 * behind them. The declarations give no bodies and hold no state.
 */
namespace OBLAVIK.Instruments.Communications
{
    using OBLAVIK.Instruments.Communications.Data;
    using OBLAVIK.Instruments.Communications.SamplePoints;
    using OBLAVIK.Melletor.GasAnalyserManager.Data;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.IO;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// The rest of Instrument: the members of IInstrument that each protocol implements.
    /// </summary>
    public abstract partial class Instrument
    {
        public abstract Task<Boolean> ConnectAsync();
        public abstract void Disconnect();
        public abstract Task<InstrumentStatus> GetStatusAsync(CancellationToken cancellationToken);
        public abstract Task<bool> SetCurrentTimeAsync(DateTime time, CancellationToken cancellationToken);
        public abstract Task<DateTime> GetCurrentTimeAsync(CancellationToken cancellationToken);
        /// <summary>
        /// The two ControlOutputAsync overloads differ only in the state: this one takes a
        /// DigitalStates value, and the ushort overload below passes a raw numeric state.
        /// </summary>
        public abstract Task<bool> ControlOutputAsync(DigitalOutputs output, DigitalStates newState, CancellationToken cancellationToken);
        /// <summary>
        /// The pump and solenoid switches share ControlOutputAsync's signature, so the output and
        /// state are chosen by the caller in the same way.
        /// </summary>
        public abstract Task<bool> TurnOnOffPump(DigitalOutputs output, DigitalStates newState, CancellationToken cancellationToken);
        public abstract Task<bool> TurnOnOffSolenoid(DigitalOutputs output, DigitalStates newState, CancellationToken cancellationToken);
        public abstract Task<bool> ControlOutputAsync(DigitalOutputs output, ushort newState, CancellationToken cancellationToken);
        public abstract Task<bool> ControlDeviceAsync(ControlCommands output, Object data, CancellationToken cancellationToken);
        /// <summary>
        /// Progress here is reported as a plain int, unlike the file and upload methods, which
        /// report CommunicationProgress.
        /// </summary>
        public abstract Task<EventLog> GetEventLogAsync(IProgress<int> percent, CancellationToken cancellationToken);
        public abstract Task<List<Channel>> GetChannelsAsync(CancellationToken cancellationToken);
        /// <summary>
        /// The channels are passed as int codes, and readingTypes is a flag set that can ask for
        /// several reading kinds in one call.
        /// </summary>
        public abstract Task<List<ChannelReading>> GetChannelReadingsAsync(List<Int32> channels, ChannelReadingTypes readingTypes, CancellationToken cancellationToken);
        public abstract Task<IFirmwareUpdate> PrepareForFirmwareUpdateAsync(FirmwareUpdateConfiguration configuration, CancellationToken token);
        public abstract Task<bool> DeleteMemoryAreaAsync(MemoryAreas areas, CancellationToken token);
        public abstract Task<SamplePointOrganisation> GetSamplePointOrganisationAsync(CancellationToken token);
        public abstract Task<int> WriteSamplePointsCollectionAsync(SamplePointDataSet dataSet, IProgress<int> progress, CancellationToken token);
        public abstract Task<byte> DebugOutputControlAsync(uint flags);
        public abstract Task<int> WriteFileAsync(string filename, string remoteTargetFile, FileMode fileMode, int blockSize, IProgress<CommunicationProgress> progress, CancellationToken cancellationToken);
        public abstract Task<int> ReadFileAsync(string remoteFilename, string localFilename, IProgress<CommunicationProgress> progress, CancellationToken cancellationToken);
        public abstract Task<int> DeleteFileAsync(string remoteFilename);
        public abstract Task<LocationInformation> GetLocationAsync();
        /// <summary>
        /// The cancellation token comes before resetMeasured in this signature, unlike the other
        /// members, so positional callers must keep that order.
        /// </summary>
        public abstract Task<ReadingSet> GetReadingsAsync(IProgress<CommunicationProgress> progress, CancellationToken cancellationToken, bool resetMeasured);
        public abstract Task<ModulesList> GetInstalledModulesAsync(CancellationToken cancellationToken);
        public abstract Task<Boolean> GetGpsConfigurationAsync(CancellationToken cancellationToken);
        public abstract Task<InstrumentConfiguration> GetConfigurationAsync(CancellationToken cancellationToken);
        public abstract Task<int> SetConfigurationAsync(InstrumentConfiguration configuration, CancellationToken cancellationToken);
        /// <summary>
        /// The result is nested two levels deep, each level keyed by a byte, with untyped values
        /// that the caller must cast.
        /// </summary>
        public abstract Task<Dictionary<byte, Dictionary<byte, Object>>> GetConfigValuesAsync(string file, CancellationToken Token);
        /// <summary>
        /// There are two pass-through forms: this one takes a ready-made raw packet, and the next
        /// one takes a command id and its data for the implementation to assemble.
        /// </summary>
        public abstract Task<byte[]> ModulePassThroughAsync(byte moduleAddress, byte[] rawPacket);
        public abstract Task<byte[]> ModulePassThroughAsync(byte moduleAddress, byte commandId, byte[] commandData);
        public abstract Task<Int32> WriteTechniciansAsync(List<Technician> list, IProgress<CommunicationProgress> progress, CancellationToken cancellationToken);
        public abstract Task<List<Technician>> ReadTechniciansAsync(CancellationToken cancellationToken);
        /// <summary>
        /// This property is typed as Object, so a caller must cast it to the implementation's own
        /// handler type.
        /// </summary>
        public abstract Object InstrumentCommandHandler { get; }
        /// <summary>
        /// The maxRecords and offset parameters let a caller page through a table one window at a
        /// time.
        /// </summary>
        public abstract Task<DataTable> ReadTable(string table, string whereClause, int maxRecords, int offset);
        public abstract Task<int> ExecuteCommandSQL(string sql);
        public abstract Task<DataTable> ExecuteCommandSQLQuery(string sql);
        public abstract Task<int> UploadData(DataTable dataTable);
        public abstract Task<List<GasMix>> ReadGasMixesAsync(CancellationToken cancellationToken);
        /// <summary>
        /// The replaceExisting flag is passed through to the implementation together with the
        /// mixes.
        /// </summary>
        public abstract Task<Int32> WriteGasMixesAsync(IList<GasMix> mixes, bool replaceExisting, IProgress<CommunicationProgress> progress, CancellationToken cancellationToken);
        public abstract Task<int> WriteRoutesAsync(IList<SamplingRoute> routes, IProgress<CommunicationProgress> progress, CancellationToken cancellationToken);
        public abstract Task<Int32> WriteGenericAlarmsAsync(List<AlarmTargetSetting> Alarms, IProgress<CommunicationProgress> progress, CancellationToken token);
        public abstract Task<Int32> DeleteReadings(IProgress<CommunicationProgress> progress, CancellationToken token);
        public abstract Task<Int32> DeleteSamplePoints(IProgress<CommunicationProgress> progress, CancellationToken token);
    }
}
