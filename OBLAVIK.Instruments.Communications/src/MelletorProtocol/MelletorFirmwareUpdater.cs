namespace OBLAVIK.Instruments.Communications.MelletorProtocol
{
    using System;
    using System.IO;
    using System.IO.Compression;
    using System.Threading;
    using System.Threading.Tasks;
    using Data;
    using Microsoft.Extensions.Logging;

    /// <summary>
    /// Provides functionality for updating the firmware of a <see cref="MelletorProtocolInstrument" /> instance.
    /// </summary>
    public class MelletorFirmwareUpdater : IFirmwareUpdate
    {
        private MelletorProtocolInstrument instrument;
        private Task updateTask;
        private TaskCompletionSource<bool> updateDone;
        private string sourceImage;
        private string serialNumber;
        private ILogger logger;
        private readonly ILoggerFactory loggerFactory;

        /// <summary>
        /// Gets or sets the status.
        /// </summary>
        /// <value>
        /// The status.
        /// </value>
        public FirmwareUpdateStatuses Status { get; set; }

        /// <summary>
        /// Gets or sets the reason.
        /// </summary>
        /// <value>
        /// The reason.
        /// </value>
        public FirmwareUpdateReasons Reason { get; set; }

        /// <summary>
        /// Gets or sets the configuration.
        /// </summary>
        /// <value>
        /// The configuration.
        /// </value>
        public FirmwareUpdateConfiguration Configuration { get; set; }

        /// <summary>
        /// Gets or sets the mode.
        /// </summary>
        /// <value>
        /// The mode.
        /// </value>
        public UpdateModes Mode { get; set; }

        /// <summary>
        /// Occurs when [completed].
        /// </summary>
        public event EventHandler<FirmwareUpdateCompletionEventArgs> Completed;

        /// <summary>
        /// Occurs when [progress report].
        /// </summary>
        public event EventHandler<FirmwareUpdateProgressEventArgs> ProgressReport;

        /// <summary>
        /// The cancel update token source
        /// </summary>
        private CancellationTokenSource cancelUpdateTokenSource;

        /// <summary>
        /// The cancel update token
        /// </summary>
        private CancellationToken cancelUpdateToken;

        /// <summary>
        /// Initializes a new instance of the <see cref="MelletorFirmwareUpdater"/> class.
        /// </summary>
        /// <param name="instrument">The instrument.</param>
        /// <param name="cfg">The update configuration.</param>
        /// <param name="loggerFactory">The logger factory.</param>
        public MelletorFirmwareUpdater(MelletorProtocolInstrument instrument, FirmwareUpdateConfiguration cfg, ILoggerFactory loggerFactory)
        {
            this.loggerFactory = loggerFactory;
            // The constructor dereferences loggerFactory and instrument without checks, so passing
            // null for either throws here or at line 98.
            this.logger = this.loggerFactory.CreateLogger("OBLAVIK.Instruments.FirmwareUpdate");

            // A null configuration is replaced by defaults, so Configuration is never null after
            // construction.
            if (cfg == null)
            {
                cfg = new FirmwareUpdateConfiguration();
            }

            this.Configuration = cfg;
            // Mode is copied once here, so changing Configuration.UpdateMode later does not change
            // the mode passed to SetupUpdate.
            this.Mode = cfg.UpdateMode;
            this.instrument = instrument;
            // The serial number is captured at construction and used only for logging.
            this.serialNumber = instrument.Information.SerialNumber;
        }

        /// <summary>
        /// Aborts this instance.
        /// </summary>
        public void Abort()
        {
            // Abort before Start does nothing. Cancel runs the callback registered in Start on
            // this thread, so Completed fires before the wait begins.
            if (this.cancelUpdateTokenSource != null)
            {
                this.cancelUpdateTokenSource.Cancel();
                this.updateTask.Wait();
            }
        }

        /// <summary>
        /// Starts the specified source image.
        /// </summary>
        /// <param name="fileOrFolder">Name of the file or folder for the update image</param>
        public void Start(string fileOrFolder)
        {
            this.sourceImage = fileOrFolder;
            this.logger.LogInformation("Start firmware update of {serialNumber} from {fileOrFolder}. Mode {mode}", this.serialNumber, fileOrFolder, this.Configuration.UpdateMode);
            this.cancelUpdateTokenSource = new CancellationTokenSource();
            this.cancelUpdateToken = this.cancelUpdateTokenSource.Token;

            // This callback is the only Completed notification on the cancellation path. Update
            // returns silently when it sees the cancellation.
            this.cancelUpdateToken.Register(() => 
            {
                this.Reason = FirmwareUpdateReasons.CancelledByUser;
                this.Status = FirmwareUpdateStatuses.FinishedPrematurely;
                this.Completed?.Invoke(this, new FirmwareUpdateCompletionEventArgs(this.Reason));
            });

            // LongRunning gives the update its own thread. Passing CancellationToken.None means
            // the task starts even if Abort has already been called.
            this.updateDone = new TaskCompletionSource<bool>();
            Task.Factory.StartNew((a) => this.Update(), CancellationToken.None, TaskCreationOptions.LongRunning);
            this.updateTask = this.updateDone.Task;
        }

        /// <summary>
        /// Updates the specified source.
        /// </summary>
        /// <param name="source">The source.</param>
        public async void Update(string source = "")
        {
            try
            {
                // An empty or whitespace argument keeps the path set by Start.
                if (!string.IsNullOrWhiteSpace(source))
                {
                    this.sourceImage = source;
                }

                // GetFileName is empty only when the path ends with a separator. For example,
                // "C:\img\pkg.zip" gives "pkg.zip" and is unzipped, while "C:\img\" gives "" and
                // is used as an already expanded folder.
                var ext = Path.GetFileName(this.sourceImage);
                string updateFolder;

                //unzip when a .ZIP is supplied for the image
                if (!string.IsNullOrWhiteSpace(ext))
                {
                    this.logger.LogDebug("Update specifies a file, not an expanded folder");

                    // A missing package reports CannotStart and completes with NoUpdateImageFound
                    // without touching the instrument.
                    if (!File.Exists(this.sourceImage))
                    {
                        this.logger.LogError("Update file {file} does not exist", this.sourceImage);
                        this.Reason = FirmwareUpdateReasons.NoUpdateImageFound;
                        this.ReportProgress(FirmwareUpdateStatuses.CannotStart, 0, ext);
                        this.Completed?.Invoke(this, new FirmwareUpdateCompletionEventArgs(this.Reason));
                        return;
                    }

                    this.ReportProgress(FirmwareUpdateStatuses.PreparingImage, 0, this.sourceImage);
                    // For example, "pkg.zip" expands to "<temp>Voltaupdateimage/pkg". Packages
                    // with the same base name share one folder.
                    var unzipPath = Path.GetTempPath() + "Voltaupdateimage/" + Path.GetFileNameWithoutExtension(ext);
                    this.logger.LogDebug("Expanding 5kc file to {folder}", unzipPath);
                    // The old folder is removed first because ExtractToDirectory without the
                    // overwrite option throws if a target file already exists.
                    if (Directory.Exists(unzipPath))
                    {
                        Directory.Delete(unzipPath, true);
                    }

                    Directory.CreateDirectory(unzipPath);

                    if (Directory.Exists(unzipPath))
                    {
                        ZipFile.ExtractToDirectory(this.sourceImage, unzipPath);
                    }

                    this.logger.LogDebug($"Unzip completed");
                    updateFolder = unzipPath;
                }
                else
                {
                    updateFolder = this.sourceImage;
                }

                // The package must have manifest.xml at its root, next to manifest.txt and
                // process.cmd.
                var webManifest = MelletorWebManifest.Load(updateFolder + "\\manifest.xml");
                Console.WriteLine($"Manifest items loaded: {webManifest.Count}");

                //Download some information from the instrument
                var InstrumentInfo = await this.instrument.GetInformationAsync(CancellationToken.None);

                //get a list of all component versions on the instrument
                var instComponents = await this.instrument.GetComponentVersionsAsync();

                // An empty or missing component list is only logged. It is still passed to
                // SetupUpdate.
                if (instComponents == null || instComponents.Count == 0)
                {
                    this.logger.LogWarning("No component version information found on instrument");
                }

                // Setup the update - gathering modified files as well as system manifest etc.
                var updatezip = webManifest.SetupUpdate(updateFolder, InstrumentInfo.ModelCode.ToString(), InstrumentInfo.Brand, instComponents, this.Mode);

                //exit if the update is cancelled
                if (cancelUpdateToken.IsCancellationRequested)
                {
                    return;
                }

                // Calculate the CRC of the Task (manifiest.txt) for the HH firmware to verify the file wasn't broken on upload
                this.ReportProgress(FirmwareUpdateStatuses.PreparingImage, 0);
                var crc32 = new MelletorCRC32();
                // The CRC is taken from the local manifest.txt and sent with the start command so
                // the device can check the uploaded copy.
                var manifestCRC = crc32.CalcFileCRC(updateFolder + "\\" + "manifest.txt", 1);

                //Write the update to the instrument process.cmd and manifest.txt + zipped update package
                bool result = false;
                var writeResult = await this.UploadFilesAsync(updateFolder, updatezip);

                //exit if the update is cancelled
                if (cancelUpdateToken.IsCancellationRequested)
                {
                    return;
                }

                // A write result of 0 means every requested upload succeeded. Any other value
                // skips the start command and ends in failure.
                if (writeResult == 0)
                {
                    this.ReportProgress(FirmwareUpdateStatuses.WritingCompleted, 100);

                    // If the instrument is disconnected after the upload, result stays false and
                    // the update is reported as a failure.
                    if (this.instrument != null && this.instrument.IsConnected)
                    {
                        result = await this.instrument.StartFirmwareUpdateAsync(manifestCRC, (byte)this.Configuration.UpdateFlags);
                    }
                }
                else
                {
                    result = false;
                }

                if (result)
                {
                    this.ReportProgress(FirmwareUpdateStatuses.FinishedSuccessfully, 100);
                    this.Completed?.Invoke(this, new FirmwareUpdateCompletionEventArgs(FirmwareUpdateReasons.Success));
                }
                else
                {
                    this.ReportProgress(FirmwareUpdateStatuses.FinishedWithFailure, 100);
                    // Write result 10 is the only code that gets a user-facing reconnect message.
                    // Other codes complete with an empty message.
                    this.Completed?.Invoke(this, new FirmwareUpdateCompletionEventArgs(FirmwareUpdateReasons.Failure, writeResult == 10 ? "Firmware Upload Communication Error. Reconnect the device and run the update again." : string.Empty));
                }
            }
            catch (Exception ex)
            {
                if (cancelUpdateToken.IsCancellationRequested)
                {
                    return;
                }

                // Any exception, including from unzip or manifest loading, ends with
                // ExceptionOccurred. The stack trace is carried in Tag.
                this.logger.LogError("Error occurred {ex} {stack}" , ex.Message, ex.StackTrace);
                this.Reason = FirmwareUpdateReasons.ExceptionOccurred;
                this.ReportProgress(FirmwareUpdateStatuses.FinishedWithFailure, 0, ex.Message);
                this.Completed?.Invoke(this, new FirmwareUpdateCompletionEventArgs(this.Reason, ex.Message) { Tag = ex.StackTrace });
            }
            finally
            {
                this.updateDone?.TrySetResult(true);
            }
        }

        /// <summary>
        /// Uploads the files asynchronous.
        /// </summary>
        /// <returns></returns>
        private async Task<int> UploadFilesAsync(string updateFolder, string updatezip)
        {
            // Files are uploaded in a fixed order: manifest.txt, then process.cmd, then the update
            // zip. The first nonzero result stops the sequence and is returned.
            var writeResult = 0;

            //do not write these files in failsafe mode
            if (!this.Configuration.DoNotWriteTriggerFiles)
            {
                // All three uploads use cancelUpdateToken, so Abort can interrupt a transfer in
                // progress.
                writeResult = await this.instrument.WriteFileAsync(updateFolder + "\\" + "manifest.txt", "\\update\\manifest.txt", FileMode.Create, instrument.blocksize, new Progress<CommunicationProgress>(a => {

                    this.ReportProgress(FirmwareUpdateStatuses.Writing, a.Percentage, "Writing manifest.txt");
                    Console.WriteLine($"{a.Percentage}% of {a.Maximum} bytes - {a.State}");
                }),
                cancelUpdateToken);

                if (writeResult != 0)
                {
                    return writeResult;
                }

                writeResult = await this.instrument.WriteFileAsync(updateFolder + "\\" + "process.cmd", "\\update\\process.cmd", FileMode.Create, instrument.blocksize, new Progress<CommunicationProgress>(a => {
                    this.ReportProgress(FirmwareUpdateStatuses.Writing, a.Percentage, "Writing process.cmd");
                    Console.WriteLine($"{a.Percentage}% of {a.Maximum} bytes - {a.State}");
                }),
                cancelUpdateToken);

                if (writeResult != 0)
                {
                    return writeResult;
                }
            }

            //do not write these files in failsafe mode
            //not writing the file seems to trigger CRC failure mode
            if (!this.Configuration.DoNotWriteAnyFiles)
            {
                //Write the zip file
                writeResult = await this.instrument.WriteFileAsync(updateFolder + "\\" + updatezip, "\\update\\" + updatezip, FileMode.Create, instrument.blocksize, new Progress<CommunicationProgress>(a => {
                    this.ReportProgress(FirmwareUpdateStatuses.Writing, a.Percentage, $"Writing update file {a.Percentage}% of {a.Maximum} bytes - {a.State} ");
                    Console.WriteLine($"{a.Percentage}% of {a.Maximum} bytes - {a.State}");
                }),
                cancelUpdateToken);
            }

            return writeResult;
        }

        /// <summary>
        /// Reports the progress.
        /// </summary>
        /// <param name="status">The status.</param>
        /// <param name="percentage">The percentage.</param>
        /// <param name="message">The message.</param>
        private void ReportProgress(FirmwareUpdateStatuses status, int percentage, string message = null)
        {
            this.logger.LogDebug("ReportProgress {status} {reason} {percentage} {message}", status, this.Reason, percentage, message);
            // Status is set before the event is raised, so handlers that read Status see the new
            // value.
            this.Status = status;
            this.ProgressReport?.Invoke(this, new FirmwareUpdateProgressEventArgs() { Status = this.Status, Message = message, Percentage = percentage });
        }

    }

}
