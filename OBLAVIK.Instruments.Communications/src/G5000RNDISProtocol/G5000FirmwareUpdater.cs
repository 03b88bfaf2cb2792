/*
 * Runs a firmware update of one G5000-protocol instrument on a background task. Start records the
 * image path, arms a cancellation token and launches Update. Update finds the instrument over the
 * RNDIS network when only a serial number was given, and unzips an image file or uses an expanded
 * folder. It checks the manifest against the instrument's serial number, model and firmware
 * version, then selects files by version and update mode, writes them and an install file to the
 * instrument, and resets it. Progress goes out through ProgressReport and outcomes through
 * Completed, with cancellation reported by the token callback rather than by Update.
 */
using Microsoft.Extensions.Logging;
using OBLAVIK.Instruments.Communications.G5000RNDISProtocol.Data;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

namespace OBLAVIK.Instruments.Communications.G5000RNDISProtocol
{
    /// <summary>
    /// Per-run state lives in fields, so a second Start replaces the source image, token source and
    /// task references of the first run.
    /// </summary>
    public class G5000FirmwareUpdater : IFirmwareUpdate
    {
        #region Private members


        /// <summary>
        /// Shared by both discovery passes: the wait for the RNDIS connection at start and the
        /// reconnection after the reset.
        /// </summary>
        G5000ProtocolDiscovery discovery;
        /// <summary>
        /// Set by Start to the unwrapped task of Update; Abort waits on it.
        /// </summary>
        private Task updateTask;
        /// <summary>
        /// Path given to Start. A value ending in a directory separator is treated as an expanded
        /// folder, and anything else as a zip image file.
        /// </summary>
        string sourceImage;

        /// <summary>
        /// Used to match the instrument during discovery and compared with the manifest's serial
        /// number.
        /// </summary>
        private string serialNumber;
        G5000ProtocolInstrument instrument;
        ILogger logger;
        readonly ILoggerFactory loggerFactory;
        /// <summary>
        /// Created fresh in each Start. The token is polled between steps of Update and passed to
        /// discovery, the post-reset delay and the file writes.
        /// </summary>
        CancellationTokenSource cancelUpdateTokenSource;
        CancellationToken cancelUpdateToken;


        #endregion


        /// <summary>
        /// Set by ReportProgress on every report, and directly on a few failure paths and by the
        /// cancellation callback.
        /// </summary>
        public FirmwareUpdateStatuses Status { get; set; }
        public FirmwareUpdateReasons Reason { get; set; }
        public FirmwareUpdateConfiguration Configuration { get; set; }

        public event EventHandler<FirmwareUpdateCompletionEventArgs> Completed;
        public event EventHandler<FirmwareUpdateProgressEventArgs> ProgressReport;


        /// <summary>
        /// Starts as false. Update sets it true only when no instrument was supplied. After
        /// the restart it decides whether to build a new instrument object or to rediscover over
        /// the network.
        /// </summary>
        bool wasInSerialModeBeforeStart = false;

        /// <summary>
        /// Constructor used when we only have a serial number to start with. We don't know whether
        /// update has been triggered from the instrument in serial comms mode or if using automatic update
        /// from the RNDIS network connection
        /// </summary>
        /// <param name="serialNumber"></param>
        /// <param name="cfg"></param>
        public G5000FirmwareUpdater(string serialNumber, FirmwareUpdateConfiguration cfg, ILoggerFactory loggerFactory)
        {
            this.serialNumber = serialNumber;
            this.loggerFactory = loggerFactory;
            logger = loggerFactory.CreateLogger("OBLAVIK.Instruments.FirmwareUpdate");

            if (cfg==null)
            {
                cfg = new FirmwareUpdateConfiguration();
            }

            Configuration = cfg;
            // Forces NewerOnly whatever the supplied configuration says. When cfg is not null it
            // is the caller's own object, so the caller's configuration is changed too.
            Configuration.UpdateMode = UpdateModes.NewerOnly;


            discovery = new G5000ProtocolDiscovery(loggerFactory);
        }


        /// <summary>
        /// Constructor used when the RNDIS network connection has been discovered and the instrument object
        /// has been established.
        /// </summary>
        /// <param name="instrument"></param>
        /// <param name="cfg"></param>
        public G5000FirmwareUpdater(G5000ProtocolInstrument instrument, FirmwareUpdateConfiguration cfg, ILoggerFactory loggerFactory)
        {
            logger = loggerFactory.CreateLogger("OBLAVIK.Instruments.FirmwareUpdate");
            if (cfg==null)
            {
                cfg = new FirmwareUpdateConfiguration();
            }

            Configuration = cfg;
            this.instrument = instrument;
            // The serial number is read from the connected instrument, so discovery and the
            // manifest check use the instrument's own value.
            serialNumber = instrument.Information.SerialNumber;

            discovery = new G5000ProtocolDiscovery(loggerFactory);
        }

        public void Start(string fileOrFolder)
        {

            sourceImage = fileOrFolder;
            logger.LogInformation("Start firmware update of {serialNumber} from {fileOrFolder}. Mode {mode}",
                serialNumber, fileOrFolder, this.Configuration.UpdateMode);
            
            cancelUpdateTokenSource = new CancellationTokenSource();
            cancelUpdateToken = cancelUpdateTokenSource.Token;

            // This callback runs when Abort cancels the source, on the thread that calls Cancel.
            // It is what raises Completed for a cancelled run, because Update returns without
            // reporting when it sees cancellation.
            cancelUpdateToken.Register(() => { Reason = FirmwareUpdateReasons.CancelledByUser;
                Status = FirmwareUpdateStatuses.FinishedPrematurely;
                Completed?.Invoke(this, new FirmwareUpdateCompletionEventArgs(Reason)); });

            // LongRunning asks for a dedicated thread. Unwrap makes updateTask complete when the
            // async Update finishes, not when it first yields at an await.
            updateTask = Task.Factory.StartNew((a) => Update(), CancellationToken.None, TaskCreationOptions.LongRunning).Unwrap();
        }



        async Task Update()
        {
            try
            {

                // Only the serial-number constructor leaves instrument null, so this branch waits
                // for the instrument to appear on the network.
                if (instrument == null)
                {
                    // Check to see if we have a network connection

                    logger.LogDebug("Instrument was in serial mode at start. Waiting for RNDIS connection");
                    wasInSerialModeBeforeStart = true;
                    // The message carries the image path while the search runs.
                    ReportProgress(FirmwareUpdateStatuses.WaitingForAutomaticConnection, 0, sourceImage);

                    // Give windows 1.5 seconds to raise the network device
                    await Task.Delay(1500);
    

                    // The discovery loop keeps searching until an instrument with this serial
                    // number answers or the update is cancelled.
                    instrument = await discovery.DiscoverAsync(serialNumber, cancelUpdateToken);

                    // Cancelled while discovering; the token callback has already raised
                    // Completed.
                    if (cancelUpdateToken.IsCancellationRequested)
                    {
                        return;
                    }
                }

                // Check we've got RNDIS connected
                if (instrument == null)  
                {
                    ReportProgress(FirmwareUpdateStatuses.FailedToConnect);
                    Completed?.Invoke(this, new FirmwareUpdateCompletionEventArgs(FirmwareUpdateReasons.FailedToConnect));
                    return;
                }

                ReportProgress(FirmwareUpdateStatuses.Connected);

                logger.LogDebug("In RNDIS mode now");


                // For a folder argument ending in a separator, GetDirectoryName returns that
                // folder, so the folder itself is checked. For a file, the folder containing it is
                // checked.
                if (! Directory.Exists(Path.GetDirectoryName(sourceImage)))
                {
                    logger.LogError("Source image directory not found {sourceImage}", sourceImage);
                    Status = FirmwareUpdateStatuses.CannotStart;
                    Reason = FirmwareUpdateReasons.NoUpdateImageFound;
                    ReportProgress(FirmwareUpdateStatuses.CannotStart, 0, sourceImage);
                    Completed?.Invoke(this, new FirmwareUpdateCompletionEventArgs(Reason));
                    return;
                }


                // This is empty when sourceImage ends with a separator. "C:\img\" yields "" and
                // takes the folder branch, while "C:\img\pkg.5kc" yields "pkg.5kc" and is
                // unzipped. A folder path without the trailing separator is taken as a file name
                // and fails File.Exists.
                string fileName = Path.GetFileName(sourceImage);

                string updateFolder;

                // Check if the update source is a file which we need to unzip
                if (! string.IsNullOrEmpty(fileName))
                {
                    logger.LogDebug("Update specifies a file, not an expanded folder");

                    if (! File.Exists(sourceImage))
                    { 
                        logger.LogError("Update file {file} does not exist", fileName);
                        Reason = FirmwareUpdateReasons.NoUpdateImageFound;
                        ReportProgress(FirmwareUpdateStatuses.CannotStart, 0, fileName);
                        Completed?.Invoke(this, new FirmwareUpdateCompletionEventArgs(Reason));
                        return;
                    }

                    ReportProgress(FirmwareUpdateStatuses.PreparingImage, 0, sourceImage);
                    // Example: "update.5kc" expands into "<temp>5kupdateimage/update", so the same
                    // image name always reuses the same folder.
                    string tempFolder = Path.GetTempPath() + "5kupdateimage/" + Path.GetFileNameWithoutExtension(fileName);


                    logger.LogDebug("Expanding 5kc file to {folder}", tempFolder);
                    // Deleting an earlier extraction first keeps stale files out and stops
                    // ExtractToDirectory failing on files that already exist.
                    if (Directory.Exists(tempFolder))
                    { 
                        Directory.Delete(tempFolder, true);
                    }

                    Directory.CreateDirectory(tempFolder);

                    if (Directory.Exists(tempFolder))
                    {
                        // Extraction keeps the archive's folder structure, so manifest.xml must
                        // sit at the root of the zip for the load below to find it.
                        ZipFile.ExtractToDirectory(sourceImage, tempFolder);
                    }

                    logger.LogDebug("Unzip completed");

                    updateFolder = tempFolder;

                }
                else
                {
                    // Folder mode uses the source folder in place, without copying it.
                    updateFolder = sourceImage;
                }


                // Cancellation is only polled between steps, so an unzip in progress runs to
                // completion first.
                if (cancelUpdateToken.IsCancellationRequested)
                {
                    return;
                }

                // Load the update manifest
                ReportProgress(FirmwareUpdateStatuses.CheckingApplicability);

                // The manifest is read from the top of the update folder, whether that folder was
                // extracted or supplied.
                ManifestList manifest = ManifestList.Load(updateFolder + "\\manifest.xml");
                logger.LogInformation("Update manifest: version:{version}: for serial number {serialNumber}, models:{models}",
                    manifest.VersionString, manifest.Serialnumber, manifest.ModelCode);

                // Check that the update applies to this instrument. 
                // If the manifest file doesn't specify a serial number, it may be a general S-series update, so we keep going
                // in this case.
                if (! string.IsNullOrEmpty(manifest.Serialnumber) && manifest.Serialnumber != serialNumber)
                {
                    Reason = FirmwareUpdateReasons.UpdateIsNotApplicableToSerialNumber;
                    ReportProgress(FirmwareUpdateStatuses.CannotStart, 0, manifest.Serialnumber);
                    Completed?.Invoke(this, new FirmwareUpdateCompletionEventArgs(Reason));
                    return;
                }

                // Check that the update is applicable to this model.
                string[] models = manifest.ModelCode.Split(',');

                bool bIsForThisModel = false;

                foreach (string model in models)
                {
                    if (int.Parse(model) == instrument.Information.ModelCode)
                    {
                        bIsForThisModel = true;
                        break;
                    }
                }

                if (cancelUpdateToken.IsCancellationRequested)
                {
                    return;
                }

                if (! bIsForThisModel)
                {
                    logger.LogInformation("Update file is not applicable to this model ({model})", instrument.Information.ModelCode);
                    Reason = FirmwareUpdateReasons.UpdateIsNotApplicableToModel;
                    ReportProgress(FirmwareUpdateStatuses.CannotStart, 0, manifest.ModelCode);
                    Completed?.Invoke(this, new FirmwareUpdateCompletionEventArgs(Reason));
                    return;
                }


                // Check if we need to do anything. Does manifest list the main firmware version as a higher version than
                // is on the instrument? 
                Apps components = await instrument.GetSoftwareComponentsAsync(CancellationToken.None);
                // GetSoftwareComponentsAsync is not given the update token, so cancellation is
                // checked once it returns.
                if (cancelUpdateToken.IsCancellationRequested)
                {
                    return;
                }

                var firmwareEntry = components.Find(p => p.Path == "FirmwareVersion");

                // Only a manifest version strictly higher than the installed "FirmwareVersion"
                // entry goes on. Installed 2.1.0 against manifest 2.1.0 stops with
                // AlreadyHasThisVersion, so no UpdateMode can reinstall the same release.
                if (firmwareEntry.FileVersion >= manifest.Version)
                {
                    Reason = FirmwareUpdateReasons.AlreadyHasThisVersion;
                    ReportProgress(FirmwareUpdateStatuses.CannotStart, 0, manifest.Version.ToString());
                    Completed?.Invoke(this, new FirmwareUpdateCompletionEventArgs(Reason));
                    return;
                }


                // Brand and model are kept as strings so they can be compared with each manifest
                // item's Brand and Model attributes below.
                DeviceSetting setting = await instrument.GetDeviceSettingAsync("System", "Branding");
                string instrumentBrand = setting.StringValue;
                int modelCode = instrument.Information.ModelCode;
                string instrumentModel = modelCode.ToString();
                logger.LogInformation("Instrument brand:{brand}, model:{model}", instrumentBrand, instrumentModel);

                // Determine the list of files to copy, ordered by "stage" attribute
                List<ManifestItem> packageList = new List<ManifestItem>();
                // OrderBy is a stable sort, so items with equal Stage keep manifest order.
                // packageList inherits this order for both the install file and the transfer.
                IOrderedEnumerable<ManifestItem> sortedManifest = manifest.Manifest.OrderBy(i => i.Stage);

                // Sum of Size over the selected items, used as the denominator of the Writing
                // percentage.
                long totalCopySize = 0;
                logger.LogDebug("{count} items in the manifest", manifest.Count);

                // Make a list of the files that will be copied to the instrument. This depends a lot on the version numbers
                // of the files, and also which update mode has been selected.
                foreach (ManifestItem item in sortedManifest)
                {
                    if (cancelUpdateToken.IsCancellationRequested)
                    {
                        return;
                    }

                    // Does the update apply to this instrument's model&brand
                    logger.LogDebug("Checking {name} for {brand} {model}", item.Name, item.Brand, item.Model);

                    // Null or "*" matches any brand; otherwise the comparison is exact and
                    // case-sensitive. Model works the same way, compared against the model code as
                    // text.
                    if (item.Brand==null || item.Brand=="*" || item.Brand == instrumentBrand)
                    {
                        if (item.Model==null || item.Model == "*" || item.Model == instrumentModel)
                        {
                            // The installed component whose Path equals the item's DevLoc,
                            // ignoring case. Null means the item is not on the instrument yet.
                            App match = components.Find(c => string.Compare(c.Path, item.DevLoc, true) == 0);

                            bool replaceInInstriment = false;
                            VersionRelationship relationship = VersionRelationship.IsNewer;

                            if (match == null)
                            {
                                logger.LogInformation("{name} is a new file and will be copied", item.Name);
                                replaceInInstriment = true;
                            }
                            else
                            {
                                // Replacing an existing file
                                if (match.FileVersion< item.Version)
                                    relationship = VersionRelationship.IsNewer;
                                else if (match.FileVersion > item.Version)
                                    relationship = VersionRelationship.IsOlder;
                                else
                                {
                                    // Reached with equal versions only when the item's Brand is
                                    // "*", since null and an exact match both take the first
                                    // branch (unless the instrument's own brand is "*"). Such an
                                    // item counts as newer and is copied in every mode.
                                    if (item.Brand == null || instrumentBrand == item.Brand)
                                        relationship = VersionRelationship.IsSame;
                                    else
                                        relationship = VersionRelationship.IsNewer;
                                }

                                logger.LogInformation("{name}. Existing: {existing}. New: {new}. Copy?:{rel}", item.Name, match.FileVersion, item.Version, relationship);

                            }

                            // A new file keeps the default IsNewer, so this switch selects it as
                            // well.
                            switch (relationship)
                            {
                                case VersionRelationship.IsNewer:
                                    replaceInInstriment = true;
                                    break;
                                case VersionRelationship.IsSame:
                                    // Same-version items are reselected only in NewerAndSame or
                                    // All. SimSun.ttc is always skipped. Otherwise the else-if
                                    // copies items whose DevLoc does not start with "(" and the
                                    // single entry "(logo)", so other parenthesised locations are
                                    // skipped.
                                    if (Configuration.UpdateMode == UpdateModes.NewerAndSame
                                        || Configuration.UpdateMode == UpdateModes.All)
                                    {
                                        // Chinese font files - not maintained accurately in manifest.
                                        if (item.Name == "SimSun.ttc"
                                            )
                                        {
                                            // Ignore this.  It is chinese only
                                        }
                                        else

                                        
                                        if (!item.DevLoc.StartsWith("(")||item.DevLoc=="(logo)")
                                        {
                                            // leave effects and logo alone
                                            replaceInInstriment = true;
                                        }

                                    }
                                    break;
                                // Downgrades happen only in All mode, and never for SimSun.ttc,
                                // the "!database" entry or any DevLoc starting with "(".
                                case VersionRelationship.IsOlder:
                                    // Only replacing for development purposes - probably not for end user.
                                    if (
                                        Configuration.UpdateMode == UpdateModes.All &&
                                        item.Name!="SimSun.ttc" &&
                                        item.DevLoc != "!database" &&
                                        !item.DevLoc.StartsWith("(")
                                       )
                                    { 
                                        replaceInInstriment = true;
                                    }
                                    break;
                            }


                            if (replaceInInstriment)
                            {
                                // Rejects names that resolve outside the update folder, such as
                                // "..\other.bin". The exception ends the run through the catch
                                // block with ExceptionOccurred.
                                if (!IsInsideFolder(updateFolder, item.Name))
                                {
                                    throw new InvalidDataException("Manifest item " + item.Name + " is outside the update package");
                                }

                                packageList.Add(item);
                                totalCopySize += item.Size;
                            }
                        }
                    }
                }

                // With DoNotWriteTriggerFiles the install file is written and copied as
                // install.cfg.txt instead of install.cfg, into the same /temp/update/ folder.
                string installFilename = Configuration.DoNotWriteTriggerFiles  ?  "install.cfg.txt" : "install.cfg";

                // The install file is written into updateFolder itself, which for an
                // expanded-folder update is the caller's source folder.
                CreatePackageFile(manifest.Version, packageList, updateFolder + "/" + installFilename);

                if (cancelUpdateToken.IsCancellationRequested)
                {
                    return;
                }

                // Transfer the files
                long bytesWritten = 0;

                foreach (ManifestItem item in packageList)
                {
                    if (cancelUpdateToken.IsCancellationRequested)
                    {
                        return;
                    }

                    // The percentage is computed before each copy from bytes already sent. With
                    // sizes 300 and 900 the reports are 0 then 25, so Writing never reports 100.
                    ReportProgress(FirmwareUpdateStatuses.Writing, (int)((bytesWritten * 100) / totalCopySize), item.Name);

                    logger.LogDebug("Copy {file} to instrument. Size: {size}", item.Name, item.Size);

                    // Package files go to /temp/update/package/, the folder that
                    // CreatePackageFile's lines refer to with backslashes.
                    await instrument.WriteFileAsync(updateFolder + "/" + item.Name, "/temp/update/package/" + item.Name,
                                                       FileMode.Create, 0, null, cancelUpdateToken);

                    logger.LogDebug("Copied {file} to instrument.", item.Name);


                    bytesWritten += item.Size;
                }


                // Finally copy the install file across
                logger.LogDebug("Copy file {source} to {target}", updateFolder + "/" + installFilename, "/temp/update/" + installFilename);

                // The install file is sent only after every package file, so it is the last file
                // to reach the update area.
                await instrument.WriteFileAsync(updateFolder + "/" + installFilename, "/temp/update/" + installFilename,
                                                FileMode.Create, 0, null, cancelUpdateToken);

                ReportProgress(FirmwareUpdateStatuses.Restarting, 99);
                logger.LogDebug("Restarting instrument");
                // The reset is not cancellable. Disconnect then drops this connection, because the
                // instrument object is replaced after the restart.
                await instrument.ControlDeviceAsync(ControlCommands.ControlledReset, null, CancellationToken.None);
                instrument.Disconnect();

                logger.LogDebug("Waiting 25 seconds before trying to reconnect");
                // If Abort is called during this wait, Task.Delay throws, and the catch sees the
                // cancellation and returns without further reporting.
                await Task.Delay(25000, cancelUpdateToken);

                if (wasInSerialModeBeforeStart)
                {
                    // We were in serial mode - the instrument has been 'identified' through L6. Nobody will reconnect with
                    // a new network connection, because that  don't know to do it, so we kickstart the process here.

                    instrument = new G5000ProtocolInstrument(loggerFactory);
                }
                else
                {
                    // This search uses CancellationToken.None, so Abort does not interrupt looking
                    // for the restarted instrument.
                    logger.LogDebug("Reconnecting in RNDIS mode");
                    instrument = await discovery.DiscoverAsync(serialNumber, CancellationToken.None);
                }

                if (instrument==null)
                {
                    Reason = FirmwareUpdateReasons.DidNotRestart;
                    ReportProgress(FirmwareUpdateStatuses.FinishedWithFailure);
                    Completed?.Invoke(this, new FirmwareUpdateCompletionEventArgs(Reason));
                    return;
                }


                ReportProgress(FirmwareUpdateStatuses.Restarted, 99);

                ReportProgress(FirmwareUpdateStatuses.FinishedSuccessfully, 100);
                Completed?.Invoke(this, new FirmwareUpdateCompletionEventArgs(FirmwareUpdateReasons.Success));
            }
            catch (Exception ex)
            {
                // An exception caused by cancellation, for example from the delay or a cancelled
                // write, is not reported as a failure; Completed already came from the token
                // callback.
                if (cancelUpdateToken.IsCancellationRequested)
                {
                    return;
                }

                logger.LogError("Error occurred {ex} {stack}", ex.Message, ex.StackTrace );
                Reason = FirmwareUpdateReasons.ExceptionOccurred;
                ReportProgress(FirmwareUpdateStatuses.FinishedWithFailure, 0, ex.Message);
                // The exception message goes in the event args and the stack trace in Tag.
                Completed?.Invoke(this, new FirmwareUpdateCompletionEventArgs(Reason, ex.Message){Tag=ex.StackTrace});
            }


        }
        /// <summary>
        /// Writes the install list: a Version header and one comma-separated line per selected item
        /// in packageList order. Each line ends with "\n" rather than the platform newline.
        /// </summary>
        void CreatePackageFile(Version releaseVersion, List<ManifestItem> packageList, string filePath)
        {
            logger.LogDebug("CreatePackageFile {version} {filePath} {itemCount}", releaseVersion, filePath, packageList.Count);
            using (StreamWriter sw = new StreamWriter( filePath))
            { 
                // Header example: release 2.1.0 gives "Version,,2.1.0,F,0", with an empty second
                // field.
                sw.Write("Version,,{0},F,0\n", releaseVersion);

                foreach (ManifestItem item in packageList)
                {
                    string destination = @"\temp\Update\package\" + item.Name;
                    string location = item.DevLoc;
                    string ifIsFolder = "F";

                    // A DevLoc starting with "!" marks an entry flagged "X". "!bat" and
                    // "!database" get a fixed program as destination and its arguments as
                    // location. Other "!" entries keep DevLoc as location and the package path as
                    // destination.
                    if (item.DevLoc.StartsWith("!"))
                    {
                        ifIsFolder = "X";
                        if (item.DevLoc == "!bat")
                        {
                            destination = @"\windows\cmd.exe";
                            // "!bat" passes the item's Location, not its Name, to cmd.exe /c
                            // inside the package folder.
                            location = @"/c \temp\Update\package\" + item.Location;
                        }
                        else if (item.DevLoc == "!database")
                        { 
                            destination = @"\windows\shellce.exe";
                            // "!database" passes shellce.exe the quoted database path and a quoted
                            // .read command on the packaged file.
                            location = @"""/Program Files/ga5000/ga5000.db"" "".read \temp\Update\package\"+item.Name+"\"";
                        }
                    }
                    else
                    {
                        // Ordinary items use DeviceLocation as their target, not the DevLoc that
                        // the selection in Update used for matching and filtering.
                        location = item.DeviceLocation;
                    }


                    sw.Write("{0},{1},{2},{3},{4}\n",
                        destination, location, item.Version, ifIsFolder, item.Stage);
                }


                sw.Close();
            }

        }

        private static bool IsInsideFolder(string folder, string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            string basePath = Path.GetFullPath(folder);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                basePath += Path.DirectorySeparatorChar;
            }

            string fullPath = Path.GetFullPath(Path.Combine(basePath, name));
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Status is stored before ProgressReport is raised, so handlers reading Status see the new
        /// value. The log line also records the current Reason.
        /// </summary>
        void ReportProgress(FirmwareUpdateStatuses status, int percentage = 0, string message = null)
        {
            logger.LogDebug("ReportProgress {status} {reason} {percentage} {message}", status, Reason, percentage, message);
            Status = status;

            ProgressReport?.Invoke(this, new FirmwareUpdateProgressEventArgs()
            {
                Status = Status,
                Message = message,
                Percentage = percentage
            });
        }



        /// <summary>
        /// Does nothing before Start. Otherwise Cancel runs the token callback, which raises
        /// Completed on the caller's thread, and Wait then blocks until Update returns.
        /// </summary>
        public void Abort()
        {
            if (cancelUpdateTokenSource != null)
            {
                cancelUpdateTokenSource.Cancel();
                updateTask.Wait();
            }

            
        }
    }
}
