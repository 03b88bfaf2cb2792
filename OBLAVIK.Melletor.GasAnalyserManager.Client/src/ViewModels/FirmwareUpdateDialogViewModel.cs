/*
 * Runs a firmware update dialog for one instrument, either installing from a file path or fetching
 * a newer image through the update service before installing it. StartUpdate wraps the chosen
 * route in RunUpdateAsync and stores the task, and CanStart and CancelUpdate read that task's
 * state. The instrument's IFirmwareUpdate object then reports through the ProgressReport and
 * Completed events. A files-uploaded message disables cancelling once writing has finished. Bound
 * flags such as CanCancel, CanClose, UpdateIsStopable and IsCheckboxEnabled are reset either by
 * RunUpdateAsync on an exception or by the Completed handler, and some setters re-query command
 * availability.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Extensions.Configuration;
using OBLAVIK.Instruments.Communications;
using OBLAVIK.Instruments.Communications.Data;
using OBLAVIK.Software.Management.Data;
using OBLAVIK.Software.Update.Client;
using OBLAVIK.Software.Update.Data;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Models;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Properties;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Services;
using Semver;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.ViewModels
{
    public class FirmwareUpdateDialogViewModel : ViewModelBase
    {
        public string CurrentVersion
        {
            get { return currentVersion; }
            set { Set(ref currentVersion, value); }
        }

        public string NewVersion
        {
            get { return newVersion; }
            set { Set(ref newVersion, value); }
        }

        public int ProgressPercentage
        {
            get { return percentage; }
            set { Set(ref percentage, value); }
        }
        public string ProgressMessage
        {
            get { return message; }
            set { Set(ref message, value); }
        }
        public bool HasAcceptedTerms
        {
            get { return hasAcceptedTerms; }
            set
            {
                Set(ref hasAcceptedTerms, value);
                // CanStart depends on this flag, so the Start button is re-evaluated each time the
                // terms checkbox changes.
                StartCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Backing list for ProgressHistoryList, appended to by cancellation, failure and
        /// completion steps.
        /// </summary>
        private ObservableCollection<ReportMessage> activityReport = new ObservableCollection<ReportMessage>();



        public bool HasUpdateFailed
        {
            get { return hasUpdateFailed; }
            set { Set(ref hasUpdateFailed, value); }
        }

        public string UpdateErrorMessage
        {
            get { return updateErrorMessage; }
            set { Set(ref updateErrorMessage, value); }
        }

        public bool IsBatteryTooLow
        {
            get { return isBatteryTooLow; }
            set { Set(ref isBatteryTooLow, value); }
        }

        public bool IsBatteryGood
        {
            get { return isBatteryGOod; }
            set
            {
                Set(ref isBatteryGOod, value);
            }
        }

        /// <summary>
        /// This is the CloseCommand predicate, but the setter does not raise CanExecuteChanged, so
        /// callers call CloseCommand.RaiseCanExecuteChanged after changing it.
        /// </summary>
        public bool CanClose
        {
            get
            {
                return canClose;
            }
            set { Set(ref canClose, value); }
        }

        public bool CanCancel
        {
            get { return canCancel; }
            // The null-conditional operator is needed because the constructors set CanCancel
            // before CancelCommand exists.
            set { Set(ref canCancel, value); CancelCommand?.RaiseCanExecuteChanged(); }
        }

        /// <summary>
        /// Together with CanCancel this gates CancelCommand. It is set false once files are written
        /// to the instrument and set back to true in the Completed handler.
        /// </summary>
        public bool UpdateIsStopable
        {
            get
            {
                return updateIsStopable;
            }

            set
            {
                Set(ref updateIsStopable, value);
                CancelCommand?.RaiseCanExecuteChanged();
            }
        }

        public UpdateModes Mode
        {
            get { return mode; }
            set { Set(ref mode, value); }
        }

        public string UpdatePath
        {
            get { return updatepath; }
            set { Set(ref updatepath, value); }
        }

        public ObservableCollection<ReportMessage> ProgressHistoryList
        {
            get { return activityReport; }
            set { Set(ref activityReport, value); }
        }

        public RelayCommand CancelCommand { get; set; }

        public RelayCommand CloseCommand { get; set; }

        public Action CloseAction { get; set; }

        public RelayCommand StartCommand { get; set; }

        public bool IsCheckboxEnabled
        {
            get { return isCheckboxEnabled; }
            set { Set(ref isCheckboxEnabled, value); }
        }

        /// <summary>
        /// Set true by StartUpdate and false again after cancellation, failure or completion.
        /// </summary>
        public bool IsUpdateStarted { get; set; }

        public bool isUpdateFinishedSuccessfully { get; set; }
        /// <summary>
        /// Setting the instrument starts a status request without awaiting it, and the continuation
        /// runs however that request ends. It marks the battery good and not too low without
        /// reading the returned status.
        /// </summary>
        public IInstrument Instrument
        {
            get => instrument;

            internal set
            {
                instrument = value;
                instrument.GetStatusAsync(System.Threading.CancellationToken.None).ContinueWith((cw) =>
                {
                    IsBatteryGood = true;
                    IsBatteryTooLow = !IsBatteryGood;
                });
            }
        }

        /// <summary>
        /// Parameterless constructor: in design mode it fills the bindings with sample data and
        /// creates no commands. At run time it wires the commands and the files-uploaded message
        /// but reads no configuration, so DoNotWriteTriggerFiles stays false.
        /// </summary>
        public FirmwareUpdateDialogViewModel()
        {
            CanCancel = true;
            UpdateIsStopable = true;

            if (IsInDesignMode)
            {
                IsBatteryGood = true;
                IsBatteryTooLow = true;
                CloseAction = null;
                ProgressPercentage = 85;
                ProgressMessage = "Doing something";
                HasAcceptedTerms = true;
                HasUpdateFailed = true;
                UpdateErrorMessage = "Yeah something bad happened";
                ProgressHistoryList = new ObservableCollection<ReportMessage>();
                ProgressHistoryList.Add(new ReportMessage(ActivityResults.Success, "success thing\nasfds"));
                ProgressHistoryList.Add(new ReportMessage(ActivityResults.Info, "info thing\nasfds"));
                ProgressHistoryList.Add(new ReportMessage(ActivityResults.Failure, "failure thing"));
            }
            else
            {
                StartCommand = new RelayCommand(() => StartUpdate(), () => CanStart());
                CancelCommand = new RelayCommand(() => CancelUpdate(), () => CanCancelUpdate());
                CloseCommand = new RelayCommand(() => CloseWindow(), () => CanClose);
                IsCheckboxEnabled = true;
                Messenger.Default.Register<string>(this, MessengerTokens.FirmwareFilesUploadedSuccessfully, c =>
                {
                    FilesUploadedHandler();
                });
            }
        }

        /// <summary>
        /// CloseAction must be assigned by the view before this runs, because it is invoked without
        /// a null check.
        /// </summary>
        private void CloseWindow()
        {
            if (updateCancellationTokenSource != null)
            {
                updateCancellationTokenSource.Dispose();
            }

            CloseAction();
        }

        /// <summary>
        /// async void because it is a command handler. The confirmation box defaults to Yes, and
        /// answering No leaves everything as it was.
        /// </summary>
        private async void CancelUpdate()
        {
            if (MessageBox.Show(Resources.DoUWantCancelFWUpdateMessage, Resources.CancelUpdateHeader, MessageBoxButton.YesNo, MessageBoxImage.Information, MessageBoxResult.Yes) == MessageBoxResult.No)
            {
                return;
            }

            // Three cases are handled here: a task still running is cancelled through its token
            // and awaited until it ends; a prepared device update is
            // aborted and its Completed handler finishes the cleanup; otherwise nothing has
            // started yet and the window simply closes.
            if (updateTask != null && !updateTask.IsCompleted)
            {
                if (updateCancellationTokenSource != null)
                {
                    ProgressHistoryList.Add(new ReportMessage(ActivityResults.Warnings, "Cancelling..."));
                    updateCancellationTokenSource.Cancel();
                    // RunUpdateAsync catches every exception, so this await returns normally, and
                    // a cancellation is not marked as a failure.
                    await updateTask;
                    ProgressHistoryList.Add(new ReportMessage(ActivityResults.Warnings, "Cancelled."));
                    IsCheckboxEnabled = true;
                    CanCancel = false;
                    CanClose = true;
                    IsUpdateStarted = false;
                }
            }
            else if (instrumentFirmwareUpdate != null)
            {
                IsCheckboxEnabled = true;
                CanCancel = false;
                ProgressHistoryList.Add(new ReportMessage(ActivityResults.Warnings, "Cancelling..."));
                // Only possible after the task has finished and left a prepared update, and the
                // resulting cleanup waits for the Completed event.
                instrumentFirmwareUpdate.Abort();
            }
            else
            {
                if (updateCancellationTokenSource != null)
                {
                    updateCancellationTokenSource.Dispose();
                }

                CloseAction();
            }
        }

        /// <summary>
        /// Run-time constructor: the DoNotTriggerFirmwareUpdateInstallation setting is read once
        /// and passed on as DoNotWriteTriggerFiles for both update routes.
        /// </summary>
        public FirmwareUpdateDialogViewModel(IConfiguration configuration, UpdateModes mode)
        {
            CanCancel = true;
            UpdateIsStopable = true;

            this.doNotTriggerFirmwareUpdateInstallation = configuration.GetValue<bool>("DoNotTriggerFirmwareUpdateInstallation");
            StartCommand = new RelayCommand(() => StartUpdate(), () => CanStart());
            CancelCommand = new RelayCommand(() => CancelUpdate(), () => CanCancelUpdate());
            CloseCommand = new RelayCommand(() => CloseWindow(), () => CanClose);
            IsCheckboxEnabled = true;
            IsUpdateStarted = false;
            Messenger.Default.Register<string>(this, MessengerTokens.FirmwareFilesUploadedSuccessfully, c =>
            {
                FilesUploadedHandler();
            });
        }

        /// <summary>
        /// Example: terms accepted and checkbox enabled, but updateTask is suspended awaiting
        /// PrepareForFirmwareUpdateAsync, so its status is WaitingForActivation and Start stays
        /// disabled. After the task completes, faults or is cancelled, only the two flags decide.
        /// </summary>
        private bool CanStart()
        {
            bool canStart = HasAcceptedTerms && IsCheckboxEnabled;

            if (updateTask != null)
            {
                if (updateTask.Status == TaskStatus.Running || updateTask.Status == TaskStatus.WaitingForActivation)
                {
                    canStart = false;
                }
            }

            return canStart;
        }

        /// <summary>
        /// The files-uploaded message is sent from ProgressReport, so the property change is
        /// marshalled to the UI thread with the Dispatcher.
        /// </summary>
        private void FilesUploadedHandler()
        {
            Application.Current.Dispatcher.Invoke(new Action(() => UpdateIsStopable = false));
        }

        public bool CanCancelUpdate()
        {
            return CanCancel && UpdateIsStopable;
        }

        public IInstrument instrument;
        private readonly bool doNotTriggerFirmwareUpdateInstallation;

        /// <summary>
        /// An empty or whitespace UpdatePath picks the update-service route, and any other path
        /// installs from that path. IsCheckboxEnabled is cleared before RaiseCanExecuteChanged so
        /// that CanStart already returns false.
        /// </summary>
        private void StartUpdate()
        {
            ProgressMessage = "Starting...";
            IsCheckboxEnabled = false;

            if (string.IsNullOrWhiteSpace(UpdatePath))
            {
                updateTask = RunUpdateAsync(ExecuteUpdateTask);
            }
            else
            {
                updateTask = RunUpdateAsync(ExecuteUpdateFromFileTask);
            }

            StartCommand.RaiseCanExecuteChanged();
            IsUpdateStarted = true;
            isUpdateFinishedSuccessfully = false;
        }

        /// <summary>
        /// Normal completion changes no flags here, because the device update then finishes through
        /// its Completed event. Any exception aborts the prepared update if there is one and
        /// records the message unless it is a cancellation. It then re-enables closing and the
        /// checkbox so the user can retry or leave.
        /// </summary>
        private async Task RunUpdateAsync(Func<Task> update)
        {
            try
            {
                await update();
            }
            catch (Exception ex)
            {
                instrumentFirmwareUpdate?.Abort();
                if (!(ex is OperationCanceledException))
                {
                    HasUpdateFailed = true;
                    UpdateErrorMessage = ex.Message;
                    ProgressHistoryList.Add(new ReportMessage(ActivityResults.Failure, ex.Message));
                }

                CanCancel = false;
                CanClose = true;
                IsCheckboxEnabled = true;
                IsUpdateStarted = false;
                CloseCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// A new token source is created on each run, and its token only reaches
        /// PrepareForFirmwareUpdateAsync. The handlers are attached before Start so that no
        /// progress or completion event is missed.
        /// </summary>
        private async Task ExecuteUpdateFromFileTask()
        {
            var options = new FirmwareUpdateConfiguration
            {
                DoNotWriteTriggerFiles = doNotTriggerFirmwareUpdateInstallation,
                UpdateMode = Mode,
            };
            updateCancellationTokenSource = new CancellationTokenSource();
            instrumentFirmwareUpdate = await this.Instrument
                           .PrepareForFirmwareUpdateAsync(options, updateCancellationTokenSource.Token);
            instrumentFirmwareUpdate.Completed += InstrumentFirmwareUpdate_Completed;
            instrumentFirmwareUpdate.ProgressReport += InstrumentFirmwareUpdate_ProgressReport;
            instrumentFirmwareUpdate.Start(UpdatePath);
        }

        /// <summary>
        /// Prepares the instrument first, then asks the update service whether newer firmware
        /// exists, downloads it if it is not already present, and starts the device update with the
        /// downloaded image.
        /// </summary>
        private async Task ExecuteUpdateTask()
        {
            // Model code and firmware version are read before preparing, and the version string is
            // then trimmed and parsed below.
            var modelCode = this.Instrument.Information.ModelCode;
            var currentVersion = this.Instrument.Information.FirmwareVersion;
            var options = new FirmwareUpdateConfiguration
            {
                DoNotWriteTriggerFiles = doNotTriggerFirmwareUpdateInstallation,
                UpdateMode = Mode,
            };

            updateCancellationTokenSource = new CancellationTokenSource();
            instrumentFirmwareUpdate = await this.Instrument
                           .PrepareForFirmwareUpdateAsync(options, updateCancellationTokenSource.Token);
            instrumentFirmwareUpdate.Completed += InstrumentFirmwareUpdate_Completed;
            instrumentFirmwareUpdate.ProgressReport += InstrumentFirmwareUpdate_ProgressReport;
            var oblavikUpdateService = new UpdaterClient();

            // If the service is not running, or there is no newer version, the method throws and
            // RunUpdateAsync reports the failure.
            var clientStatus = await oblavikUpdateService.CheckServiceStatusAsync();
            if (clientStatus == UpdateStatuses.Success)
            {
                SemVersion currentSemVersion = null;
                if (currentVersion != null)
                {
                    // Firmware strings starting with "G5 V" lose those four characters before
                    // parsing, so "G5 V1.2.3" becomes "1.2.3". SemVersionStyles.Any makes parsing
                    // non-strict, and text that still will not parse throws inside this task.
                    if (currentVersion.StartsWith("G5 V"))
                    {
                        currentVersion = currentVersion.Substring(4);
                    }

                    // A null firmware version leaves currentSemVersion null, and that null is
                    // passed to CheckForUpdateAsync as it is.
                    currentSemVersion = SemVersion.Parse(currentVersion, SemVersionStyles.Any);
                }

                var corefwappId = FirmwareUpdateAppIdMap.GetAppId(this.Instrument.Information, false);
                var updateResult = await oblavikUpdateService.CheckForUpdateAsync(corefwappId, modelCode, currentSemVersion);
                if (updateResult != null)
                {
                    // Comparing with true and false means any other value falls through to the
                    // throw at the end.
                    if (updateResult.IsNewerVersionAvailable == true)
                    {
                        // An image already marked ready to install skips the download loop and
                        // goes straight to Start.
                        if (updateResult.IsNewVersionReadyToInstall == false)
                        {
                            DownloadProgress status = null;
                            await oblavikUpdateService.StartDownloadAsync(updateResult);
                            // Polls until the download leaves the Downloading state, and any state
                            // other than DownloadSuccess counts as a failed download. The loop has no
                            // delay between polls, and a null status would throw inside the loop
                            // before the null check below is reached.
                            do
                            {
                                updateCancellationTokenSource.Token.ThrowIfCancellationRequested();
                                status = await oblavikUpdateService.GetApplicationStatusAsync(updateResult);
                                this.ProgressPercentage = status.Percent;
                                this.ProgressMessage = status.Message;
                            } while (status.Status == AppStatuses.Downloading);

                            if (status == null || status.Status != AppStatuses.DownloadSuccess)
                            {
                                this.ProgressMessage = "Download failed";
                                throw new InvalidOperationException("Download failed");
                            }
                        }

                        // A cancellation between download and install stops here, before the
                        // device update is started.
                        updateCancellationTokenSource.Token.ThrowIfCancellationRequested();
                        instrumentFirmwareUpdate.Start(updateResult.DownloadedImageFile);
                        return;
                    }
                }
            }

            updateCancellationTokenSource.Token.ThrowIfCancellationRequested();
            throw new InvalidOperationException("The update service is not running or has no newer firmware.");
        }

        private void InstrumentFirmwareUpdate_ProgressReport(object sender, FirmwareUpdateProgressEventArgs e)
        {
            // WritingCompleted only sends the files-uploaded message, which disables cancelling,
            // and leaves the percentage and message as they were.
            if (e.Status == FirmwareUpdateStatuses.WritingCompleted)
            {
                Messenger.Default.Send<string>(string.Empty, MessengerTokens.FirmwareFilesUploadedSuccessfully);
                return;
            }

            ProgressPercentage = e.Percentage;
            ProgressMessage = e.Message;
        }

        /// <summary>
        /// The whole result is applied on the UI thread through Dispatcher.Invoke. Any reason other
        /// than Success counts as a failure, and CancelledByUser gets its own resource text instead
        /// of the event's message.
        /// </summary>
        private async void InstrumentFirmwareUpdate_Completed(object sender, FirmwareUpdateCompletionEventArgs e)
        {
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                this.HasUpdateFailed = (e.Reason == FirmwareUpdateReasons.Success) ? false : true;
                if (this.HasUpdateFailed == true)
                {
                    UpdateErrorMessage = e.Reason.ToString();
                    if (e.Reason == FirmwareUpdateReasons.CancelledByUser)
                    {
                        ProgressHistoryList.Add(new ReportMessage(ActivityResults.Failure, Resources.FirmwareUpdateCanceledByUserMessage));
                    }
                    else
                    {
                        ProgressHistoryList.Add(new ReportMessage(ActivityResults.Failure, e.Message));
                    }
                }
                else
                {
                    ProgressHistoryList.Add(new ReportMessage(ActivityResults.Success, "File uploaded successfully. Firmware Update will begin shortly, and takes approximately 15 minutes. Please do not turn off your instrument during this time"));
                    Messenger.Default.Send<string>(string.Empty, MessengerTokens.FirmwareUpdatedSuccessfully);
                    isUpdateFinishedSuccessfully = true;

                }

                try
                {
                    // Deletes only when UpdatePath names an existing directory, recursively, and
                    // any error from the deletion is ignored.
                    if (Directory.Exists(UpdatePath))
                    {
                        Directory.Delete(UpdatePath, true);
                    }
                }
                catch { }

                CanCancel = false;
                UpdateIsStopable = true;
                CanClose = true;
                IsUpdateStarted = false;
                CloseCommand.RaiseCanExecuteChanged();
                // Sent after every completion, whether it succeeded or failed, so the rest of the
                // application disconnects from the instrument.
                Messenger.Default.Send<string>(string.Empty, MessengerTokens.DisconnectAfterFwUpdate);
            }));
        }

        /// <summary>
        /// Leaving path at its empty default selects the update-service route in StartUpdate.
        /// </summary>
        public void Initialize(string currentVersion, string newVersion, UpdateModes mode, string path = "")
        {
            CurrentVersion = currentVersion;
            NewVersion = newVersion;
            Mode = mode;
            UpdatePath = path;
        }

        /// <summary>
        /// Created anew by each update route, and disposed when the window is closed.
        /// </summary>
        CancellationTokenSource updateCancellationTokenSource;
        /// <summary>
        /// Null until an update route has prepared the instrument, and CancelUpdate and
        /// RunUpdateAsync use it to abort.
        /// </summary>
        IFirmwareUpdate instrumentFirmwareUpdate;
        /// <summary>
        /// The task from the last StartUpdate, whose status gates CanStart and CancelUpdate.
        /// </summary>
        Task updateTask;

        private string currentVersion;
        private string newVersion;
        private int percentage;
        private string message;
        private bool hasAcceptedTerms;
        private bool hasUpdateFailed;
        private string updateErrorMessage;
        private bool isBatteryTooLow;
        private bool isBatteryGOod;
        private bool canClose;
        private bool canCancel;
        private bool updateIsStopable;
        private UpdateModes mode;
        private string updatepath;
        private bool isCheckboxEnabled;
    }
}
