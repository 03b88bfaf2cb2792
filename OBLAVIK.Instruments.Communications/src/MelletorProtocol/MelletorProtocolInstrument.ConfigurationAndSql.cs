/*
 * Reads the instrument's settings into an InstrumentConfiguration, one awaited parameter request
 * at a time, and attaches writer delegates to the editable entries. SetConfigurationAsync later
 * runs those writers for entries marked dirty, so the two methods share the settings through the
 * configuration object rather than through fields. The SQL helpers open a query, fetch records
 * until none come back, close the query, and then turn the reply into a DataTable. UploadData
 * sends a table in batches and returns how many rows are left unsent. WriteTechniciansAsync copies
 * the instrument's database file to a temporary file, edits it with Entity Framework Core over
 * SQLite, uploads it and hot-swaps it in.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using Microsoft.EntityFrameworkCore;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Timers;
using OBLAVIK.Instruments.Communications.Data;
using System.Threading;
using System.Threading.Tasks;
using OBLAVIK.Instruments.Communications.MelletorProtocol.Data;
using OBLAVIK.Instruments.Melletor.Models;
using OBLAVIK.Melletor.GasAnalyserManager.Data;

namespace OBLAVIK.Instruments.Communications.MelletorProtocol
{
    /// <summary>
    /// Implements the Melletor Protocol as <see cref="IInstrument"/>
    /// </summary>
    public partial class MelletorProtocolInstrument : IInstrument
    {
        /// <summary>
        /// Fetches the Instrument's Configuration.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token. (<see cref="CancellationTokenSource.Cancel()"/>) to cancel the operation.</param>
        public async Task<InstrumentConfiguration> GetConfigurationAsync(CancellationToken cancellationToken)
        {
            // Each entry holds either a fixed value or a value read from the instrument. Writable
            // entries also hold a lambda that captures melletorCommands and does nothing until
            // SetConfigurationAsync invokes it.
            InstrumentConfiguration config = new InstrumentConfiguration();
            // This value is used twice, for GNSSInstalled and again for GNSSEnabled below.
            var gps = await melletorCommands.GetConfigurationParameterAsync(ConfigurationTypes.TYPE_CFG_IDENTITY, 2);

            config[ConfigurationId.GNSSInstalled] = new ConfigurationSetting(gps);

            config[ConfigurationId.WiFiInstalled] = new ConfigurationSetting(true);

            var gamsoftConnected = await melletorCommands.GetConfigurationParameterAsync(ConfigurationTypes.TYPE_CFG_IDENTITY, 35);

            // This writer passes MelletorDataTypes.Boolean explicitly, which most other writers
            // here do not.
            config[ConfigurationId.GamsoftConnected] = new ConfigurationSetting(gamsoftConnected, false,
                v => melletorCommands.SetConfigurationParameterAsync(0, 35, 0, v, MelletorDataTypes.Boolean));

            var bt =
                await melletorCommands.GetConfigurationParameterAsync(ConfigurationTypes.TYPE_CFG_IDENTITY, 12);

            config[ConfigurationId.BluetoothInstalled] = new ConfigurationSetting(bt);

            // Reuses the gps reply instead of reading a separate parameter.
            config[ConfigurationId.GNSSEnabled] =
                new ConfigurationSetting(gps, false);

            config[ConfigurationId.CanDisableGNSS] =
                new ConfigurationSetting(false, false);

            config[ConfigurationId.NavigationEnabled] =
                new ConfigurationSetting(false);

            // A fixed flag set is reported here rather than a value read from the instrument.
            ChannelReadingTypes readingTypes = (ChannelReadingTypes)23;

            config[ConfigurationId.SupportedReadingTypes] = new ConfigurationSetting(readingTypes);


            var recordTemperature = await melletorCommands.GetConfigurationParameterAsync(ConfigurationTypes.TYPE_CFG_IDENTITY, 21);

            config[ConfigurationId.DefaultRecordTemperature] = new ConfigurationSetting(recordTemperature, false,
                v => melletorCommands.SetConfigurationParameterAsync(0, 21, 0, v));

            var residualN = await melletorCommands.GetConfigurationParameterAsync(ConfigurationTypes.TYPE_CFG_IDENTITY, 32);

            // When the read yields null, the key is still filled, with false, no writer and true
            // as the second argument, so callers can always look it up.
            if (residualN != null)
            {
                config[ConfigurationId.ReadResidualN] = new ConfigurationSetting(residualN, false,
                    v => melletorCommands.SetConfigurationParameterAsync(0, 32, 0, v));
            }
            else
            {
                config[ConfigurationId.ReadResidualN] = new ConfigurationSetting(false, true);
            }

            var recordPressure = await melletorCommands.GetConfigurationParameterAsync(ConfigurationTypes.TYPE_CFG_IDENTITY, 45);

            // The null fallback follows the same pattern as ReadResidualN above.
            if (recordPressure != null)
            {
                config[ConfigurationId.DefaultRecordPressure] = new ConfigurationSetting(recordPressure, false,
                    v => melletorCommands.SetConfigurationParameterAsync(0, 45, 0, v));
            }
            else
            {
                config[ConfigurationId.DefaultRecordPressure] = new ConfigurationSetting(false, true);
            }

            config[ConfigurationId.MaximumSiteQuestionCount] = new ConfigurationSetting(12);
            config[ConfigurationId.MaximumIDQuestionCount] = new ConfigurationSetting(12);

            var sampleCount = await melletorCommands.GetConfigurationParameterAsync(ConfigurationTypes.TYPE_CFG_IDENTITY, 4);

            // The reply is boxed, so it has to be unboxed to its exact type, ushort, before it is
            // widened to int. Unboxing straight to int throws InvalidCastException, and a null
            // reply throws NullReferenceException.
            config[ConfigurationId.MaximumSamplePointCount] = new ConfigurationSetting((int)(ushort)sampleCount);

            var readingCount = await melletorCommands.GetConfigurationParameterAsync(ConfigurationTypes.TYPE_CFG_IDENTITY, 3);

            config[ConfigurationId.MaximumReadingCount] = new ConfigurationSetting((int)(ushort)readingCount);

            var flowIsInstalled =
                await melletorCommands.GetConfigurationParameterAsync(ConfigurationTypes.TYPE_CFG_IDENTITY, 10);

            config[ConfigurationId.InternalFlowInstalled] = new ConfigurationSetting(flowIsInstalled);

            var isMCertsCertified =
                await melletorCommands.GetConfigurationParameterAsync(ConfigurationTypes.TYPE_CFG_IDENTITY, 5);

            config[ConfigurationId.IsMCertsCertified] = new ConfigurationSetting(isMCertsCertified);

            var isTecnicianLoginInstalled =
                await melletorCommands.GetConfigurationParameterAsync(ConfigurationTypes.TYPE_CFG_IDENTITY, 11);

            config[ConfigurationId.TechnicianLoginInstalled] = new ConfigurationSetting(isTecnicianLoginInstalled);

            var isTecnicianLoginErabled =
                await melletorCommands.GetConfigurationParameterAsync(ConfigurationTypes.TYPE_CFG_CFG, 23);

            config[ConfigurationId.TechnicianLoginEnabled] = new ConfigurationSetting(isTecnicianLoginErabled, false,
                v => melletorCommands.SetConfigurationParameterAsync(4, 23, 0, v));

            var autoPowerOffEnabled = await melletorCommands.GetConfigurationParameterAsync(ConfigurationTypes.TYPE_CFG_CFG, 14);
            config[ConfigurationId.AutoPowerOffEnabled] = new ConfigurationSetting(autoPowerOffEnabled, false,
                v => melletorCommands.SetConfigurationParameterAsync(4, 14, 0, v));

            var autoPowerOffDelay = await melletorCommands.GetConfigurationParameterAsync(ConfigurationTypes.TYPE_CFG_CFG, 1);

            // The writer reverses the conversion by narrowing the caller's int to ushort. In an
            // unchecked context, values outside 0 to 65535 are truncated.
            config[ConfigurationId.AutoPowerOffDelaysSeconds] = new ConfigurationSetting((int)(ushort)autoPowerOffDelay, false,
                v => melletorCommands.SetConfigurationParameterAsync(4, 1, 0, (ushort)(int)v));

            var gpsAvailable = await melletorCommands.GetConfigurationParameterAsync(ConfigurationTypes.TYPE_CFG_IDENTITY, 38);
            // A null reply becomes false, so this entry always holds a Boolean.
            config[ConfigurationId.GPSLocation] = new ConfigurationSetting(gpsAvailable ?? false, false,
                v => melletorCommands.SetConfigurationParameterAsync(0, 38, 0, v));

            var gps_timeoffset = await melletorCommands.GetConfigurationParameterAsync(ConfigurationTypes.TYPE_CFG_IDENTITY, 39);

            // A null reply defaults to 5, so a reply of 3 gives 3 and a missing reply gives 5. A
            // non-null reply must be a boxed ushort.
            config[ConfigurationId.TimeZoneOffset] = new ConfigurationSetting((int?)(ushort?)gps_timeoffset ?? 5, false,
                v => melletorCommands.SetConfigurationParameterAsync(0, 39, 0, (ushort)(int)v));

            var purgeTime =
                await melletorCommands.GetConfigurationParameterAsync(ConfigurationTypes.TYPE_CFG_CFG, 13);

            config[ConfigurationId.PowerOffPurgeTime] = new ConfigurationSetting((int)(ushort)purgeTime, false,
                v => melletorCommands.SetConfigurationParameterAsync(4, 13, 0, (ushort)(int)v));

            var autoBacklightDim =
                await melletorCommands.GetConfigurationParameterAsync(ConfigurationTypes.TYPE_CFG_CFG, 51);

            config[ConfigurationId.AutoBacklightEnabled] = new ConfigurationSetting(autoBacklightDim, false,
                v => melletorCommands.SetConfigurationParameterAsync(4, 51, 0, v));

            var min = await melletorCommands.GetConfigurationParameterAsync(ConfigurationTypes.TYPE_CFG_CFG, 49);
            // secs is unboxed as a byte right away, and min is unboxed in the same way below, so
            // both replies must box bytes.
            var secs = (byte)await melletorCommands.GetConfigurationParameterAsync(ConfigurationTypes.TYPE_CFG_CFG, 50);


            // Two parameters are combined into one delay. For example, 2 minutes and 30 seconds
            // give 150, and the writer splits 150 back into 150/60 = 2 and 150%60 = 30. The two
            // writes run in order, so if the second one throws, only the minutes have changed.
            // Minutes are stored in a byte, so delays up to 255*60+59 = 15359 seconds round-trip.
            config[ConfigurationId.BacklightDimDelaySeconds] = new ConfigurationSetting(((byte)min) * 60 + secs, false, async v =>
            {
                int delay = (int)v;
                byte delayMins = (byte)(delay / 60);
                byte delaySecs = (byte)(delay % 60);
                await melletorCommands.SetConfigurationParameterAsync(4, 49, 0, delayMins);
                await melletorCommands.SetConfigurationParameterAsync(4, 50, 0, delaySecs);
            });

            var isDST =
                await melletorCommands.GetConfigurationParameterAsync(ConfigurationTypes.TYPE_CFG_CFG, 45);

            config[ConfigurationId.InDST] = new ConfigurationSetting(isDST, false,
                v => melletorCommands.SetConfigurationParameterAsync(4, 45, 0, v));

            var canSetFromGNSS =
                await melletorCommands.GetConfigurationParameterAsync(ConfigurationTypes.TYPE_CFG_CFG, 43);

            config[ConfigurationId.SetClockFromGNSS] = new ConfigurationSetting(canSetFromGNSS, false,
                v => melletorCommands.SetConfigurationParameterAsync(4, 43, 0, v));

            var timeZoneId = await melletorCommands.GetConfigurationParameterAsync(ConfigurationTypes.TYPE_CFG_CFG, 44);
            // Unlike the ushort entries, this reply must box a byte, and the writer narrows it
            // back to byte.
            config[ConfigurationId.TimeZoneId] = new ConfigurationSetting((int)(byte)timeZoneId, false,
                v => melletorCommands.SetConfigurationParameterAsync(4, 44, 0, (byte)(int)v));

            var flowFailPoint =
                await melletorCommands.GetConfigurationParameterAsync(ConfigurationTypes.TYPE_CFG_CFG, 20);

            // The (float) cast is an unboxing cast, so the reply must box a float.
            config[ConfigurationId.FlowFailPoint] = new ConfigurationSetting((float)flowFailPoint, false,
                v => melletorCommands.SetConfigurationParameterAsync(4, 20, 0, (float)v));

            var canEditId =
                await melletorCommands.GetConfigurationParameterAsync(ConfigurationTypes.TYPE_CFG_CFG, 5);

            config[ConfigurationId.CanEditID] = new ConfigurationSetting(canEditId, false,
                v => melletorCommands.SetConfigurationParameterAsync(4, 5, 0, v));

            // These capabilities are fixed values and are not queried.
            config[ConfigurationId.CanControlPump] =
                new ConfigurationSetting(true);
            config[ConfigurationId.CanControlSolenoid] =
                new ConfigurationSetting(true);
            config[ConfigurationId.CanReadChannelData] =
                new ConfigurationSetting(true);
            config[ConfigurationId.CanRestoreCalToFactory] =
                new ConfigurationSetting(true);

            config[ConfigurationId.CanSetAdvancedClock] =
                new ConfigurationSetting(true, false);
            config[ConfigurationId.CanControlBackLight] =
                new ConfigurationSetting(true, false);

            config[ConfigurationId.CanSetPowerOffDelayTime] =
                new ConfigurationSetting(true);

            return config;
        }


        /// <summary>
        /// Writes any dirty parts of the configuration.
        /// </summary>
        /// <param name="settingsToChange">The current configuration of the instrument.</param>
        /// <param name="token">The cancellation token.</param>
        public async Task<int> SetConfigurationAsync(InstrumentConfiguration settingsToChange, CancellationToken token)
        {
            // An AggregateException from a writer is reported as an OperationCanceledException.
            // Other exceptions propagate unchanged.
            try
            {
                // loop through the settings, check if some have changed and if so, write them.

                int writtenSettings = 0;
                // Settings are written one after another, in the configuration's enumeration
                // order.
                foreach (var s in settingsToChange)
                {
                    // Cancellation is checked only between settings. Writes already finished stay
                    // applied, and their dirty flags stay cleared, even though -1 is returned.
                    if (token.IsCancellationRequested)
                    {
                        return -1;
                    }
                    // Entries that are null, unchanged, read-only or have no writer are skipped.
                    // That covers the fixed capability entries built by GetConfigurationAsync,
                    // which have no writer.
                    if (s.Value != null && s.Value.IsDirty && !s.Value.IsReadOnly && s.Value.Writer != null)
                    {
                        // Each write is awaited, so the count reflects writes that completed.
                        await s.Value.Write();
                        // The flag is cleared only after Write completes. If Write throws, the
                        // entry stays dirty and a later call tries it again.
                        s.Value.IsDirty = false;
                        writtenSettings++;
                    }
                }
                // The result is the number of writes that completed, for example 3 if three dirty
                // writable entries were found.
                return writtenSettings;
            }
            catch (OperationCanceledException) { throw; }
            catch (AggregateException) { throw new OperationCanceledException(); }
            catch (Exception) { throw; }
        }

        /// <summary>Passes through a packet to a module and returns the response.</summary>
        /// <param name="moduleAddress">The module address.</param>
        /// <param name="rawPacket">The raw packet.</param>
        public Task<byte[]> ModulePassThroughAsync(byte moduleAddress, byte[] rawPacket)
        {
            return melletorCommands.ModulePassThroughAsync(moduleAddress, rawPacket);
        }

        /// <inheritdoc />
        public Task<byte[]> ModulePassThroughAsync(byte moduleAddress, byte commandId, byte[] commandData)
        {
            // The packet is the command id followed by the data. For example, id 0x10 with data
            // {1, 2} gives {0x10, 1, 2}. Null or empty data gives just {0x10}.
            int dlen = commandData == null ? 0 : commandData.Length;

            byte[] data = new byte[1 + dlen];
            data[0] = commandId;
            if (dlen > 0)
            {
                Array.Copy(commandData, 0, data, 1, dlen);
            }
            return ModulePassThroughAsync(moduleAddress, data);
        }
        /// <summary>Starts a firmware updates </summary>
        /// <param name="crc">The CRC expected on the file.</param>        
        /// <param name="flags"><see cref="UpdateFlags"/> for more information</param>
        public Task<bool> StartFirmwareUpdateAsync(uint crc, byte flags)
        {
            return melletorCommands.StartFirmwareUpdate(crc, flags);
        }

        /// <summary>Writes a SQL Command.</summary>
        /// <param name="sql">The SQL Command</param>
        public Task<int> ExecuteCommandSQL(string sql)
        {
            // Open, command, run and close are combined into a single request. The size argument
            // is the string length plus two, so a 10-character statement is sent with size 12. A
            // null sql throws before any request is made.
            return melletorCommands.ExecuteSQLCommand(SQLFlags.Open | SQLFlags.Command | SQLFlags.Run | SQLFlags.Close, (ushort)(sql.Length + 2), sql);
        }


        public Task<object> GetInstrumentSetting(byte category, byte setting)
        {
            // The category byte is cast to ConfigurationTypes without a range check, so any byte
            // value is passed through.
            return melletorCommands.GetConfigurationParameterAsync((ConfigurationTypes)category, setting);
        }
        /// <summary>
        /// For use when downloading data to MCerts
        /// </summary>
        /// <param name="sql">The SQL query.</param>
        internal async Task<MelletorTableValue> ExecuteCommandSQLQueryMelletor(string sql)
        {
            Stopwatch stopWatch = new Stopwatch();
            stopWatch.Start();
            TimeSpan ts = stopWatch.Elapsed;
            // The same size value is reused for the open request, every record fetch and the
            // closing request.
            uint querySize = (uint)(sql.Length + 2);
            // This starts a transaction but does not end it; the Close call below closes
            // it.
            var dataResponse = await melletorCommands.ExecuteSQLQuery(
                SQLFlags.Command | SQLFlags.Run | SQLFlags.Open,
                querySize, sql);

            // Every fetch uses the Read flag only. Opening and closing are handled by the
            // surrounding calls.
            SQLFlags flags = SQLFlags.Read;


            // ReplyStatus on the first reply is not reassigned inside the loop. If it starts at 0,
            // the loop ends only when a fetch returns null or has no Rows. If it starts non-zero,
            // no records are fetched, but the close below is still sent.
            while (dataResponse.ReplyStatus == 0)
            {
                var result = await melletorCommands.GetNextSQLRecord(flags, querySize, dataResponse.QueryIdentifier);

                if (result == null || result.Rows == null)
                {
                    break;
                }

                foreach (var row in result.Rows)
                {
                    // Fetched rows are appended to the first reply's Rows, so the caller gets a
                    // single object that holds every row.
                    dataResponse.Rows.Add(row);
                }
            }

            // Close is sent however the loop ended, unless an earlier call threw. It ends the
            // transaction that the open request started.
            await melletorCommands.ExecuteSQLCommand(SQLFlags.Close, querySize, sql);

            stopWatch.Stop();
            return dataResponse;
        }
        /// <summary>
        /// For use when downloading data from MCerts
        /// </summary>
        /// <param name="sql">The SQL query.</param>
        public async Task<DataTable> ExecuteCommandSQLQuery(string sql)
        {
            var dataResponse = await ExecuteCommandSQLQueryMelletor(sql);


            DataTable table = null;

            // Without Properties the method returns null, not an empty table.
            if (dataResponse.Properties != null)
            {
                table = new DataTable();

                foreach (MelletorPropertyType property in dataResponse.Properties)
                {
                    // Every native type in the reply needs an entry in MelletorDataTypeMap, because
                    // the entry is dereferenced straight away.
                    MelletorDataTypeMapEntry e = MelletorDataTypeMap.Entries.FirstOrDefault(entry => entry.MelletorType == property.DataType);
                    // The column's CLR type and nullability both come from the map entry that
                    // matches the property's native type.
                    var column = new DataColumn(property.Name, e.WindowsType)
                    {
                        AllowDBNull = e.IsNullable ? true : false
                    };
                    // The native type is kept under "nativetype" in ExtendedProperties, so it can
                    // be read back from the column later.
                    column.ExtendedProperties["nativetype"] = property.DataType;
                    table.Columns.Add(column);
                }

                foreach (var row in dataResponse.Rows)
                {
                    var nrow = table.NewRow();
                    // The column count drives this loop, so each row must hold at least as many
                    // values as there are properties.
                    for (int i = 0; i < dataResponse.Properties.Count; i++)
                    {
                        // Null values become DBNull.Value, which is how DataRow represents a
                        // missing value.
                        nrow[i] = row[i] == null ? DBNull.Value : row[i];
                    }
                    table.Rows.Add(nrow);
                }
            }
            return table;
        }

        /// <summary>
        /// For Use when pushing data into MCerts
        /// </summary>
        /// <param name="dataTable">The table to upload.</param>
        public Task<int> UploadData(DataTable dataTable)
        {
            // Reports stage 0 of 0 to no progress reporter. The return value is the number of rows
            // left unsent.
            return UploadData(dataTable, 0, 0, "Uploading " + dataTable.TableName, null);
        }

        async Task<int> UploadData(DataTable dataTable, int stage, int ofStageCount, string stageDescription, IProgress<CommunicationProgress> progress)
        {
            // The result counts down from the full row count, so 0 means everything was sent. For
            // example, 100 rows sent as 40, 40 and 20 leave 0.
            int rowsRemaining = dataTable.Rows.Count;
            // The null-conditional call allows a null progress reporter.
            progress?.Report(new CommunicationProgress(ProgressStates.Initialising, stage, ofStageCount, 0, int.MaxValue));

            var result = await melletorCommands.PrepareWriteTableDataAsync(dataTable.TableName, 1, dataTable);
            int rowsSent = 0; int totalRows = dataTable.Rows.Count;
            // If the prepare step fails, nothing is subtracted and the full row count is returned.
            if (result.CommandReplyStatus == 0)
            {
                rowsRemaining -= result.RowsTransferred;
                while (rowsRemaining > 0)
                {
                    // The previous result is passed back in, so each call continues from where the
                    // last batch stopped.
                    result = await melletorCommands.WriteAdditionalTableRowsAsync(result);

                    if (result.CommandReplyStatus != 0)
                    {
                        // A failed batch ends the loop, and the positive remainder is returned.
                        break;
                    }
                    rowsRemaining -= result.RowsTransferred;
                    // rowsSent counts only the batches after the first one, which was sent by the
                    // prepare step.
                    rowsSent += result.RowsTransferred;
                    progress?.Report(new CommunicationProgress(ProgressStates.Transferring, stage, ofStageCount, rowsRemaining, totalRows));
                }
            }

            return rowsRemaining;
        }


        /// <summary>
        /// Gets the Component versions
        /// </summary>
        public Task<List<ComponentVersion>> GetComponentVersionsAsync()
        {
            return melletorCommands.GetComponentVersionsAsync();
        }

        /// <summary>
        /// Writes the technicians into the instrument's database.
        /// </summary>
        /// <param name="list">The technicians to write.</param>
        /// <param name="progress">Receives progress reports.</param>
        /// <param name="token">The cancellation token.</param>
        public async Task<int> WriteTechniciansAsync(List<Technician> list, IProgress<CommunicationProgress> progress, CancellationToken token)
        {
            try
            {
                // progress is called without a null check here, so it must be supplied.
                progress.Report(new CommunicationProgress(ProgressStates.Initialising, 1, 4, 0, int.MaxValue));
                // A temporary file holds the local copy of the instrument's database while it is
                // edited.
                string localDbCopy = Path.GetTempFileName();
                // The inner transfer's percentage is passed on as stage 2 of 4.
                await ReadFileAsync("/som.db", localDbCopy, new Progress<CommunicationProgress>((c) =>
                {
                    // Convert this to our progress model

                    progress.Report(new CommunicationProgress(ProgressStates.Transferring, 2, 4, 0, int.MaxValue) { Percentage = c.Percentage });
                }), token);

                if (token.IsCancellationRequested)
                {
                    CleanTempFile(localDbCopy);
                    return -1;
                }
                // The context opens the local copy. Edits reach the instrument only after the
                // upload and swap below.
                var DC2 = new DbContextOptionsBuilder<SoMDBContext>().UseSqlite("DataSource=" + localDbCopy).Options;
                var SM = new SoMDBContext(DC2);

                // Delete all the operators from this list.
                // We do not use them in MCerts.

                foreach (var tech in SM.Technicians)
                {
                    // Every existing technician is marked deleted first. Matching entries in the
                    // list are restored below, so after saving, only listed technicians remain
                    // undeleted.
                    tech.IsDeleted = 1;
                }

                int count = 0;
                // New Ids start after the current row count. With 5 existing rows, new technicians
                // get Ids 6, 7 and so on.
                long seed = SM.Technicians.Count() + 1;
                foreach (var item in list)
                {
                    // Entries are matched on TechnicianId. Entity Framework returns the instance
                    // it already tracks, so setting IsDeleted to 0 overrides the earlier mark. The
                    // query does not see rows added earlier in this loop, so repeated Ids that are
                    // not yet in the database each add a new row.
                    var techUser = SM.Technicians.Where(x => x.TechnicianId == item.Id).FirstOrDefault();
                    if (techUser != null)
                    {
                        techUser.ShortName = item.TechID;
                        techUser.TechnicianName = item.Name;
                        techUser.Language = item.Language;
                        techUser.CanEditIds = (uint)item.CanEditId;
                        techUser.CanEditSettings = (uint)item.CanEditSettings;
                        techUser.PinCode = item.TechPin;
                        techUser.IsDeleted = 0;
                    }
                    else
                    {
                        Technicians technician = new Technicians()
                        {
                            Id = seed,
                            TechnicianId = item.Id,
                            ShortName = item.TechID,
                            TechnicianName = item.Name,
                            Language = item.Language,
                            CanEditIds = (uint)item.CanEditId,
                            CanEditSettings = (uint)item.CanEditSettings,
                            PinCode = item.TechPin
                        };
                        seed++;
                        SM.Technicians.Add(technician);
                    }
                    count++;
                    // Integer percentage: with 3 items, the reports are 33, 66 and 100. An empty
                    // list never enters the loop, so nothing is divided by zero.
                    progress.Report(new CommunicationProgress(ProgressStates.ProcessingAfterTransfer, 3, 4, 0, int.MaxValue) { Percentage = 100 * count / list.Count });
                }
                // SaveChanges returns the number of rows it affected, and that number becomes the
                // method's result when every later step succeeds.
                int result = SM.SaveChanges();
                if (result < 0)
                {
                    progress.Report(new CommunicationProgress(ProgressStates.CompletedWithErrors, 2, 0, 0, int.MaxValue) { Percentage = 100 });

                    return -1;
                }

                if (token.IsCancellationRequested)
                {
                    CleanTempFile(localDbCopy);
                    return -1;
                }

                // The edited copy is uploaded under a different name. A non-zero copyresult counts
                // as failure.
                int copyresult = await WriteFileAsync(localDbCopy, "/som_updated.db", System.IO.FileMode.Create, blocksize, new Progress<CommunicationProgress>((c) =>
                {
                    // Convert this to our progress model

                    progress.Report(new CommunicationProgress(ProgressStates.Transferring, 4, 4, 0, int.MaxValue) { Percentage = c.Percentage });
                }), token);

                if (token.IsCancellationRequested || copyresult != 0)
                {
                    CleanTempFile(localDbCopy);
                    return -1;
                }
                // The hot swap is reported as stage 4.
                byte swapresult = await HotSwapDb(progress, 4, token);

                CleanTempFile(localDbCopy);

                // A non-zero swap result turns the whole call into -1, even though the local save
                // succeeded.
                return swapresult != 0 ? -1 : result;

            }
            catch (Exception e)
            {
                // Any exception is reported as CompletedWithErrors, with the exception text in
                // Message, and the method returns -1 instead of throwing.
                progress.Report(new CommunicationProgress(ProgressStates.CompletedWithErrors, 2, 0, 0, int.MaxValue) { Percentage = 100, Message = e.ToString() });

                return -1;
            }
        }
    }
}
