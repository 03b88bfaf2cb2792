/*
 * Moves files between this machine and the instrument through melletorCommands, and uses those
 * transfers to rewrite the instrument's sample point database. Each transfer opens a remote file,
 * moves it in blocks, and then closes it in a finally block once the open has succeeded.
 * WriteSamplePointConfigurationAsync chains the steps: it reads /som.db into a temporary file,
 * edits that copy locally, writes it back as /som_updated.db and then leaves the swap to
 * HotSwapDb. The other IInstrument members here either forward to other methods of the class or
 * return a faulted task holding a NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using OBLAVIK.Instruments.Communications.SamplePoints;
using OBLAVIK.Instruments.Melletor.Models;
using OBLAVIK.Melletor.GasAnalyserManager.Data;

namespace OBLAVIK.Instruments.Communications.MelletorProtocol
{
    /// <summary>
    /// File transfer (OPEN_FILE, READ_FILE, WRITE_FILE, CLOSE_FILE, DELETE_FILE) and the members of
    /// IInstrument that the other parts name but do not hold.
    /// </summary>
    public partial class MelletorProtocolInstrument : IInstrument
    {
        /// <summary>Copies a file of the instrument to localFilename; 0 on success, else the failing reply status (-1 when cancelled).</summary>
        public async Task<int> ReadFileAsync(string remoteFilename, string localFilename, IProgress<CommunicationProgress> progress, CancellationToken cancellationToken)
        {
            // The size in the reply is only used for progress; the loop below ends on the first
            // empty block, not after size bytes.
            var (status, size) = await melletorCommands.OpenFileAsync(remoteFilename, FileOpenModes.READ | FileOpenModes.OPEN_EXISTING);
            if (status != 0)
                return status;

            try
            {
                // File.Create creates or truncates the local file, so a cancelled transfer or one
                // that fails partway leaves only the bytes received so far.
                using (var file = File.Create(localFilename))
                {
                    int done = 0;
                    while (true)
                    {
                        // Cancellation is checked only between blocks; returning here still runs
                        // the finally, so the remote file is closed.
                        if (cancellationToken.IsCancellationRequested)
                            return -1;
                        var block = await melletorCommands.ReadFileBlockAsync((ushort)blocksize);
                        if (block.Length == 0)
                            break;
                        file.Write(block, 0, block.Length);
                        done += block.Length;
                        // The total is the larger of the announced size and the bytes so far, so
                        // done never exceeds it: with size 1000 and 1200 bytes read, the report is
                        // 1200 of 1200.
                        progress?.Report(new CommunicationProgress(ProgressStates.Transferring, 1, 1, done, (int)Math.Max(size, (uint)done)));
                    }
                }
            }
            finally
            {
                await melletorCommands.CloseFileAsync();
            }
            return 0;
        }

        /// <summary>Copies filename to the instrument in blocks of blockSize; 0 on success, else the failing reply status (-1 when cancelled).</summary>
        public async Task<int> WriteFileAsync(string filename, string remoteTargetFile, FileMode fileMode, int blockSize, IProgress<CommunicationProgress> progress, CancellationToken cancellationToken)
        {
            // FileMode.Create and FileMode.Truncate both fall through to CREATE_ALWAYS; the other
            // four FileMode values named here map one to one.
            FileOpenModes mode = FileOpenModes.WRITE | (fileMode == FileMode.CreateNew ? FileOpenModes.CREATE_NEW
                : fileMode == FileMode.Append ? FileOpenModes.OPEN_APPEND
                : fileMode == FileMode.Open ? FileOpenModes.OPEN_EXISTING
                : fileMode == FileMode.OpenOrCreate ? FileOpenModes.OPEN_ALWAYS
                : FileOpenModes.CREATE_ALWAYS);
            // A failed open returns before the try, so CloseFileAsync is only sent for a file that
            // did open.
            var (status, _) = await melletorCommands.OpenFileAsync(remoteTargetFile, mode);
            if (status != 0)
                return status;

            try
            {
                // The whole local file is held in memory; an empty file sends no block, so the
                // remote file is only opened in this mode and closed.
                byte[] content = File.ReadAllBytes(filename);
                for (int offset = 0; offset < content.Length; offset += blockSize)
                {
                    if (cancellationToken.IsCancellationRequested)
                        return -1;
                    // The last block is cut short: 1000 bytes with blockSize 256 go as 256, 256,
                    // 256 and 232 bytes, at offsets 0, 256, 512 and 768.
                    byte[] block = new byte[Math.Min(blockSize, content.Length - offset)];
                    Array.Copy(content, offset, block, 0, block.Length);
                    // The first non-zero block status ends the transfer and is returned; the
                    // finally still closes the remote file.
                    status = await melletorCommands.WriteFileBlockAsync(block);
                    if (status != 0)
                        return status;
                    progress?.Report(new CommunicationProgress(ProgressStates.Transferring, 1, 1, offset + block.Length, content.Length));
                }
            }
            finally
            {
                await melletorCommands.CloseFileAsync();
            }
            return 0;
        }

        /// <summary>
        /// The instrument's status passes through unchanged; no file is opened, so no close is
        /// needed.
        /// </summary>
        public async Task<int> DeleteFileAsync(string remoteFilename)
        {
            return await melletorCommands.DeleteFileAsync(remoteFilename);
        }

        /// <summary>Nothing calls it: a table is read through ExecuteCommandSQLQuery, with the caller's own SQL.</summary>
        public Task<DataTable> ReadTable(string table, string whereClause, int maxRecords, int offset)
        {
            // A faulted task is returned instead of throwing, so the exception only surfaces when
            // the caller awaits the result.
            return Task.FromException<DataTable>(new NotSupportedException("Use ExecuteCommandSQLQuery for a Melletor."));
        }

        public Task<int> WriteGenericAlarmsAsync(List<AlarmTargetSetting> Alarms, IProgress<CommunicationProgress> progress, CancellationToken token)
        {
            return UpdateDb(progress, Alarms, token);
        }

        /// <summary>
        /// Puts the groups and sample points into the instrument's database: a copy of /som.db is
        /// edited here, written back and swapped in.
        /// </summary>
        public async Task<int> WriteSamplePointConfigurationAsync(TopLevelGroupList topLeveLGroupList, IProgress<CommunicationProgress> progress, CancellationToken token)
        {
            // Stage 1 reads the database, stage 2 edits the copy, and HotSwapDb is given the same
            // total for the stages after that.
            int totalStages = 4;
            string localDbCopy = Path.GetTempFileName();
            try
            {
                // progress is used without a null check, so callers must pass one; the two file
                // transfers below get null and report nothing.
                progress.Report(new CommunicationProgress(ProgressStates.Initialising, 1, totalStages, 0, int.MaxValue, null));
                // A non-zero read status, or cancellation after the read, collapses to -1, so the
                // caller never sees the instrument's reply status.
                if (await ReadFileAsync("/som.db", localDbCopy, null, token) != 0 || token.IsCancellationRequested)
                    return -1;
                // Only a negative result counts as failure here; the edit works on the temporary
                // copy, not on the instrument.
                if (await WriteSamplePointConfigurationAsync(topLeveLGroupList, localDbCopy, 2, totalStages, progress, token) < 0)
                    return -1;
                // FileMode.Create maps to CREATE_ALWAYS, so the copy replaces any earlier
                // /som_updated.db; /som.db itself is not written here.
                if (await WriteFileAsync(localDbCopy, "/som_updated.db", FileMode.Create, blocksize, null, token) != 0)
                    return -1;
                return await HotSwapDb(progress, totalStages, token);
            }
            finally
            {
                // Runs on every path, including early returns and exceptions, so the file made by
                // GetTempFileName always reaches CleanTempFile.
                CleanTempFile(localDbCopy);
            }
        }

        private Task<int> WriteSamplePointConfigurationAsync(TopLevelGroupList topLevelGroupList, string targetDatabasePath, int currentStage, int totalStageCount, IProgress<CommunicationProgress> progress, CancellationToken token)
        {
            return TransferConfigurationToDatabaseFileAtAsync(targetDatabasePath, topLevelGroupList, token, progress, currentStage, totalStageCount);
        }

        /// <summary>Deletes the readings and their answers from a local copy of the database; -1 on failure.</summary>
        private static int DeleteAllReadings(string databasePath)
        {
            try
            {
                // Each call opens its own SQLite context on the given local path; nothing is
                // changed until SaveChanges.
                using (var context = new SoMDBContext(new DbContextOptionsBuilder<SoMDBContext>().UseSqlite("DataSource=" + databasePath).Options))
                {
                    // Each table is loaded whole with ToArray before removal, so memory grows with
                    // the table; all removals are committed by the one SaveChanges, which returns
                    // the number of entities it wrote, 0 when the tables are already empty.
                    context.AnswersString.RemoveRange(context.AnswersString.ToArray());
                    context.AnswersNumeric.RemoveRange(context.AnswersNumeric.ToArray());
                    context.AnswersChoices.RemoveRange(context.AnswersChoices.ToArray());
                    context.Answers.RemoveRange(context.Answers.ToArray());
                    context.ReadingDetails.RemoveRange(context.ReadingDetails.ToArray());
                    context.ReadingModules.RemoveRange(context.ReadingModules.ToArray());
                    context.ReadingMaster.RemoveRange(context.ReadingMaster.ToArray());
                    return context.SaveChanges();
                }
            }
            catch (Exception)
            {
                // Any exception, from opening the file to a failure while saving, becomes -1 and
                // its detail is lost.
                return -1;
            }
        }

        /// <summary>Deletes the sample points and what refers to them from a local copy of the database; -1 on failure.</summary>
        private static int DeleteAllSamplePoints(string databasePath)
        {
            try
            {
                using (var context = new SoMDBContext(new DbContextOptionsBuilder<SoMDBContext>().UseSqlite("DataSource=" + databasePath).Options))
                {
                    // These tables are emptied together with SamplePoints in the same SaveChanges,
                    // and the result is reported as in DeleteAllReadings.
                    context.RouteItems.RemoveRange(context.RouteItems.ToArray());
                    context.SpquestionUsage.RemoveRange(context.SpquestionUsage.ToArray());
                    context.SpecificAlarm.RemoveRange(context.SpecificAlarm.ToArray());
                    context.SamplePointsUsage.RemoveRange(context.SamplePointsUsage.ToArray());
                    context.SamplePoints.RemoveRange(context.SamplePoints.ToArray());
                    return context.SaveChanges();
                }
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>The Melletor keeps its event log in its database; this call is not offered.</summary>
        public Task<EventLog> GetEventLogAsync(IProgress<int> percent, CancellationToken cancellationToken)
        {
            return Task.FromException<EventLog>(new NotSupportedException("The Melletor protocol has no event log download."));
        }

        /// <summary>Not offered by the Melletor protocol.</summary>
        public Task<LocationInformation> GetLocationAsync()
        {
            return Task.FromException<LocationInformation>(new NotSupportedException("The Melletor protocol has no location download."));
        }

        /// <summary>Sample point data sets belong to the G2000 protocol; a Melletor takes a TopLevelGroupList.</summary>
        public Task<int> WriteSamplePointsCollectionAsync(SamplePointDataSet dataSet, IProgress<int> progress, CancellationToken token)
        {
            return Task.FromException<int>(new NotSupportedException("Use WriteSamplePointConfigurationAsync for a Melletor."));
        }
    }
}
