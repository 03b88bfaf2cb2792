/*
 * Completes the G5000 IInstrument surface. The ushort output call and the pump and solenoid calls
 * funnel into the DigitalStates ControlOutputAsync overload. Component versions are built from
 * GetSoftwareComponentsAsync, and reading and sample-point deletes go through
 * DeleteMemoryAreaAsync. Every other member here throws a NotSupportedException from NotSupported
 * at the moment it is called, rather than returning a faulted task.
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
using Semver;

namespace OBLAVIK.Instruments.Communications.G5000RNDISProtocol
{
    /// <summary>
    /// The rest of IInstrument for the G5000 over USB RNDIS. The outputs, component versions and
    /// deletes go through the instrument's HTTP interface; the database, file reading, module and
    /// SQL jobs belong to the Melletor protocol and the G5000 interface has no request for them.
    /// </summary>
    public partial class G5000ProtocolInstrument
    {
        /// <summary>
        /// Any nonzero state means On: 0 gives Off, while 1 or 255 give On.
        /// </summary>
        public Task<bool> ControlOutputAsync(DigitalOutputs output, ushort newState, CancellationToken cancellationToken)
            => ControlOutputAsync(output, newState != 0 ? DigitalStates.On : DigitalStates.Off, cancellationToken);

        /// <summary>
        /// The output is passed on unchanged; this method and the solenoid one differ only in name.
        /// </summary>
        public Task<bool> TurnOnOffPump(DigitalOutputs output, DigitalStates newState, CancellationToken cancellationToken)
            => ControlOutputAsync(output, newState, cancellationToken);

        public Task<bool> TurnOnOffSolenoid(DigitalOutputs output, DigitalStates newState, CancellationToken cancellationToken)
            => ControlOutputAsync(output, newState, cancellationToken);

        /// <summary>Each installed application whose file version can be read, with that version.</summary>
        public async Task<List<ComponentVersion>> GetComponentVersionsAsync()
        {
            // This member takes no token, so the component query cannot be cancelled.
            var apps = await GetSoftwareComponentsAsync(CancellationToken.None);
            // Applications without a FileVersion are dropped. A negative Minor or Build becomes 0,
            // so 4.2 with Build -1 gives 4.2.0, and parts past Build are not carried into the
            // SemVersion. Major is passed as it stands.
            return apps.Where(a => a.FileVersion != null).Select(a => new ComponentVersion(a.Filename,
                new SemVersion(a.FileVersion.Major, Math.Max(a.FileVersion.Minor, 0), Math.Max(a.FileVersion.Build, 0)))).ToList();
        }

        /// <summary>
        /// The count is 1 when the clear succeeded and 0 when it did not, not a number of readings;
        /// the sample-point delete below works the same way.
        /// </summary>
        public async Task<int> DeleteReadings(IProgress<CommunicationProgress> progress, CancellationToken token)
            => await DeleteMemoryAreaAsync(MemoryAreas.Readings, token) ? 1 : 0;

        public async Task<int> DeleteSamplePoints(IProgress<CommunicationProgress> progress, CancellationToken token)
            => await DeleteMemoryAreaAsync(MemoryAreas.SamplePoints, token) ? 1 : 0;

        /// <summary>
        /// Returns the exception rather than throwing it. Each member below throws it synchronously
        /// through a throw expression, so a caller sees it at the call itself, before any await.
        /// </summary>
        private static NotSupportedException NotSupported(string job) => new NotSupportedException(job + " is not offered by the G5000 RNDIS interface");

        public Task<EventLog> GetEventLogAsync(IProgress<int> percent, CancellationToken cancellationToken) => throw NotSupported("The event log");
        public Task<int> WriteSamplePointsCollectionAsync(SamplePointDataSet dataSet, IProgress<int> progress, CancellationToken token) => throw NotSupported("Writing sample points");
        public Task<int> WriteSamplePointConfigurationAsync(TopLevelGroupList topLeveLGroupList, IProgress<CommunicationProgress> progress, CancellationToken token) => throw NotSupported("Writing sample points");
        public Task<int> ReadFileAsync(string remoteFilename, string localFilename, IProgress<CommunicationProgress> progress, CancellationToken cancellationToken) => throw NotSupported("Reading a file");
        public Task<LocationInformation> GetLocationAsync() => throw NotSupported("The location");
        public Task<ReadingSet> GetReadingsAsync(IProgress<CommunicationProgress> progress, CancellationToken cancellationToken, bool resetMeasured) => throw NotSupported("Downloading readings");
        public Task<bool> GetGpsConfigurationAsync(CancellationToken cancellationToken) => throw NotSupported("The GPS configuration");
        public Task<int> SetConfigurationAsync(InstrumentConfiguration configuration, CancellationToken cancellationToken) => throw NotSupported("Writing the configuration");
        public Task<Dictionary<byte, Dictionary<byte, object>>> GetConfigValuesAsync(string file, CancellationToken Token) => throw NotSupported("Reading a configuration map");
        public Task<byte[]> ModulePassThroughAsync(byte moduleAddress, byte[] rawPacket) => throw NotSupported("Module pass-through");
        public Task<byte[]> ModulePassThroughAsync(byte moduleAddress, byte commandId, byte[] commandData) => throw NotSupported("Module pass-through");
        public Task<int> WriteTechniciansAsync(List<Technician> list, IProgress<CommunicationProgress> progress, CancellationToken cancellationToken) => throw NotSupported("Writing technicians");
        public Task<List<Technician>> ReadTechniciansAsync(CancellationToken cancellationToken) => throw NotSupported("Reading technicians");
        public Task<DataTable> ReadTable(string table, string whereClause, int maxRecords, int offset) => throw NotSupported("Reading a table");
        public Task<int> ExecuteCommandSQL(string sql) => throw NotSupported("SQL");
        public Task<DataTable> ExecuteCommandSQLQuery(string sql) => throw NotSupported("SQL");
        public Task<int> UploadData(DataTable dataTable) => throw NotSupported("Uploading a table");
        public Task<List<GasMix>> ReadGasMixesAsync(CancellationToken cancellationToken) => throw NotSupported("Reading gas mixes");
        public Task<int> WriteGasMixesAsync(IList<GasMix> mixes, bool replaceExisting, IProgress<CommunicationProgress> progress, CancellationToken cancellationToken) => throw NotSupported("Writing gas mixes");
        public Task<int> WriteRoutesAsync(IList<SamplingRoute> routes, IProgress<CommunicationProgress> progress, CancellationToken cancellationToken) => throw NotSupported("Writing routes");
        public Task<int> WriteGenericAlarmsAsync(List<AlarmTargetSetting> Alarms, IProgress<CommunicationProgress> progress, CancellationToken token) => throw NotSupported("Writing alarms");
    }
}
