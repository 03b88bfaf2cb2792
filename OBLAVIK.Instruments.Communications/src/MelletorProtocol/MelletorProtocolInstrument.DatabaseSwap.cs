/*
 * Edits the instrument's SQLite database by round trip: the live "/som.db" is downloaded to a
 * local temp file, changed there through an Entity Framework Core context, uploaded as
 * "/som_updated.db", and then swapped in by the instrument, which keeps a timestamped backup of
 * the old file. The gas-mix, route, reading and sample-point writers all follow this download,
 * edit, upload and swap path, and HotSwapDb turns the swap result code into the final progress
 * report. Technicians and gas mixes are read by running SQL queries on the instrument and mapping
 * the returned rows. Configuration values are fetched one parameter at a time through the command
 * handler. The public writers catch exceptions, report the exception text through progress and
 * return -1.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using System.Net.Sockets;
using System.IO;
using System.Net.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using OBLAVIK.Instruments.Melletor.Models;
using OBLAVIK.Instruments.Communications.MelletorProtocol.Data;


namespace OBLAVIK.Instruments.Communications.MelletorProtocol
{
    public partial class MelletorProtocolInstrument : IInstrument
    {
        /// <summary>
        /// Pairs a question from the analyser-manager data layer with its matching database model
        /// row, so the two can be carried together.
        /// </summary>
        private class MelletorQuestion
        {
            public OBLAVIK.Melletor.GasAnalyserManager.Data.Question Question { get; set; }
            public Instruments.Melletor.Models.Question QuestionRow { get; set; }
        }

        /// <summary>
        /// Asks the instrument to replace "/som.db" with the uploaded "/som_updated.db", backing
        /// the old file up under "/backup/som" plus a yyMMddHHmmss stamp taken from the local
        /// clock. Every outcome ends with a 100% progress report, and the raw result byte is
        /// returned so callers can test it against 0.
        /// </summary>
        private async Task<byte> HotSwapDb(IProgress<CommunicationProgress> progress, int currentstage, CancellationToken token)
        {
            byte res = await melletorCommands.HotSwapFile("/som_updated.db", "/som.db", string.Format("/backup/som{0:yyMMddHHmmss}.db", DateTime.Now), token);
            switch (res)
            {
                // Zero is the only code treated as success. Codes 3, 5 and 6 get specific
                // messages, and any other value falls through to the generic internal-error
                // message.
                case 0:
                    progress.Report(new CommunicationProgress(ProgressStates.CompletedOK, currentstage, 0, 0, int.MaxValue, null)
                    {
                        Percentage = 100,
                        Message = "Database replaced"
                    });
                    break;
                case 3:
                    progress.Report(new CommunicationProgress(ProgressStates.CompletedWithErrors, currentstage, 0, 0, int.MaxValue, null)
                    {
                        Percentage = 100,
                        Message = "Target db can't be backed up"
                    });
                    break;
                case 5:
                    progress.Report(new CommunicationProgress(ProgressStates.CompletedWithErrors, currentstage, 0, 0, int.MaxValue, null)
                    {
                        Percentage = 100,
                        Message = "Access denied to db file"
                    });
                    break;
                case 6:
                    progress.Report(new CommunicationProgress(ProgressStates.CompletedWithErrors, currentstage, 0, 0, int.MaxValue, null)
                    {
                        Percentage = 100,
                        Message = "Could not find new db to swap"
                    });
                    break;
                default:
                    progress.Report(new CommunicationProgress(ProgressStates.CompletedWithErrors, currentstage, 0, 0, int.MaxValue, null)
                    {
                        Percentage = 100,
                        Message = "HOT_SWAP_FILE internal error"
                    });
                    break;
            }

            return res;
        }

        /// <summary>
        /// Reads the technicians that are not soft-deleted and returns them ordered by Id, so the
        /// order does not depend on the order the query returns rows in. The boolean-like
        /// permission columns arrive as bytes and are widened to int.
        /// </summary>
        public async Task<List<Technician>> ReadTechniciansAsync(CancellationToken cancellationToken)
        {
            var tableRes = await this.ExecuteCommandSQLQuery("select TechnicianId,ShortName,TechnicianName,Language,CanEditIds,CanEditSettings,PinCode from technicians where IsDeleted <>1");

            var techs = new List<Technician>();

            foreach (DataRow row in tableRes.Rows)
            {
                var tech = new Technician
                {
                    Id = (int)row[1],
                    TechID = row[2] as string,
                    Name = row[3] as string,
                    Language = row[4] as string,
                    CanEditId = (int)(byte)row[5],
                    CanEditSettings = (int)(byte)row[6],
                    TechPin = row[7] as string
                };

                techs.Add(tech);
            }


            return techs.OrderBy(x => x.Id).ToList();
        }

        /// <summary>
        /// Runs two queries, one for the live mixes and one for all of their components, and then
        /// attaches the components to each mix in memory. Both queries filter on isdeleted, so
        /// components of deleted mixes are never loaded.
        /// </summary>
        public async Task<List<GasMix>> ReadGasMixesAsync(CancellationToken cancellationToken)
        {
            var mixTable = await this.ExecuteCommandSQLQuery("select GasMixId,Name,ExpiryDate_Low32,ExpiryDate_High32,SerialNumber,SamplePoint,RunPump,Description from GasMixes where isdeleted=0");

            var refTable = await this.ExecuteCommandSQLQuery("select gmc.GasMixId,ChannelId,PPM from GasMixesComponents gmc inner join GasMixes gm on gm.GasMixID = gmc.GasMixID where gm.isdeleted=0");

            var mixes = new List<GasMix>();

            foreach (DataRow row in mixTable.Rows)
            {
                // The expiry is stored as a 64-bit count of seconds since the Unix epoch, split
                // across two unsigned 32-bit columns.
                var lower = (uint)row[3];
                var upper = (uint)row[4];

                // Rebuilds the 64-bit value from the two halves: high 1 and low 0 give
                // 4,294,967,296 seconds, and high 0 and low 60 give 60 seconds.
                ulong valUlong = ((ulong)lower) | (ulong)upper << 32;

                DateTime? expiry = null;
                // A stored value of zero means the mix has no expiry, so ExpiryDate stays null
                // instead of becoming the epoch itself.
                if (valUlong != 0)
                {
                    expiry = DateTime.UnixEpoch.AddSeconds(valUlong);
                }

                var mix = new GasMix
                {
                    Id = (int)row[1],
                    MixName = row[2] as string,
                    Description = row[8] as string,
                    ExpiryDate = expiry,
                    BottleSerial = row[5] as string,
                    SamplePointLabel = row[6] as string,
                    RunPump = (int)row[7] != 0,
                    Components = new List<GasMixComponent>()
                };

                // Scans every component row for each mix and keeps the rows whose mix id matches.
                // The work therefore grows with mixes times components.
                foreach (DataRow gmrow in refTable.Rows)
                {
                    if ((int)gmrow[1] == mix.Id)
                    {
                        // PPM arrives as a double and is narrowed to float. The channel id is
                        // translated to a gas type through the channel map's indexer.
                        mix.Components.Add(new GasMixComponent
                        {
                            Concentration = (float)(double)gmrow[3],
                            MixId = mix.Id,
                            Gas = new GasComponent
                            {
                                Id = MelletorChannelTypes.ChannelTypeToGasType[(int)gmrow[2]]
                            }
                        });
                    }
                }

                mixes.Add(mix);
            }

            return mixes;
        }

        /// <summary>
        /// Downloads the database, merges the given mixes into it by ManagedId, and uploads and
        /// swaps it back, reporting three stages. It returns the SaveChanges count on success, or
        /// -1 on cancellation, save failure, upload failure, swap failure or an exception.
        /// </summary>
        public async Task<int> WriteGasMixesAsync(IList<GasMix> mixes, bool replaceExisting, IProgress<CommunicationProgress> progress, CancellationToken token)
        {
            try
            {
                progress.Report(new CommunicationProgress(ProgressStates.Initialising, 1, 3, 0, int.MaxValue, null));

                // GetTempFileName creates an empty file on disk, which is why each early exit
                // below calls CleanTempFile.
                string localDbCopy = Path.GetTempFileName();

                await ReadFileAsync("/som.db", localDbCopy, new Progress<CommunicationProgress>(a => progress.Report(new CommunicationProgress(ProgressStates.Transferring, 1, 3, 0, int.MaxValue, null) { Percentage = a.Percentage })), token);

                if (token.IsCancellationRequested)
                {
                    CleanTempFile(localDbCopy);

                    return -1;
                }

                var options = new DbContextOptionsBuilder<SoMDBContext>().UseSqlite("DataSource=" + localDbCopy).Options;
                var db = new SoMDBContext(options);

                // In replace mode, each row whose CanEditDelete has bit 0 set is soft-deleted
                // unless its ManagedId matches one of the incoming mix ids. A matching row is kept
                // so that it can be updated in place below.
                if (replaceExisting == true)
                {
                    List<int> managedIds = mixes.Select(x => x.Id).ToList();

                    foreach (var row in db.GasMixes)
                    {
                        // do not delete managed items. we can only delete unmanaged items.
                        if ((row.CanEditDelete & 1L) == 1L)
                        {
                            if (row.ManagedId != null)
                            {
                                if (managedIds.Contains((int)row.ManagedId.Value) == true)
                                {
                                    continue;
                                }
                            }

                            row.IsDeleted = 1;
                        }
                    }
                }

                // New device ids follow the current row count, which includes soft-deleted rows:
                // with 3 rows the first new mix gets 4. Each inserted mix takes the next id in turn.
                int newMaxId = db.GasMixes.Count() + 1;

                int count = 0;

                foreach (var mix in mixes)
                {
                    // Matches an incoming mix to a device row by ManagedId, not by GasMixId, and
                    // loads its components so they can be replaced.
                    var subdb = db.GasMixes.Include(x => x.GasMixesComponents).FirstOrDefault(x => x.ManagedId == mix.Id);

                    ulong valUlong = mix.ExpiryDate.ToSecondsSince1970();

                    if (subdb != null)
                    {
                        // update existing row

                        subdb.Name = mix.MixName;
                        // An empty or null description is stored as "-".
                        subdb.Description = string.IsNullOrEmpty(mix.Description) ? "-" : mix.Description;
                        // Splits the seconds value back into the two 32-bit columns: 4,294,967,356
                        // seconds becomes low 60 and high 1.
                        subdb.ExpiryDateLow32 = (long)(uint)(valUlong & 0xffffffff);
                        subdb.ExpiryDateHigh32 = (long)(uint)(valUlong >> 32);
                        subdb.RunPump = (long)(mix.RunPump == true ? 1 : 0);
                        subdb.SerialNumber = mix.BottleSerial;
                        subdb.SamplePoint = mix.SamplePointLabel;

                        // The value 3 sets both bit 0, which the replace pass above tests, and bit
                        // 1 on every row this method writes.
                        subdb.CanEditDelete = 3L;

                        // delete existing components
                        var tempitems = new List<Instruments.Melletor.Models.GasMixesComponents>();

                        // The components are copied into a separate list first, so the loop that
                        // removes them does not enumerate the navigation collection itself.
                        foreach (var item in subdb.GasMixesComponents)
                        {
                            tempitems.Add(item);
                        }

                        foreach (var item in tempitems)
                        {
                            db.GasMixesComponents.Remove(item);
                        }

                        // write updated components

                        var constructedComponents = mix.Components.ToList();
                        foreach (var comp in constructedComponents)
                        {
                            var mixcomp = new Instruments.Melletor.Models.GasMixesComponents
                            {
                                CachedChName = comp.Gas.Name,
                                GasMixId = subdb.GasMixId,
                                ChannelId = MelletorChannelTypes.GasTypeToChannelType[comp.Gas.Id],
                                Ppm = comp.Concentration
                            };

                            db.GasMixesComponents.Add(mixcomp);
                        }
                    }
                    else
                    {
                        // new row
                        count += 1;

                        // The new row takes newMaxId as its device id and keeps the caller's id in
                        // ManagedId, so a later write finds it again through the ManagedId lookup.
                        var subMix = new Instruments.Melletor.Models.GasMixes
                        {
                            GasMixId = newMaxId,
                            ManagedId = mix.Id,
                            Name = mix.MixName,
                            Description = string.IsNullOrEmpty(mix.Description) ? "-" : mix.Description,
                            ExpiryDateLow32 = (long)(uint)(valUlong & 0xffffffff),
                            ExpiryDateHigh32 = (long)(uint)(valUlong >> 32),
                            RunPump = (long)(mix.RunPump == true ? 1 : 0),
                            SerialNumber = mix.BottleSerial,
                            SamplePoint = mix.SamplePointLabel,
                            CanEditDelete = 3L
                        };

                        db.GasMixes.Add(subMix);

                        var constructedComponents = mix.Components.ToList();
                        foreach (var comp in constructedComponents)
                        {
                            // The components of a new mix point at newMaxId directly, because the
                            // parent row has not been saved yet.
                            var mixcomp = new Instruments.Melletor.Models.GasMixesComponents
                            {
                                CachedChName = comp.Gas.Name,
                                GasMixId = newMaxId,
                                ChannelId = MelletorChannelTypes.GasTypeToChannelType[comp.Gas.Id],
                                Ppm = comp.Concentration
                            };

                            db.GasMixesComponents.Add(mixcomp);
                        }

                        newMaxId += 1;
                    }

                    // The division is integer division, and count only grows for inserted mixes.
                    // With three new mixes the reports read 33, 66 and 99. An empty list never
                    // enters the loop, so no division by zero happens here.
                    progress.Report(new CommunicationProgress(ProgressStates.ProcessingAfterTransfer, 2, 3, 0, int.MaxValue, null) { Percentage = (100 / mixes.Count) * count });
                }

                // All soft-deletes, updates and inserts are written to the local copy in a single
                // SaveChanges call. The instrument's file is untouched until the upload and swap
                // below.
                var res = db.SaveChanges();

                if (res < 0)
                {
                    progress.Report(new CommunicationProgress(ProgressStates.CompletedWithErrors, 2, 0, 0, int.MaxValue, null) { Percentage = 100 });

                    return -1;
                }

                if (token.IsCancellationRequested)
                {
                    CleanTempFile(localDbCopy);

                    return -1;
                }

                // The edited copy is uploaded under a separate name. The live "/som.db" is only
                // replaced by the hot swap that follows.
                int copyresult = await WriteFileAsync(localDbCopy, "/som_updated.db", FileMode.Create, blocksize, new Progress<CommunicationProgress>(a => progress.Report(new CommunicationProgress(ProgressStates.Transferring, 3, 3, 0, int.MaxValue, null) { Percentage = a.Percentage })), token);

                if (token.IsCancellationRequested || copyresult != 0)
                {
                    CleanTempFile(localDbCopy);

                    return -1;
                }

                // The swap result is reported through progress. A failed swap returns -1;
                // otherwise the caller receives the SaveChanges row count.
                byte swapresult = await HotSwapDb(progress, 3, token);

                CleanTempFile(localDbCopy);

                return swapresult != 0 ? -1 : res;
            }
            catch (Exception ex)
            {
                // Any exception from the download, the edit, the upload or the swap ends up here
                // and is reported with its full text.
                progress.Report(new CommunicationProgress(ProgressStates.CompletedWithErrors, 2, 0, 0, int.MaxValue, null)
                {
                    Percentage = 100,
                    Message = ex.ToString()
                });

                return -1;
            }
        }

        /// <summary>
        /// Rebuilds the route tables in a downloaded copy of the database and swaps it in, over
        /// four stages: download, local edit, upload and swap. On success it returns HotSwapDb's
        /// result code, with 0 meaning replaced. Cancellation and failures return -1.
        /// </summary>
        public async Task<int> WriteRoutesAsync(IList<SamplingRoute> routes, IProgress<CommunicationProgress> progress, CancellationToken cancellationToken)
        {
            int totalStages = 4;
            int currentStage = 1;
            try
            {
                progress.Report(new CommunicationProgress(ProgressStates.Initialising, currentStage, totalStages, 0, int.MaxValue, null));

                string localDbCopy = Path.GetTempFileName();

                await ReadFileAsync("/som.db", localDbCopy, new Progress<CommunicationProgress>(a => progress.Report(new CommunicationProgress(ProgressStates.Transferring, currentStage, totalStages, 0, int.MaxValue, null) { Percentage = a.Percentage })), cancellationToken);

                if (cancellationToken.IsCancellationRequested)
                {
                    CleanTempFile(localDbCopy);

                    return -1;
                }

                // The pre-increment hands stage 2 to the local edit. The increment after it moves
                // the upload to stage 3.
                int res = await WriteRoutesToLocalFileAsync(routes, localDbCopy, progress, ++currentStage, totalStages, cancellationToken);

                if (res < 0)
                {
                    progress.Report(new CommunicationProgress(ProgressStates.CompletedWithErrors, 2, 0, 0, int.MaxValue, null) { Percentage = 100 });

                    return -1;
                }

                currentStage++;

                if (cancellationToken.IsCancellationRequested)
                {
                    CleanTempFile(localDbCopy);

                    return -1;
                }

                // A non-zero copy result stops the operation before the swap is attempted.
                int copyresult = await WriteFileAsync(localDbCopy, "/som_updated.db", FileMode.Create, blocksize, new Progress<CommunicationProgress>(a => progress.Report(new CommunicationProgress(ProgressStates.Transferring, currentStage, totalStages, 0, int.MaxValue, null) { Percentage = a.Percentage })), cancellationToken);

                if (cancellationToken.IsCancellationRequested)
                {
                    CleanTempFile(localDbCopy);

                    return -1;
                }

                // The exception thrown here is caught by this method's own catch block, so the
                // caller sees a progress report and -1, not the exception.
                if (copyresult != 0)
                {
                    CleanTempFile(localDbCopy);
                    throw new InstrumentCommunicationsException(res, 0, "Could not copy " + localDbCopy);
                }

                byte swapresult = await HotSwapDb(progress, totalStages, cancellationToken);

                CleanTempFile(localDbCopy);

                // Unlike the gas-mix writer, this returns the swap code rather than the saved row
                // count.
                return swapresult;
            }
            catch (Exception ex)
            {
                progress.Report(new CommunicationProgress(ProgressStates.CompletedWithErrors, 2, 0, 0, int.MaxValue, null)
                {
                    Percentage = 100,
                    Message = ex.ToString()
                });

                return -1;
            }
        }

        /// <summary>
        /// Deletes the local copy if it is still there. A missing file is ignored.
        /// </summary>
        private static void CleanTempFile(string localDbCopy)
        {
            if (File.Exists(localDbCopy))
            {
                File.Delete(localDbCopy);
            }
        }

        /// <summary>
        /// Writes the sample-point configuration derived from the routes into the file at
        /// targetDatabasePath, then adds one route row per route, with its items, and returns the
        /// SaveChanges count. This step needs no instrument connection, and progress may be null.
        /// </summary>
        public async Task<int> WriteRoutesToLocalFileAsync(IList<SamplingRoute> routes, string targetDatabasePath, IProgress<CommunicationProgress> progress, int currentStage, int totalStageCount, CancellationToken cancellationToken)
        {
            TopLevelGroupList sortedList = SamplePointsManager.GenerateGroupListFromRoutes(routes);

            // Sample points are written before the routes, because the route items below look
            // sample points up by id in this same file.
            await WriteSamplePointConfigurationAsync(sortedList, targetDatabasePath, currentStage, totalStageCount, progress, cancellationToken);

            var options = new DbContextOptionsBuilder<SoMDBContext>().UseSqlite("DataSource=" + targetDatabasePath).Options;
            var db = new SoMDBContext(options);

            if (progress != null)
            {
                // The stage number is fixed at 3 here, not taken from currentStage.
                progress.Report(new CommunicationProgress(ProgressStates.Initialising, 3, totalStageCount, 0, int.MaxValue, "Creating route data..."));
            }

            int sequenceCount = 0;

            // First count the items so we can do counter progress
            int totalItems = 0;

            // Counts the route entries up front so that progress can be reported as current out of
            // total.
            foreach (var route in routes)
            {
                totalItems += route.List.Count;
            }

            int currentItem = 0;

            // Now write routes into the sqlite database
            foreach (var route in routes)
            {
                // Cancellation only breaks out of the loops. SaveChanges still runs at the end, so
                // the routes built so far are saved, including a partly filled current route.
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                var newRoute = new Instruments.Melletor.Models.Routes();

                newRoute.Name = route.Name;
                newRoute.HideItemsWhenStored = 1;
                newRoute.RouteId = route.Id;

                foreach (var routeItem in route.List)
                {
                    ++currentItem;

                    if (cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }

                    if (routeItem.SamplePoint != null)
                    {
                        var newItem = new Instruments.Melletor.Models.RouteItems();
                        {
                            newItem.Sequence = routeItem.Order;
                            // FirstOrDefault leaves SamplePoint null when the id is not in the
                            // database.
                            newItem.SamplePoint = db.SamplePoints.FirstOrDefault(sp => sp.SamplePointId == routeItem.SamplePointId);
                            newItem.Route = newRoute;
                        };

                        newRoute.RouteItems.Add(newItem);
                    }
                    else if (routeItem.SecondLevelGroup != null)
                    {
                        foreach (var sp in routeItem.SecondLevelGroup.SamplePoints)
                        {
                            var newItem = new Instruments.Melletor.Models.RouteItems();
                            {
                                // Sample points from a second-level group keep their own Order as
                                // the sequence.
                                newItem.Sequence = sp.Order;
                                newItem.SamplePoint = db.SamplePoints.FirstOrDefault(rsp => rsp.SamplePointId == sp.Id);
                                newItem.Route = newRoute;
                            };

                            newRoute.RouteItems.Add(newItem);
                        }
                    }
                    else if (routeItem.TopLevelGroup != null)
                    {
                        // A top-level group is flattened into all sample points of all its
                        // second-level groups.
                        foreach (var secondLevelGroup in routeItem.TopLevelGroup.Groups)
                        {
                            foreach (var samplepoint in secondLevelGroup.SamplePoints)
                            {
                                if (cancellationToken.IsCancellationRequested)
                                {
                                    break;
                                }

                                var newItem = new Instruments.Melletor.Models.RouteItems();
                                {
                                    // Sample points from a top-level group take consecutive
                                    // values of the shared sequenceCount rather than their own
                                    // order.
                                    newItem.Sequence = sequenceCount++;
                                    newItem.SamplePoint = db.SamplePoints.FirstOrDefault(rsp => rsp.SamplePointId == samplepoint.Id);
                                    newItem.Route = newRoute;
                                };

                                newRoute.RouteItems.Add(newItem);
                            }
                        }
                    }
                    else
                    {
                        // An entry with no sample point and no group adds nothing, and skips the
                        // progress report as well.
                        continue;
                    }

                    if (progress != null)
                    {
                        progress.Report(new CommunicationProgress(ProgressStates.Transferring, 3, totalStageCount, currentItem, totalItems, null));
                    }
                }

                db.Routes.Add(newRoute);
            }

            return db.SaveChanges();
        }

        #region Configuration parameters

        /// <summary>
        /// Builds a nested dictionary keyed by category id and then parameter id, querying the
        /// instrument once per parameter listed in the named configuration map. The ids are cast to
        /// byte, so 256 would become 0. A repeated id makes Dictionary.Add throw.
        /// </summary>
        public async Task<Dictionary<byte, Dictionary<byte, object>>> GetConfigValuesAsync(string map, CancellationToken Token)
        {
            // Configuration-Maps
            Dictionary<byte, Dictionary<byte, object>> configvalues = new Dictionary<byte, Dictionary<byte, object>>();
            ConfigurationMap configMap = ConfigurationMap.Load(map);

            foreach (var entry in configMap)
            {
                configvalues.Add((byte)entry.Id, new Dictionary<byte, object>());
                foreach (ConfigurationMapParameter catEntry in entry.Parameters)
                {
                    // Each parameter is fetched by its own awaited call, one after another, with 0
                    // passed as the last argument.
                    object retVal = await melletorCommands.GetConfigurationParameterAsync((ConfigurationTypes)entry.Id, (byte)catEntry.Id, 0);

                    configvalues[(byte)entry.Id].Add((byte)catEntry.Id, retVal);
                }
            }

            return configvalues;
        }

        #endregion

        /// <summary>
        /// Clears the readings in three stages: download, local delete and upload, followed by the
        /// swap. It returns the swap code, or -1 on failure or exception.
        /// </summary>
        public async Task<int> DeleteReadings(IProgress<CommunicationProgress> progress, CancellationToken token)
        {
            int totalStages = 3;
            int currentStage = 1;
            try
            {
                progress.Report(new CommunicationProgress(ProgressStates.Initialising, currentStage, totalStages, 0, int.MaxValue, null));

                // This update runs directly on the instrument, before the copy is downloaded.
                await ExecuteCommandSQL("Update samplepointsusage set ismeasured = 0");

                string localDbCopy = Path.GetTempFileName();

                await ReadFileAsync("/som.db", localDbCopy, new Progress<CommunicationProgress>(a => progress.Report(new CommunicationProgress(ProgressStates.Transferring, currentStage, totalStages, 0, int.MaxValue, null) { Percentage = a.Percentage })), token);

                currentStage++;

                // The readings are removed from the local copy synchronously. A negative result
                // stops the operation before anything is uploaded.
                int res = DeleteAllReadings(localDbCopy);

                if (res < 0)
                {
                    progress.Report(new CommunicationProgress(ProgressStates.CompletedWithErrors, currentStage, 0, 0, int.MaxValue, null) { Percentage = 100 });

                    return -1;
                }

                currentStage++;

                int copyresult = await WriteFileAsync(localDbCopy, "/som_updated.db", FileMode.Create, blocksize, new Progress<CommunicationProgress>(a => progress.Report(new CommunicationProgress(ProgressStates.Transferring, currentStage, totalStages, 0, int.MaxValue, null) { Percentage = a.Percentage })), token);

                // The exception is caught below, reported through progress, and turned into -1.
                if (copyresult != 0)
                {
                    CleanTempFile(localDbCopy);
                    throw new InstrumentCommunicationsException(res, 0, "Could not copy " + localDbCopy);
                }

                byte swapresult = await HotSwapDb(progress, totalStages, token);

                // Unlike the route and gas-mix writers, this step deletes the temp file directly
                // and does not call CleanTempFile.
                File.Delete(localDbCopy);

                return swapresult;
            }
            catch (Exception ex)
            {
                progress.Report(new CommunicationProgress(ProgressStates.CompletedWithErrors, totalStages, 0, 0, int.MaxValue, null)
                {
                    Percentage = 100,
                    Message = ex.ToString()
                });

                return -1;
            }
        }

        /// <summary>
        /// Works the same way as DeleteReadings, but removes every sample point from the local copy
        /// and runs no direct SQL on the instrument first.
        /// </summary>
        public async Task<int> DeleteSamplePoints(IProgress<CommunicationProgress> progress, CancellationToken token)
        {
            int totalStages = 3;
            int currentStage = 1;
            try
            {
                progress.Report(new CommunicationProgress(ProgressStates.Initialising, currentStage, totalStages, 0, int.MaxValue, null));

                string localDbCopy = Path.GetTempFileName();

                await ReadFileAsync("/som.db", localDbCopy, new Progress<CommunicationProgress>(a => progress.Report(new CommunicationProgress(ProgressStates.Transferring, currentStage, totalStages, 0, int.MaxValue, null) { Percentage = a.Percentage })), token);

                currentStage++;

                // A negative result from the local delete ends the operation before anything is
                // uploaded.
                int res = DeleteAllSamplePoints(localDbCopy);

                if (res < 0)
                {
                    progress.Report(new CommunicationProgress(ProgressStates.CompletedWithErrors, currentStage, 0, 0, int.MaxValue, null) { Percentage = 100 });

                    return -1;
                }

                currentStage++;

                int copyresult = await WriteFileAsync(localDbCopy, "/som_updated.db", FileMode.Create, blocksize, new Progress<CommunicationProgress>(a => progress.Report(new CommunicationProgress(ProgressStates.Transferring, currentStage, totalStages, 0, int.MaxValue, null) { Percentage = a.Percentage })), token);

                // A failed upload throws, and the exception is caught below and turned into a
                // progress report and -1.
                if (copyresult != 0)
                {
                    CleanTempFile(localDbCopy);
                    throw new InstrumentCommunicationsException(res, 0, "Could not copy " + localDbCopy);
                }

                byte swapresult = await HotSwapDb(progress, totalStages, token);

                File.Delete(localDbCopy);

                return swapresult;
            }
            catch (Exception ex)
            {
                progress.Report(new CommunicationProgress(ProgressStates.CompletedWithErrors, totalStages, 0, 0, int.MaxValue, null)
                {
                    Percentage = 100,
                    Message = ex.ToString()
                });

                return -1;
            }
        }

        /// <summary>
        /// Exposes the underlying command object typed as object, so callers must cast it before
        /// use.
        /// </summary>
        public object InstrumentCommandHandler
        {
            get
            {
                return melletorCommands;
            }
        }
    }
}
