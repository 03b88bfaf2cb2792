/*
 * Simulates a gas analyser in memory. The constructor builds a reference channel and three gas
 * channels with random starting values, then seeds ten sample point ids and twenty stored readings
 * from those values. Live channel reads then move the values by small random steps. Download,
 * delete, status, clock, configuration and technician calls all read or change the same fields, so
 * a delete or a write shows up in later status, download or configuration calls. Control calls
 * report success and keep no state, except the pump and solenoid methods.
 */
using OBLAVIK.Instruments.Communications;
using OBLAVIK.Instruments.Communications.Data;
using OBLAVIK.Instruments.Communications.SamplePoints;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Channel = OBLAVIK.Instruments.Communications.Channel;

namespace OBLAVIK.Melletor.DummyInstruments
{
    /// <summary>
    /// This implements IInstrument with fixed or random data and no hardware. Members it does not
    /// simulate throw NotImplementedException, so callers must only use the connect, channel,
    /// reading, download, delete, time, information, status, output, control, module, route, alarm,
    /// technician and configuration members.
    /// </summary>
    public class DummyInstrument : IInstrument
    {
        /// <summary>
        /// Current value of each channel, keyed by channel id and seeded with a random integer in
        /// the constructor. TakeReading copies it and every live channel read changes it, so the
        /// stored readings hold the starting values while live reads move on from them.
        /// </summary>
        Dictionary<int, double> ChannelValues;
        List<Channel> Channels;
        UnitsOfMeasurement uoms;
        Random rand;
        /// <summary>
        /// Every channel gets this same array instance as its ReadingTypes. GetChannelReadingsAsync
        /// walks it in this order, so the order decides which requested type takes its random step
        /// first.
        /// </summary>
        ChannelReadingTypes[] supportedTypes;
        // What a simulated instrument keeps and serves back: its clock, pump and solenoid, stored
        // readings and sample point ids, and its written settings.
        TimeSpan clockOffset;
        /// <summary>
        /// Only the constructor adds to this list; later calls either copy it out or clear it.
        /// </summary>
        readonly List<Reading> storedReadings = new List<Reading>();
        readonly List<int> sampleIds = new List<int>();
        readonly List<Technician> technicians = new List<Technician>();
        /// <summary>
        /// SetConfigurationAsync fills this, and every GetConfigurationAsync lays it over the
        /// defaults. A later write of the same id replaces the earlier value.
        /// </summary>
        readonly Dictionary<ConfigurationId, object> writtenSettings = new Dictionary<ConfigurationId, object>();
        bool pumpOn;
        bool solenoidOpen;
        public InstrumentInformation Information { get; set; }

        public bool IsConnected { get; set; }

        public object InstrumentCommandHandler => throw new NotImplementedException();

        public event InstrumentRemovedHandler Removed;

        public DummyInstrument()
        {
            // CreateUOM sets the device ids that the GetByDeviceId lookups below depend on, so it
            // has to run before any channel is built.
            uoms = CreateUOM();
            ChannelValues = new Dictionary<int, double>();
            supportedTypes = new ChannelReadingTypes[] { ChannelReadingTypes.Filtered, ChannelReadingTypes.Integer10thPercision, ChannelReadingTypes.Integer100thPercision };
            rand = new Random();
            Channels = new List<Channel>();
            Channels.Add(new Channel() { Id = DummyChannels.Ref, Minimum = 0, Maximum = 12000, Name = "Ref", DisplayUoM = uoms.GetByDeviceId(0), InternalUoM = uoms.GetByDeviceId(0), ReadingTypes = supportedTypes });
            // Random.Next excludes its upper bound, so Ref starts between 0 and 11999, CH4 and CO2
            // between 0 and 99, and O2 between 0 and 24.
            ChannelValues.Add(DummyChannels.Ref, rand.Next(0, 12000));
            Channels.Add(new Channel() { Id = DummyChannels.CH4, Minimum = 0, Maximum = 100, Name = "CH4", DisplayUoM = uoms.GetByDeviceId(1), InternalUoM = uoms.GetByDeviceId(1), ReadingTypes = supportedTypes });
            ChannelValues.Add(DummyChannels.CH4, rand.Next(0, 100));
            Channels.Add(new Channel() { Id = DummyChannels.CO2, Minimum = 0, Maximum = 100, Name = "CO2", DisplayUoM = uoms.GetByDeviceId(1), InternalUoM = uoms.GetByDeviceId(1), ReadingTypes = supportedTypes });
            ChannelValues.Add(DummyChannels.CO2, rand.Next(0, 100));
            Channels.Add(new Channel() { Id = DummyChannels.O2, Minimum = 0, Maximum = 25, Name = "O2", DisplayUoM = uoms.GetByDeviceId(1), InternalUoM = uoms.GetByDeviceId(1), ReadingTypes = supportedTypes });
            ChannelValues.Add(DummyChannels.O2, rand.Next(0, 25));
            Information = new InstrumentInformation() { FirmwareVersion = "0.0.1", ModelCode = 0, ModelName = "FAKE", SerialNumber = "FAKE00000" };
            // 20 stored readings of the gas channels, two at each of 10 sample points.
            for (int id = 1; id <= 10; id++)
                sampleIds.Add(id);
            // Reading i+1 goes to sample point sampleIds[i % 10] and is timed i-20 minutes from
            // now. For example, i = 13 gives reading 14 at sample point 4, seven minutes ago.
            // Readings therefore span from twenty minutes ago to one minute ago, with two readings
            // per id.
            for (int i = 0; i < 20; i++)
                storedReadings.Add(TakeReading(i + 1, sampleIds[i % sampleIds.Count], DateTime.Now.AddMinutes(i - 20)));
        }

        /// <summary>
        /// Builds one reading of the gas channels, skipping the reference channel, from
        /// ChannelValues at the moment of the call. Every value is marked Filtered and Good. The
        /// constructor calls this twenty times without changing ChannelValues, so all stored
        /// readings carry the same gas values.
        /// </summary>
        private Reading TakeReading(long id, int samplePointId, DateTime time)
        {
            var reading = new Reading { Id = id, SamplePointId = samplePointId, SamplePointLabel = "ID" + samplePointId, SiteLabel = "Site 1", TimeStamp = time, Values = new List<ReadingValue>(), Answers = new List<Answer>() };
            foreach (var channel in Channels.FindAll(c => c.Id != DummyChannels.Ref))
                reading.Values.Add(new ReadingValue { ReadingId = id, ChannelId = channel.Id, DeviceChannelId = channel.Id, Property = Property(channel), ValueType = ChannelReadingTypes.Filtered, Value = new ChannelValue { Number = ChannelValues[channel.Id], Status = ReadingStatus.Good } });
            return reading;
        }

        /// <summary>
        /// Takes the unit from InternalUoM, not DisplayUoM. The two are the same unit for every
        /// channel built here.
        /// </summary>
        private static ReadingProperty Property(Channel channel)
        {
            return new ReadingProperty { PropertyType = ReadingPropertyTypes.Channel, ChannelId = channel.Id, Name = channel.Name, UoMId = channel.InternalUoM.Id, UoMName = channel.InternalUoM.Name };
        }

        /// <summary>
        /// Gives the "N/A" unit device id 0 and the unit with symbol "%" device id 1. These are the
        /// ids the constructor passes to GetByDeviceId for the reference channel and the gas
        /// channels.
        /// </summary>
        private UnitsOfMeasurement CreateUOM()
        {
            var uoms = UnitsOfMeasurement.Load();
            uoms["N/A"].DeviceId = 0;
            uoms.FindBySymbol("%").DeviceId = 1;
            return uoms;
        }

        /// <summary>
        /// Connecting always succeeds. No other member checks IsConnected, so every call behaves
        /// the same whether connected or not.
        /// </summary>
        public Task<bool> ConnectAsync()
        {
            IsConnected = true;
            return Task.FromResult(IsConnected);
        }

        public void Disconnect()
        {
            IsConnected = false;
        }

        /// <summary>
        /// Returns one ChannelReading per requested id that ChannelValues knows. For each reading
        /// type in the readingTypes flags, the stored value takes a random step and the new value
        /// is both returned and kept.
        /// </summary>
        public Task<List<ChannelReading>> GetChannelReadingsAsync(List<int> channels, ChannelReadingTypes readingTypes, CancellationToken cancellationToken)
        {
            var readings = new List<ChannelReading>();
            foreach (var channel in channels)
            {
                // Unknown channel ids are skipped silently, so the result can hold fewer entries
                // than were requested. A repeated id gets two entries and two sets of steps.
                if (ChannelValues.ContainsKey(channel))
                {
                    var reading = new ChannelReading() { Id = channel };
                    // The entry is added before any flag is tested, so a request whose flags match
                    // no supported type still returns an entry, with no values in it.
                    readings.Add(reading);
                    foreach (var requestedType in supportedTypes)
                    {
                        if ((readingTypes & requestedType) != 0)
                        {
                            // Random.Next(-2, 2) gives -2 to 1. Each requested type steps from the
                            // value the previous type left behind. For example, with a stored 40,
                            // Filtered and Integer10thPercision, and steps -1 then +1, Filtered
                            // gets 39, Integer10thPercision gets 40, and 40 is kept.
                            var number = ChannelValues[channel] + rand.Next(-2, 2);
                            reading.Values[requestedType] = new ChannelValue() { Number = number, Status = ReadingStatus.Good };
                            ChannelValues[channel] = number;
                        }
                    }
                }
            }
            return Task.FromResult(readings);
        }
        /// <summary>
        /// Hands out the live list itself, so a caller that changes it changes this instrument's
        /// channels. ChannelValues does not change with it.
        /// </summary>
        public Task<List<Channel>> GetChannelsAsync(CancellationToken cancellationToken)
        {
            return Task.FromResult(Channels);
        }
        /// <summary>
        /// The offset is zero until SetCurrentTimeAsync sets it, so the simulated clock runs at
        /// local speed.
        /// </summary>
        public Task<DateTime> GetCurrentTimeAsync(CancellationToken cancellationToken)
        {
            return Task.FromResult(DateTime.Now + clockOffset);
        }
        public Task<InstrumentInformation> GetInformationAsync(CancellationToken cancellationToken)
        {
            return Task.FromResult(Information);
        }
        public Task<InstrumentStatus> GetStatusAsync(CancellationToken cancellationToken)
        {
            // The counts are those of the stored readings and sample point ids, the pump and
            // solenoid as last set; the battery and memory are fixed. FactoryServiceDueDate is the current time and LastServiceDate is
            // one hour before it, so both change on every call.
            return Task.FromResult(new InstrumentStatus() { BatteryPercentage = 19, AvailableMemoryPercentage = 100, QtyOfIds = sampleIds.Count, QtyOfReadings = storedReadings.Count,
                PumpState = pumpOn ? PumpStates.On : PumpStates.Off, SolenoidState = solenoidOpen ? DigitalStates.On : DigitalStates.Off, FactoryServiceDueDate = DateTime.Now, LastServiceDate = DateTime.Now.Subtract(new TimeSpan(1, 0, 0)) });
        }
        /// <summary>
        /// The command and its data are ignored, and success is reported.
        /// </summary>
        public Task<bool> ControlDeviceAsync(ControlCommands output, object data, CancellationToken cancellationToken)
        {
            return Task.FromResult(true);
        }

        public Task<bool> ControlOutputAsync(DigitalOutputs output, DigitalStates newState, CancellationToken cancellationToken)
        {
            // On maps to 1 and any other state maps to 0. The ushort overload it calls keeps
            // nothing, so this changes no state.
            return ControlOutputAsync(output, (ushort)(newState == DigitalStates.On ? 1 : 0), cancellationToken);
        }

        /// <summary>
        /// Only these two methods change the pump and solenoid state that GetStatusAsync reports.
        /// Their output argument is ignored.
        /// </summary>
        public Task<bool> TurnOnOffPump(DigitalOutputs output, DigitalStates newState, CancellationToken cancellationToken)
        {
            pumpOn = newState == DigitalStates.On;
            return Task.FromResult(true);
        }

        public Task<bool> TurnOnOffSolenoid(DigitalOutputs output, DigitalStates newState, CancellationToken cancellationToken)
        {
            solenoidOpen = newState == DigitalStates.On;
            return Task.FromResult(true);
        }

        public Task<byte> DebugOutputControlAsync(uint flags)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Only one listed area is cleared per call. Any value outside the three cases returns
        /// false and clears nothing.
        /// </summary>
        public Task<bool> DeleteMemoryAreaAsync(MemoryAreas areas, CancellationToken token)
        {
            switch (areas)
            {
                case MemoryAreas.Readings:
                    storedReadings.Clear();
                    break;
                case MemoryAreas.SamplePoints:
                    sampleIds.Clear();
                    break;
                // No alarms are kept, so there is nothing to clear; success is still reported.
                case MemoryAreas.Alarms:
                    break;
                default:
                    return Task.FromResult(false);
            }
            return Task.FromResult(true);
        }

        /// <summary>
        /// The reset argument is ignored, so the readings stay after a download until a delete
        /// clears them. The set holds a copy of the list, so callers cannot change the stored
        /// readings through it.
        /// </summary>
        public Task<ReadingSet> GetReadingsAsync(IProgress<CommunicationProgress> progress, CancellationToken cancellationToken, bool reset)
        {
            // The stored readings are served, as an instrument keeps them after a download.
            var set = new ReadingSet { Readings = new List<Reading>(storedReadings), PropertyList = Channels.FindAll(c => c.Id != DummyChannels.Ref).ConvertAll(Property) };
            // Progress is reported once, already complete, with the reading count.
            progress?.Report(new CommunicationProgress(ProgressStates.CompletedOK, 1, 1, set.Readings.Count, set.Readings.Count));
            return Task.FromResult(set);
        }

        public Task<EventLog> GetEventLogAsync(IProgress<int> percent, CancellationToken cancellationToken)
        {
            throw new NotImplementedException();
        }

        public Task<SamplePointOrganisation> GetSamplePointOrganisationAsync(CancellationToken token)
        {
            throw new NotImplementedException();
        }

        public Task<bool> PrepareForFirmwareUpdateAsync(CancellationToken token)
        {
            throw new NotImplementedException();
        }

        public Task<int> ReadFileAsync(string remoteFilename, string localFilename)
        {
            throw new NotImplementedException();
        }

        public Task<bool> SetCurrentTimeAsync(DateTime time, CancellationToken cancellationToken)
        {
            // The offset is what keeps the set time running. For example, setting 10:00 when local
            // time is 09:30 stores +30 minutes, and a read five minutes later returns 10:05.
            clockOffset = time - DateTime.Now;
            return Task.FromResult(true);
        }

        public Task<int> WriteSamplePointConfigurationAsync(TopLevelGroupList topLeveLGroupList, IProgress<CommunicationProgress> progress, CancellationToken token)
        {
            throw new NotImplementedException();
        }

        public Task<int> WriteSamplePointsCollectionAsync(SamplePointDataSet dataSet, IProgress<int> progress, CancellationToken token)
        {
            throw new NotImplementedException();
        }

        public Task<LocationInformation> GetLocationAsync()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// A new fixed list is built on each call, with one module carrying CH4 and CO2 parameters
        /// and none for O2.
        /// </summary>
        public Task<ModulesList> GetInstalledModulesAsync(CancellationToken cancellationToken)
        {
            var modules = new ModulesList();
            var module = new Module() { FirmwareVersion = new Version(1, 2, 0), CanUserSwap = false, SerialNumber = "sn12" };
            module.Parameters = new List<ModuleParameter>();
            module.Parameters.Add(new ModuleGasParameter() { Name = "CH4", Maximum = 100, UoMName = "%" });
            module.Parameters.Add(new ModuleGasParameter() { Name = "CO2", Maximum = 100, UoMName = "%" });
            modules.Add(module);
            return Task.FromResult(modules);
        }

        public async Task<bool> GetGpsConfigurationAsync(CancellationToken cancellationToken)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// A new configuration is built on each call, so a caller's edits to it have no effect here
        /// until passed to SetConfigurationAsync.
        /// </summary>
        public Task<InstrumentConfiguration> GetConfigurationAsync(CancellationToken cancellationToken)
        {
            var configuration = new InstrumentConfiguration();
            configuration[ConfigurationId.MeasurementInterval] = new ConfigurationSetting() { Value = 500, IsReadOnly = true };
            // The value is a combination of the reading-type flags.
            configuration[ConfigurationId.SupportedReadingTypes] = new ConfigurationSetting() { Value = ChannelReadingTypes.Integer10thPercision | ChannelReadingTypes.Filtered | ChannelReadingTypes.Integer100thPercision };
            configuration[ConfigurationId.AveragingTime] = new ConfigurationSetting() { Value = 5, IsReadOnly = true };
            configuration[ConfigurationId.ExpectedRefPresent] = new ConfigurationSetting() { Value = -155, IsReadOnly = true };
            // BarometricPressureEnabled and SupportedReadingTypes are the only defaults not marked
            // read-only here.
            configuration[ConfigurationId.BarometricPressureEnabled] = new ConfigurationSetting() { Value = false };
            configuration[ConfigurationId.MaximumReadingCount] = new ConfigurationSetting() { Value = 1000, IsReadOnly = true };
            configuration[ConfigurationId.MaximumSamplePointCount] = new ConfigurationSetting() { Value = 500, IsReadOnly = true };
            // The settings written before stand in place of the defaults.
            foreach (var written in writtenSettings)
                configuration[written.Key].Value = written.Value;
            return Task.FromResult(configuration);
        }

        /// <summary>
        /// Stores only settings that are non-null, dirty and not read-only, and returns how many it
        /// stored. For example, three dirty settings of which one is read-only return 2.
        /// </summary>
        public Task<int> SetConfigurationAsync(InstrumentConfiguration configuration, CancellationToken cancellationToken)
        {
            int written = 0;
            foreach (var setting in configuration)
            {
                if (setting.Value != null && setting.Value.IsDirty && !setting.Value.IsReadOnly)
                {
                    writtenSettings[setting.Key] = setting.Value.Value;
                    // IsDirty is cleared on the caller's own setting. Passing the same
                    // configuration again therefore stores nothing and returns 0 unless it was
                    // changed in between.
                    setting.Value.IsDirty = false;
                    written++;
                }
            }
            return Task.FromResult(written);
        }

        Task<IFirmwareUpdate> IInstrument.PrepareForFirmwareUpdateAsync(FirmwareUpdateConfiguration cfg, CancellationToken token)
        {
            throw new NotImplementedException();
        }

        public Task<int> WriteFileAsync(string filename, string remoteTargetFile, FileMode fileMode, int blockSize, CancellationToken cancellationToken)
        {
            throw new NotImplementedException();
        }

        public Task<byte[]> ModulePassThroughAsync(byte moduleAddress, byte[] rawPacket)
        {
            throw new NotImplementedException();
        }
        public Task<byte[]> ModulePassThroughAsync(byte moduleAddress, byte commandId, byte[] commandData)
        {
            throw new NotImplementedException();
        }

        public Task<DataTable> ReadTable(string table, string whereClause, int maxRecords, int offset)
        {
            throw new NotImplementedException();
        }
        public Task<int> ExecuteRawSQL(string sql)
        {
            throw new NotImplementedException();
        }
        public Task<int> ExecuteCommandSQL(string sql)
        {
            throw new NotImplementedException();
        }
        public Task<DataTable> ExecuteCommandSQLQuery(string sql)
        {
            throw new NotImplementedException();
        }
        public Task<int> UploadData(DataTable dataTable)
        {
            throw new NotImplementedException();
        }

        public Task<List<ComponentVersion>> GetComponentVersionsAsync()
        {
            throw new NotImplementedException();
        }

        public Task<int> WriteTechniciansAsync(List<Technician> list, IProgress<CommunicationProgress> progress, CancellationToken cancellationToken)
        {
            // The written technicians replace those kept, as an upload replaces the instrument's list.
            technicians.Clear();
            // The kept list is emptied before the new one is added. If list is null, AddRange
            // throws after the old technicians are already gone.
            technicians.AddRange(list);
            return Task.FromResult(list.Count);
        }

        public Task<List<Technician>> ReadTechniciansAsync(CancellationToken cancellationToken)
        {
            // Returns a copy, so callers cannot change the kept technicians through it.
            return Task.FromResult(new List<Technician>(technicians));
        }

        public Task<List<GasMix>> ReadGasMixesAsync(CancellationToken cancellationToken)
        {
            throw new NotImplementedException();
        }

        public Task<int> WriteGasMixesAsync(IList<GasMix> mixes, bool replaceExisting, IProgress<CommunicationProgress> progress, CancellationToken cancellationToken)
        {
            throw new NotImplementedException();
        }

        public Task<int> WriteFileAsync(string filename, string remoteTargetFile, FileMode fileMode, int blockSize, IProgress<CommunicationProgress> progress, CancellationToken cancellationToken)
        {
            throw new NotImplementedException();
        }

        public Task<int> ReadFileAsync(string remoteFilename, string localFilename, IProgress<CommunicationProgress> progress, CancellationToken cancellationToken)
        {
            throw new NotImplementedException();
        }

        public Task<int> DeleteFileAsync(string remoteFilename)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The routes are not kept, and 0 is returned.
        /// </summary>
        public Task<int> WriteRoutesAsync(IList<SamplingRoute> routes, IProgress<CommunicationProgress> progress, CancellationToken cancellationToken)
        {
            return Task.FromResult(0);
        }

        /// <summary>
        /// The state is ignored and nothing is recorded; success is always reported.
        /// </summary>
        public Task<bool> ControlOutputAsync(DigitalOutputs output, ushort newState, CancellationToken cancellationToken)
        {
            return Task.FromResult(true);
        }

        public Task<Dictionary<byte, Dictionary<byte, object>>> GetConfigValuesAsync(string file, CancellationToken Token)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The alarms are not kept, and 0 is returned.
        /// </summary>
        public Task<int> WriteGenericAlarmsAsync(List<AlarmTargetSetting> Alarms, IProgress<CommunicationProgress> progress, CancellationToken token)
        {
            return Task.FromResult(0);
        }

        /// <summary>
        /// Clears the same list as DeleteMemoryAreaAsync with Readings. It returns 0 rather than
        /// the number cleared and reports no progress.
        /// </summary>
        public Task<int> DeleteReadings(IProgress<CommunicationProgress> progress, CancellationToken token)
        {
            storedReadings.Clear();
            return Task.FromResult(0);
        }

        public Task<int> DeleteSamplePoints(IProgress<CommunicationProgress> progress, CancellationToken token)
        {
            // Clears the same list as DeleteMemoryAreaAsync with SamplePoints, so GetStatusAsync
            // then reports no ids. It returns 0.
            sampleIds.Clear();
            return Task.FromResult(0);
        }
    }

    /// <summary>
    /// Channel ids shared by the channel list and ChannelValues. The fields are static and
    /// writable, and Ref is read each time the reference channel is filtered out, so the values
    /// must stay as they were when an instrument was built.
    /// </summary>
    public static class DummyChannels
    {
        public static byte Ref = 33;
        public static byte CH4 = 1;
        public static byte CO2 = 2;
        public static byte O2 = 3;
    }
}
