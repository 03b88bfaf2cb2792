/*
 * Presents one connected gas analyser to the view and keeps the analyser's settings in step with
 * it. GetInstrumentInfo runs when a RefreshInstrumentInfo message arrives. It reads information,
 * status, configuration, modules and channels from the instrument and fills the bindable
 * properties, and it shares the loaded configuration dictionary with MainWindowViewModel. Setters
 * backed by that dictionary change its entries, and a timer started at the end of loading tries to
 * send the whole dictionary to the instrument every three seconds. Commands cover deleting stored
 * data, updating firmware from a file, factory resets, pump and solenoid control, and an alarm and
 * target table whose buttons are re-evaluated whenever a row changes.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using OBLAVIK.Instruments.Communications;
using OBLAVIK.Instruments.Communications.Data;
using OBLAVIK.Instruments.Communications.MelletorProtocol;
using OBLAVIK.Instruments.Communications.MelletorProtocol.Data;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Models;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Properties;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Services;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Views;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using OBLAVIK.Melletor.MeasurementConversion;
using Semver;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Effects;
using TimeZone = OBLAVIK.Melletor.GasAnalyserManager.Data.TimeZone;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.ViewModels
{
   
    public class CurrentInstrumentViewModel : ViewModelBase
    {
        /// <summary>
        /// Lowest firmware version that receives pump and solenoid commands.
        /// VersionUtils.VersionIsGreaterOrEqual compares it with the firmware the instrument
        /// reports; on older firmware the pump and solenoid toggles change only the view's state.
        /// </summary>
        private const string PumpAndSolenoidVersion = "1.2.120";
        /// <summary>
        /// Set by the SetProWarning message and handed to the service on every alarm upload.
        /// </summary>
        bool showwarning = false;
        /// <summary>
        /// Null until GetInstrumentInfo loads it, and every configuration-backed setter skips its
        /// write while it is null. The same object is given to MainWindowViewModel, so an edit made
        /// through either one is written by the same timer.
        /// </summary>
        private InstrumentConfiguration instrumentConfiguration;
        /// <summary>
        /// Created at the end of each GetInstrumentInfo run. It first fires after 3000 ms and then
        /// every 3000 ms, each time calling WriteConfigurationChanges.
        /// </summary>
        private Timer updateTimer;
        private ConnectedInstrumentsService connectedInstrumentsService;
        private UpdateDownloadService updatedownloadservice;
        /// <summary>
        /// Last configuration write started by WriteConfigurationChanges. A tick that finds it
        /// still running starts no second write.
        /// </summary>
        private Task writeTask;
        private bool adminControls;
        private bool isManualSetGpsSettings;
        private bool isPopulating;
        private string errorMessage;
        private bool hasErrorOccurred;
        private string serialNumber;
        private readonly IMessageBox configurationMessage;
        private string productName;
        private int batteryPercentage;
        private string firmwareVersion;
        private string latestFirmwareVersion;
        private int readingCount;
        /// <summary>
        /// Capped at 4000 by GetInstrumentInfo, and shown as the right-hand number of
        /// ReadingVsCapacity.
        /// </summary>
        private int _readingCapacity;
        private string readingVsCapacity;
        /// <summary>
        /// Passed to the service with each readings download.
        /// </summary>
        private bool resetModified;
        private bool canDownloadReadings;
        private bool canDeleteSamplePoints;
        private int samplePointCount;
        private int _samplePointCapacity;
        private string samplePointsVsCapacity;
        private DateTime? lastUserGasCheckDate;
        private DateTime? lastServiceDate;
        private DateTime? nextServiceDate;
        private bool hasGNSS;
        private bool hasWiFi;
        private bool hasBluetooth;
        private ObservableCollection<InstrumentModuleViewModel> instrumentModules;
        private ObservableCollection<InstrumentModuleRecord> modulesHistory;
        private bool isTechnicianLoginSupported;
        private bool isPromptForTechEnabled;
        private bool isMelletor;
        private bool isMelletorPro;
        private bool isAddEditIDEnabled;
        private bool defaultRecordTemperature;
        private bool defaultRecordPressure;
        private bool isNavigationEnabled;
        private bool isNavigationSupported;
        private bool isUserPromptsEnabled;
        private int powerOffAirPurgeDurationSeconds;
        private bool isAutoOffEnabled;
        private int autoPowerDelaySeconds;
        private int gpsPosition;
        private bool gpsLocation;
        private bool readResidualN;
        private bool canSetPowerOffDelayTime;
        private bool isAutoDimEnabled;
        private int autoDimDelaySeconds;
        private bool canSetAutoDimDelayTime;
        private bool canSetAdvancedTimeParameters;
        private bool isInDST;
        private bool isSetClockByGNSSEnabled;
        private string daylightSavingTimeName;
        private TimeZone selectedTimeZone;
        private ObservableCollection<TimeZone> timeZoneList;
        private bool isPumpRunning;
        private bool isSolenoidOpen;
        /// <summary>
        /// Temporary folder that CheckUpdateFileVersion extracted the chosen update into; the
        /// firmware update dialog is initialised with it.
        /// </summary>
        private string updatepath = "";
        private bool isDeleteReadings;
        private bool isDeleteSamplePoints;
        private bool isDeleteRoutes;
        private bool isDeleteCalHistory;
        private bool isDeleteEventLog;
        private bool isDeleteGasMixes;
        private bool isDeleteGroups;
        private bool isDeleteTechnicians;
        private string deletionMessage;
        /// <summary>
        /// Background task deleting the ticked memory areas. DeleteSelectedDataCommand stays
        /// disabled until it has completed.
        /// </summary>
        private Task deletionTask;
        /// <summary>
        /// Copied from the CanRestoreCalToFactory configuration entry; it is the whole can-execute
        /// test of RestoreFactoryCalibrationCommand.
        /// </summary>
        private bool isRestoreCalToFactoryAvailable;
        /// <summary>
        /// Communications object of the instrument, taken from Instrument.Communications. The
        /// parameterless constructor leaves it null.
        /// </summary>
        private IInstrument instrumentComms;
        /// <summary>
        /// Minimum and maximum pairs keyed by hardware platform; the Melletor and G5000 entries
        /// hold the same range, -380 to 100.
        /// </summary>
        private readonly Dictionary<HardwarePlatform, MinMax> FlowFailLimits = new Dictionary<HardwarePlatform, MinMax>
        {
            { HardwarePlatform.Melletor, new MinMax(-380f, 100f) },
            { HardwarePlatform.G5000, new MinMax(-380f, 100f) }
        };
        /// <summary>
        /// Alarmable channels of this instrument, fetched near the end of GetInstrumentInfo and
        /// given to every alarm row as its channel options. A row added before that step gets a
        /// null source.
        /// </summary>
        private ChannelCollection instrumentchannels { get; set; }

        /// <summary>
        /// These two flags keep the pump and solenoid setters, which set each other, from sending a
        /// second command. A setter that finds its flag false changes only the view's state, and
        /// each setter sets its own flag back to true when it ends.
        /// </summary>
        private bool canExecuteCommandForSolenoid = true;
        private bool canExecuteCommandForPump = true;

        /// <summary>
        /// The parameterless constructor fills the time zone list and registers the message
        /// handlers. It sets no instrument, communications object, message box service or
        /// instrument commands; only the lazily built alarm commands exist.
        /// </summary>
        public CurrentInstrumentViewModel()
        {
            AlarmsAndTargetsSource = new AlarmTargetViewModelCollection();
            TimeZoneList = new ObservableCollection<TimeZone>();
            // The list must hold every known zone, because GetInstrumentInfo picks
            // SelectedTimeZone from it by Id.
            foreach (TimeZone tz in TimeZones.List)
            {
                TimeZoneList.Add(tz);
            }

            // Unlike the main constructor, this registration has no token, so any
            // RefreshInstrumentInfo message reaches it, and it awaits GetInstrumentInfo on the
            // sender's thread.
            Messenger.Default.Register<RefreshInstrumentInfo>(
              this, async rii =>
              {
                  await GetInstrumentInfo();
              });
            
            // Only a true message stops the pump; a false one is ignored by StopPumpAndSolenoid.
            Messenger.Default.Register<bool>(this, MessengerTokens.StopPumpAndSolenoid, i =>
            {
                StopPumpAndSolenoid(i);
            });
            // The flag is kept until the next alarm upload reads it.
            Messenger.Default.Register<bool>(this, MessengerTokens.SetProWarning, i =>
            {
                showwarning = i;
            });
            // With instrumentComms unset, the pump is only marked stopped: no command is sent.
            canExecuteCommandForPump = false;
            IsPumpRunning = false;
            // Reading these properties builds the lazily created alarm commands, so they exist
            // before the view binds to them.
            AddRowCommand.RaiseCanExecuteChanged();
            UploadAlarms.RaiseCanExecuteChanged();
            SaveAlarms.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Main constructor for a connected instrument. It copies identity, alarms and services,
        /// builds the commands and registers the message handlers. No data is read from the
        /// instrument until a RefreshInstrumentInfo message arrives.
        /// </summary>
        public CurrentInstrumentViewModel(Instrument ni, ConnectedInstrumentsService ciService, UpdateDownloadService uds, bool admincontrols)
        {
            AdminControls = admincontrols;
            connectedInstrumentsService = ciService;
            updatedownloadservice = uds;
            Instrument = ni;
            instrumentComms = ni.Communications;
            alarms = ni.Alarms;
            SerialNumber = ni.SerialNumber;
            // Resolved from the application's service provider; every Yes/No prompt and the alarm
            // save error box go through it.
            configurationMessage = (IMessageBox)App.GetServiceProvider().GetService(typeof(IMessageBox));
            AlarmsAndTargetsSource = new AlarmTargetViewModelCollection();
            ProductName = ni.ProductName;

            // Commands built from an action and false alone have no can-execute predicate, so the
            // view can always run them.
            SetClockNowCommand = new RelayCommand(SetInstrumentClockToCurrentTime, false);
            OpenDeviceConfigCommand = new RelayCommand(OpenDeviceConfig, false);
            // Enabled only while the instrument holds IDs; the SamplePointCount setter re-raises
            // the test after each count.
            DeleteSamplePointsCommand = new RelayCommand<Window>(w => DeleteSamplePoints(w), w =>
                SamplePointCount > 0);
            DeleteReadingsCommand = new RelayCommand<Window>(w => DeleteReadings(w), false);
            // Enabled only while the instrument holds readings; the ReadingCount setter re-raises
            // the test.
            DownloadReadingsCommand = new RelayCommand<Window>(DownloadReadings, w => ReadingCount > 0);
            UpdateFirmwareFromFileCommand = new RelayCommand<Window>(StartUpdateFromFile, false);
            // Disabled while a deletion task is still running and when no delete option is ticked.
            // Each delete flag setter and DeletionMessage re-raise this test.
            DeleteSelectedDataCommand = new RelayCommand<Window>(DeleteSelectedDataCommandHandler,
                ce => (deletionTask == null || deletionTask.IsCompleted) &&
                (IsDeleteCalHistory || IsDeleteEventLog || isDeleteReadings || isDeleteRoutes ||
                IsDeleteSamplePoints || IsDeleteGasMixes || IsDeleteTechnicians || isDeleteGroups));
            ResetInstrumentCommand = new RelayCommand<Window>(FactoryResetInstrument, false);

            // The second argument is a token equal to this instance, so only RefreshInstrumentInfo
            // messages sent with this view model as token arrive here.
            Messenger.Default.Register<RefreshInstrumentInfo>(
                this,
                this,
                rii =>
                {
                    // GetInstrumentInfo runs on a long-running task so the sender is not blocked.
                    // Its own catch blocks record any error, and the returned task is not awaited.
                    Task.Factory.StartNew(x => GetInstrumentInfo(), TaskCreationOptions.LongRunning);
                });

            TimeZoneList = new ObservableCollection<TimeZone>();
            foreach (TimeZone tz in TimeZones.List)
            {
                TimeZoneList.Add(tz);
            }

            // Stays disabled until GetInstrumentInfo reads CanRestoreCalToFactory as true and
            // raises the test again.
            RestoreFactoryCalibrationCommand = new RelayCommand<Window>(RestoreToFactoryCalibration,
                ce => isRestoreCalToFactoryAvailable);

            // A change of the user's GPS choice reapplies the GPS settings to the loaded
            // configuration.
            Messenger.Default.Register<GPSLocationOrPostionMessage>(
                this,
                c =>
            {
                UpdateGpsSettings();
            });

            // The count is queried from the instrument again, so the text and delete command
            // follow changes made elsewhere.
            Messenger.Default.Register<string>(this, MessengerTokens.UpdateSamplePointCount, async (x) =>
            {
                await UpdateSamplePointCount();
            });

            Messenger.Default.Register<string>(this, MessengerTokens.UpdateReadingsCount, async (x) =>
            {
                await UpdateReadingsCount();
            });

            // Same stop rule as the parameterless constructor: a true message marks the pump
            // stopped through the IsPumpRunning setter.
            Messenger.Default.Register<bool>(this, MessengerTokens.StopPumpAndSolenoid, i =>
            {
                StopPumpAndSolenoid(i);
            });
            // With canExecuteCommandForPump still true, this line sends a pump-off command before
            // the instrument's information is loaded.
            IsPumpRunning = false;
        }

        private void UpdateGpsSettings()
        {
            ConfigureGpsSettings();
        }

        /// <summary>
        /// Applies the user's GPS choice to the instrument configuration through the GpsLocation
        /// and GpsPosition setters. Nothing is written until both the main window's configuration
        /// and the instrument configuration are loaded.
        /// </summary>
        private void ConfigureGpsSettings()
        {
            IsManualSetGpsSettings = false;
            MainWindowViewModel viewModel = (MainWindowViewModel)App.ServiceProvider.GetService(typeof(MainWindowViewModel));
            if (viewModel?.TopLevelGroups?.Config != null)
            {
                UserSettings userSettings = viewModel.TopLevelGroups.Config.UserSettings;
                // Enum.Parse throws for a string that names no GPSLocation value; a throw during
                // GetInstrumentInfo is caught there and shown as ErrorMessage.
                object resultGPSLocation = Enum.Parse(typeof(GPSLocation), userSettings.GPSLocation);
                if (instrumentConfiguration != null)
                {
                    instrumentConfiguration.TryGetValue(ConfigurationId.GPSPosition, out ConfigurationSetting gnssPositionIdSetting);
                    if (resultGPSLocation is GPSLocation location1)
                    {
                        switch (location1)
                        {
                            // Manual keeps the values the instrument already holds and flags the
                            // view so it can offer them for editing.
                            case GPSLocation.Manual:
                                IsManualSetGpsSettings = true;
                                instrumentConfiguration.TryGetValue(ConfigurationId.GPSLocation, out ConfigurationSetting gnssWhichSatsSetting);
                                if (gnssPositionIdSetting != null)
                                {
                                    // GPS location is on only when its entry exists and is true.
                                    // The position entry value is cast to int, so it must hold an
                                    // int.
                                    SetGpsSettings(gnssWhichSatsSetting != null && (bool)gnssWhichSatsSetting?.Value, (int)gnssPositionIdSetting.Value);
                                }
                                else
                                {
                                    // No position entry means location off and position 5, the
                                    // same pair the Off case writes.
                                    SetGpsSettings(false, 5);
                                }
                                break;
                            // All turns location on and takes the position from the user's
                            // settings.
                            case GPSLocation.All:
                                // TryParse leaves gpsPosId at 0 when the setting is not a number,
                                // so "abc" writes position 0.
                                int.TryParse(userSettings.GPSPosition, out int gpsPosId);
                                SetGpsSettings(true, gpsPosId);
                                break;
                            case GPSLocation.Off:
                                SetGpsSettings(false, 5);
                                break;
                        }
                    }
                }
            }
        }
    
        /// <summary>
        /// The restore command is sent only when the user answers Yes to the prompt; the
        /// information box says whether the instrument did it.
        /// </summary>
        private void RestoreToFactoryCalibration(Window w)
        {
            if (configurationMessage.Prompt("Are you sure you wish to restore the calibration of sensors to their factory settings?") ==
                    PromptResults.Yes)
            {
                // The call returns a task whose continuation shows the outcome; the command itself
                // does not wait for it.
                Instrument.Communications.ControlDeviceAsync(ControlCommands.RestoreToFactoryCalibration, data: null, CancellationToken.None).ContinueWith(
                        cw =>
                        {
                            // A faulted or cancelled task fails the Status test first, so Result
                            // is never read and such a task reports failure like a false result.
                            MessageBox.Show(cw.Status == TaskStatus.RanToCompletion && cw.Result ? "Calibration restored to factory settings." : "The instrument could not restore the factory calibration.",
                                (string)Application.Current.Resources["AppName"],
                                MessageBoxButton.OK, MessageBoxImage.Information);
                        });
            }
        }
    

        /// <summary>
        /// The factory reset is sent only when the user answers Yes. The message
        /// box appears after the command task finishes and says whether the instrument took it.
        /// </summary>
        private void FactoryResetInstrument(Window w)
        {
            if (configurationMessage.Prompt("Are you sure you wish to factory reset the instrument?\n\nAll user data will be lost. This action cannot be undone.") ==
                    PromptResults.Yes)
            {
                // As with the calibration restore, the command returns at once and the
                // continuation reports when the instrument answers.
                Instrument.Communications.ControlDeviceAsync(ControlCommands.RestoreSystemToFactory, data: null, CancellationToken.None).ContinueWith(
                        cw =>
                        {
                            MessageBox.Show(cw.Status == TaskStatus.RanToCompletion && cw.Result ? "Instrument instructed to perform a factory reset." : "The instrument did not take the factory reset.",
                                (string)Application.Current.Resources["AppName"],
                                MessageBoxButton.OK, MessageBoxImage.Information);
                        });
            }
        }

        /// <summary>
        /// Runs in order: battery check, data-loss confirmation, file choice, extraction and
        /// version check, blur of the owner window, optional downgrade prompt, then the modal
        /// update dialog. Each refusal or failure returns before the dialog opens.
        /// </summary>
        private async void StartUpdateFromFile(Window w)
        {
            InstrumentStatus status = await instrumentComms.GetStatusAsync(CancellationToken.None);
            // A status without a battery value becomes 0 here.
            float lowbat = status.BatteryPercentage.GetValueOrDefault();
            // Only a known level below 60 % blocks the update: 45 stops it, 60 passes, and 0 (no
            // value) also passes.
            if (lowbat > 0f && lowbat < 60f)
            {
                MessageBox.Show("You cannot update firmware due to LOW BATTERY. " +
                    "The battery must be charged to 60 %. Please charge or replace the battery and try again.",
                    "Firmware update", MessageBoxButton.OK);
                return;
            }

            // Clicking Cancel ends the update before any file is chosen.
            if (MessageBox.Show("The firmware update process will delete all readings from the unit." +
                "Do you wish to continue?",
                "Firmware update", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
            {
                // Two filters are offered; the chosen file is still opened as a zip archive by
                // CheckUpdateFileVersion.
                Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog
                {
                    Title = "Select a Melletor update file",
                    Filter = "Zip Files (*.zip)|*.zip|5kc Files (*.5kc)|*.5kc"
                };
                bool? result = dlg.ShowDialog();
                if (result == true)
                {
                    string fileName = dlg.FileName;
                    // Placeholder version that the manifest version replaces when extraction
                    // succeeds.
                    SemVersion newVersion = new SemVersion(0, 0, 1);
                    // test unpacking zip file
                    try
                    {
                        // Any failure to extract the archive or load its manifest ends the update
                        // with an error box; updatepath may already hold the new folder.
                        newVersion = CheckUpdateFileVersion(fileName, out updatepath);
                    }
                    catch
                    {
                        MessageBox.Show("Failed to load selected file as a Melletor firmware update.",
                            (string)Application.Current.Resources["AppName"],
                            MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                    
                    // The dialog drives the instrument's communications object directly.
                    FirmwareUpdateDialog d = new FirmwareUpdateDialog
                    {
                        Owner = w,
                        Instrument = Instrument.Communications
                    };
                    BlurEffect bl = new BlurEffect
                    {
                        Radius = 10d
                    };

                    // The owner window is blurred while the dialogs are open; the finally block
                    // removes the blur even when version parsing throws.
                    w.Effect = bl;

                    try
                    {
                        // A positive comparison means the file is older than the installed
                        // firmware. For example, installed 2.1.0 against file 2.0.5 asks before
                        // downgrading, while an equal version goes straight to the dialog as a
                        // reinstall.
                        if (SemVersion.Parse(firmwareVersion, SemVersionStyles.Any).ComparePrecedenceTo(newVersion) > 0)
                        {
                            if ((MessageBox.Show("Current instrument version is " + firmwareVersion + "." +
                                Environment.NewLine +
                                "Do you wish to downgrade it to version " + newVersion + "?",
                                (string)Application.Current.Resources["AppName"],
                                MessageBoxButton.YesNo, MessageBoxImage.Warning)) == MessageBoxResult.Yes)
                            {
                                ((FirmwareUpdateDialogViewModel)(d.DataContext)).Initialize(firmwareVersion, newVersion != (SemVersion)null ? newVersion.ToString() : latestFirmwareVersion,
                                    UpdateModes.All, updatepath);
                                // Opens only after Yes; answering No returns with nothing sent.
                                d.ShowDialog();
                            }
                        }
                        else
                        {
                            ((FirmwareUpdateDialogViewModel)(d.DataContext)).Initialize(firmwareVersion, newVersion != (SemVersion)null ? newVersion.ToString() : latestFirmwareVersion,
                                UpdateModes.All, updatepath);
                            // For a newer or equal file the dialog opens without asking. A null
                            // manifest version falls back to LatestFirmwareVersion as the target
                            // label.
                            d.ShowDialog();
                        }
                    }
                    finally
                    {
                        w.Effect = null;
                    }

                }
            }
        }

        /// <summary>
        /// The command's window argument is passed through to DeleteSelectedData.
        /// </summary>
        private void DeleteSelectedDataCommandHandler(Window window)
        {
            if (configurationMessage.Prompt(
            "Are you sure you wish to delete the selected items?\n\nThis action cannot be undone.") ==
            PromptResults.Yes)
            {
                // The deletion runs on the thread pool so the view stays responsive while each
                // area is erased.
                deletionTask = Task.Run(() => DeleteSelectedData(window));
                // Raised after deletionTask is set, so the command is disabled while that task is
                // unfinished.
                DeleteSelectedDataCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Deletes the ticked areas one after another in a fixed order. A flag is cleared only when
        /// its area was deleted, so a failed area stays ticked and can be retried. The flag setters
        /// marshal their command refresh to the UI thread, so running here is allowed.
        /// </summary>
        private async Task DeleteSelectedData(Window window)
        {
            if (IsDeleteCalHistory && await DeleteArea(MemoryAreas.CalibrationActivity, "Calibration history")) IsDeleteCalHistory = false;
            if (IsDeleteEventLog && await DeleteArea(MemoryAreas.EventLog, "Event Log")) IsDeleteEventLog = false;
            if (IsDeleteGasMixes && await DeleteArea(MemoryAreas.GasBottles, "Gas Mixes")) IsDeleteGasMixes = false;
            if (IsDeleteReadings && await DeleteArea(MemoryAreas.Readings, "Readings")) IsDeleteReadings = false;
            if (IsDeleteSamplePoints && await DeleteArea(MemoryAreas.SamplePoints, "IDs")) IsDeleteSamplePoints = false;
            if (IsDeleteTechnicians && await DeleteArea(MemoryAreas.Technicians, "Technicians")) IsDeleteTechnicians = false;
            if (IsDeleteRoutes && await DeleteArea(MemoryAreas.Routes, "Routes")) IsDeleteRoutes = false;
        }

        /// <summary>
        /// Extracts the archive into a temporary folder named after the file, then reads the
        /// version from manifest.xml at the folder's root. For example, fw_2.0.zip is extracted to
        /// the temp path plus Voltaupdateimage\fw_2.0\, and that folder path is returned through
        /// temppath.
        /// </summary>
        public SemVersion CheckUpdateFileVersion(string zippath, out string temppath)
        {
            string fileName = Path.GetFileName(zippath);
            string dir = Path.GetTempPath() + "Voltaupdateimage\\" + Path.GetFileNameWithoutExtension(fileName) + "\\";
            // An earlier extraction of the same file name is removed first, because
            // ZipFile.ExtractToDirectory throws when a file it would write already exists.
            if (Directory.Exists(dir))
            {
                Directory.Delete(dir, true);
            }
            Directory.CreateDirectory(dir);

            if (Directory.Exists(dir))
            {
                // Extraction or manifest errors propagate to the caller, which shows them as a
                // failed load.
                ZipFile.ExtractToDirectory(zippath, dir);
            }
            temppath = dir;

            // Load the manifest and check what firmware this is
            MelletorWebManifest manifest = MelletorWebManifest.Load(temppath + "manifest.xml");

            // The path ends in a backslash, so the manifest name can be appended directly.
            return manifest.Version;
        }

        /// <summary>
        /// Shows progress in DeletionMessage and turns any exception into a failure, for example
        /// "Deleting Routes..." followed by "Deleted Routes: Failed". The result tells
        /// DeleteSelectedData whether to untick the area.
        /// </summary>
        private async Task<bool> DeleteArea(MemoryAreas area, string name)
        {
            bool succeeded = false;
            DeletionMessage = "Deleting " + name + "...";
            try
            {
                // The instrument's own answer decides success; a false answer and a throw give the
                // same "Failed" text.
                succeeded = await Instrument.Communications.DeleteMemoryAreaAsync(area, CancellationToken.None);
            }
            catch (Exception)
            {
                succeeded = false;
            }

            string message = succeeded ? "OK" : "Failed";
            DeletionMessage = "Deleted " + name + ": " + message;
            return succeeded;
        }

        #region Properties
        public bool AdminControls
        {
            get => adminControls;
            set => Set(ref adminControls, value);
        }

        public bool IsManualSetGpsSettings
        {
            get => isManualSetGpsSettings;
            set => Set(ref isManualSetGpsSettings, value);
        }

        public bool IsPopulating
        {
            get => isPopulating;
            set => Set(ref isPopulating, value);
        }

        public string ErrorMessage
        {
            get => errorMessage;
            set => Set(ref errorMessage, value);
        }

        public bool HasErrorOccurred
        {
            get => hasErrorOccurred;
            set => Set(ref hasErrorOccurred, value);
        }

        public string SerialNumber
        {
            get => serialNumber;
            set => Set(ref serialNumber, value);
        }

        public string ProductName
        {
            get => productName;
            set => Set(ref productName, value);
        }

        public int BatteryPercentage
        {
            get => batteryPercentage;
            set => Set(ref batteryPercentage, value);
        }

        public string FirmwareVersion
        {
            get => firmwareVersion;
            set => Set(ref firmwareVersion, value);
        }

        public string LatestFirmwareVersion
        {
            get => latestFirmwareVersion;
            set => Set(ref latestFirmwareVersion, value);
        }

        /// <summary>
        /// GetInstrumentInfo can run on a worker thread, so the command refresh is sent to the UI
        /// thread. The text is built from the fields, for example 120 readings and capacity 4000
        /// give "120/4000".
        /// </summary>
        public int ReadingCount
        {
            get => readingCount;
            set
            {
                Set(ref readingCount, value);

                Application.Current.Dispatcher.Invoke(() =>
                {
                    DownloadReadingsCommand.RaiseCanExecuteChanged();
                });

                // ReadingCapacity must be set before this setter runs, because changing the
                // capacity alone does not rebuild the text.
                ReadingVsCapacity = $"{readingCount}/{_readingCapacity}";
            }
        }

        public int ReadingCapacity
        {
            get => _readingCapacity;
            set => Set(ref _readingCapacity, value);
        }

        public string ReadingVsCapacity
        {
            get => readingVsCapacity;
            set => Set(ref readingVsCapacity, value);
        }

        public bool ResetModified
        {
            get => resetModified;
            set => Set(ref resetModified, value);
        }

        public bool CanDownloadOrDeleteReadings
        {
            get => canDownloadReadings;
            set => Set(ref canDownloadReadings, value);
        }

        public bool CanDeleteSamplePoints
        {
            get => canDeleteSamplePoints;
            set => Set(ref canDeleteSamplePoints, value);
        }

        /// <summary>
        /// Same scheme as ReadingCount: the delete command is refreshed on the UI thread, and 35
        /// IDs with capacity 2000 give "35/2000".
        /// </summary>
        public int SamplePointCount
        {
            get => samplePointCount;
            set
            {
                Set(ref samplePointCount, value);

                Application.Current.Dispatcher.Invoke(() =>
                {
                    DeleteSamplePointsCommand.RaiseCanExecuteChanged();
                });

                SamplePointsVsCapacity = $"{samplePointCount}/{_samplePointCapacity}";
            }
        }

        public int SamplePointCapacity
        {
            get => _samplePointCapacity;
            set => Set(ref _samplePointCapacity, value);
        }

        public string SamplePointsVsCapacity
        {
            get => samplePointsVsCapacity;
            set => Set(ref samplePointsVsCapacity, value);
        }

        public DateTime? LastUserGasCheckDate
        {
            get => lastUserGasCheckDate;
            set => Set(ref lastUserGasCheckDate, value);
        }

        public DateTime? LastServiceDate
        {
            get => lastServiceDate;
            set => Set(ref lastServiceDate, value);
        }

        public DateTime? NextServiceDate
        {
            get => nextServiceDate;
            set => Set(ref nextServiceDate, value);
        }

        public bool IsGNSSInstalled
        {
            get => hasGNSS;
            set => Set(ref hasGNSS, value);
        }

        public bool IsWiFiInstalled
        {
            get => hasWiFi;
            set => Set(ref hasWiFi, value);
        }

        public bool IsBluetoothInstalled
        {
            get => hasBluetooth;
            set => Set(ref hasBluetooth, value);
        }

        public ObservableCollection<InstrumentModuleViewModel> InstrumentModules
        {
            get => instrumentModules;
            set => Set(ref instrumentModules, value);
        }

        public ObservableCollection<InstrumentModuleRecord> ModulesHistory
        {
            get => modulesHistory;
            set => Set(ref modulesHistory, value);
        }

        public bool IsTechnicianLoginSupported
        {
            get => isTechnicianLoginSupported;
            set => Set(ref isTechnicianLoginSupported, value);
        }

        /// <summary>
        /// Each configuration-backed setter follows this pattern. It updates the matching
        /// configuration entry only when the configuration is loaded, holds that entry, and the
        /// value differs from the current field; the field and change notification follow in every
        /// case. The timer later sends the whole configuration.
        /// </summary>
        public bool IsPromptForTechEnabled
        {
            get => isPromptForTechEnabled;
            set
            {
                if (instrumentConfiguration != null)
                {
                    if (instrumentConfiguration.ContainsKey(ConfigurationId.TechnicianLoginEnabled))
                    {
                        if (value != isPromptForTechEnabled)
                        {
                            instrumentConfiguration[ConfigurationId.TechnicianLoginEnabled].UpdateValue(value);
                        }
                    }
                }

                // The field changes even when no entry exists, so the view can show a value the
                // instrument never receives.
                Set(ref isPromptForTechEnabled, value);
            }
        }

        public bool IsMelletor
        {
            get => isMelletor;
            set => Set(ref isMelletor, value);
        }

        public bool IsMelletorPro
        {
            get => isMelletorPro;
            set => Set(ref isMelletorPro, value);
        }

        /// <summary>
        /// Backed by the CanEditID entry.
        /// </summary>
        public bool IsAddEditIDEnabled
        {
            get => isAddEditIDEnabled;
            set
            {
                if (instrumentConfiguration != null)
                {
                    if (instrumentConfiguration.ContainsKey(ConfigurationId.CanEditID))
                    {
                        if (value != isAddEditIDEnabled)
                        {
                            instrumentConfiguration[ConfigurationId.CanEditID]
                                .UpdateValue(value);
                        }
                    }
                }

                Set(ref isAddEditIDEnabled, value);
            }
        }

        /// <summary>
        /// Backed by the DefaultRecordTemperature entry.
        /// </summary>
        public bool DefaultRecordTemperature
        {
            get => defaultRecordTemperature;
            set
            {
                if (instrumentConfiguration != null)
                {
                    if (instrumentConfiguration.ContainsKey(ConfigurationId.DefaultRecordTemperature))
                    {
                        if (value != defaultRecordTemperature)
                        {
                            instrumentConfiguration[ConfigurationId.DefaultRecordTemperature]
                                .UpdateValue(value);
                        }
                    }
                }

                Set(ref defaultRecordTemperature, value);
            }
        }

        /// <summary>
        /// Backed by the DefaultRecordPressure entry.
        /// </summary>
        public bool DefaultRecordPressure
        {
            get => defaultRecordPressure;
            set
            {
                if (instrumentConfiguration != null)
                {
                    if (instrumentConfiguration.ContainsKey(ConfigurationId.DefaultRecordPressure))
                    {
                        if (value != defaultRecordPressure)
                        {
                            instrumentConfiguration[ConfigurationId.DefaultRecordPressure]
                                .UpdateValue(value);
                        }
                    }
                }

                Set(ref defaultRecordPressure, value);
            }
        }

        /// <summary>
        /// Backed by the NavigationEnabled entry.
        /// </summary>
        public bool IsNavigationEnabled
        {
            get => isNavigationEnabled;
            set
            {
                if (instrumentConfiguration != null)
                {
                    if (instrumentConfiguration.ContainsKey(ConfigurationId.NavigationEnabled))
                    {
                        if (value != isNavigationEnabled)
                        {
                            instrumentConfiguration[ConfigurationId.NavigationEnabled]
                                .UpdateValue(value);
                        }
                    }
                }

                Set(ref isNavigationEnabled, value);
            }
        }

        public bool IsNavigationSupported
        {
            get => isNavigationSupported;
            set => Set(ref isNavigationSupported, value);
        }

        public bool IsUserPromptedEnabled
        {
            get => isUserPromptsEnabled;
            set => Set(ref isUserPromptsEnabled, value);
        }

        /// <summary>
        /// Backed by the PowerOffPurgeTime entry, stored as an int.
        /// </summary>
        public int PowerOffAirPurgeDurationSeconds
        {
            get => powerOffAirPurgeDurationSeconds;
            set
            {
                if (instrumentConfiguration != null)
                {
                    if (instrumentConfiguration.ContainsKey(ConfigurationId.PowerOffPurgeTime))
                    {
                        if (value != powerOffAirPurgeDurationSeconds)
                        {
                            instrumentConfiguration[ConfigurationId.PowerOffPurgeTime]
                                .UpdateValue(value);
                        }
                    }
                }

                Set(ref powerOffAirPurgeDurationSeconds, value);
            }
        }

        /// <summary>
        /// Backed by the AutoPowerOffEnabled entry.
        /// </summary>
        public bool IsAutoOffEnabled
        {
            get => isAutoOffEnabled;
            set
            {
                if (instrumentConfiguration != null)
                {
                    if (instrumentConfiguration.ContainsKey(ConfigurationId.AutoPowerOffEnabled))
                    {
                        if (value != isAutoOffEnabled)
                        {
                            instrumentConfiguration[ConfigurationId.AutoPowerOffEnabled]
                                .UpdateValue(value);
                        }
                    }
                }

                Set(ref isAutoOffEnabled, value);
            }
        }

        /// <summary>
        /// Backed by the AutoPowerOffDelaysSeconds entry; CanSetPowerOffDelayTime tells the view
        /// whether the instrument lets it be edited.
        /// </summary>
        public int AutoPowerDelaySeconds
        {
            get => autoPowerDelaySeconds;
            set
            {
                if (instrumentConfiguration != null)
                {
                    if (instrumentConfiguration.ContainsKey(ConfigurationId.AutoPowerOffDelaysSeconds))
                    {
                        if (value != autoPowerDelaySeconds)
                        {
                            instrumentConfiguration[ConfigurationId.AutoPowerOffDelaysSeconds]
                                .UpdateValue(value);
                        }
                    }
                }

                Set(ref autoPowerDelaySeconds, value);
            }
        }

        /// <summary>
        /// Written by SetGpsSettings from ConfigureGpsSettings and by the view; backed by the
        /// GPSPosition entry.
        /// </summary>
        public int GpsPosition
        {
            get => gpsPosition;
            set
            {
                if (instrumentConfiguration != null)
                {
                    if (instrumentConfiguration.ContainsKey(ConfigurationId.GPSPosition))
                    {
                        if (value != gpsPosition)
                        {
                            instrumentConfiguration[ConfigurationId.GPSPosition]
                                .UpdateValue(value);
                        }
                    }
                }

                Set(ref gpsPosition, value);
            }
        }

        /// <summary>
        /// Backed by the GPSLocation entry, a bool.
        /// </summary>
        public bool GpsLocation
        {
            get => gpsLocation;
            set
            {
                if (instrumentConfiguration != null)
                {
                    if (instrumentConfiguration.ContainsKey(ConfigurationId.GPSLocation))
                    {
                        if (value != gpsLocation)
                        {
                            instrumentConfiguration[ConfigurationId.GPSLocation]
                                .UpdateValue(value);
                        }
                    }
                }

                Set(ref gpsLocation, value);
            }
        }

        /// <summary>
        /// Backed by the ReadResidualN entry.
        /// </summary>
        public bool ReadResidualN
        {
            get => readResidualN;
            set
            {
                if (instrumentConfiguration != null)
                {
                    if (instrumentConfiguration.ContainsKey(ConfigurationId.ReadResidualN))
                    {
                        if (value != readResidualN)
                        {
                            instrumentConfiguration[ConfigurationId.ReadResidualN]
                                .UpdateValue(value);
                        }
                    }
                }

                Set(ref readResidualN, value);
            }
        }

        public bool CanSetPowerOffDelayTime
        {
            get => canSetPowerOffDelayTime;
            set => Set(ref canSetPowerOffDelayTime, value);
        }

        /// <summary>
        /// Backed by the AutoBacklightEnabled entry.
        /// </summary>
        public bool IsAutoDimEnabled
        {
            get => isAutoDimEnabled;
            set
            {
                if (instrumentConfiguration != null)
                {
                    if (instrumentConfiguration.ContainsKey(ConfigurationId.AutoBacklightEnabled))
                    {
                        if (value != isAutoDimEnabled)
                        {
                            instrumentConfiguration[ConfigurationId.AutoBacklightEnabled]
                                .UpdateValue(value);
                        }
                    }
                }

                Set(ref isAutoDimEnabled, value);
            }
        }

        /// <summary>
        /// Backed by the BacklightDimDelaySeconds entry; CanSetAutoDimDelayTime says whether it can
        /// be edited.
        /// </summary>
        public int AutoDimDelaySeconds
        {
            get => autoDimDelaySeconds;
            set
            {
                if (instrumentConfiguration != null)
                {
                    if (instrumentConfiguration.ContainsKey(ConfigurationId.BacklightDimDelaySeconds))
                    {
                        if (value != autoDimDelaySeconds)
                        {
                            instrumentConfiguration[ConfigurationId.BacklightDimDelaySeconds]
                                .UpdateValue(value);
                        }
                    }
                }

                Set(ref autoDimDelaySeconds, value);
            }
        }

        public bool CanSetAutoDimDelayTime
        {
            get => canSetAutoDimDelayTime;
            set => Set(ref canSetAutoDimDelayTime, value);
        }

        public bool CanSetAdvancedTimeParameters
        {
            get => canSetAdvancedTimeParameters;
            set => Set(ref canSetAdvancedTimeParameters, value);
        }

        /// <summary>
        /// The InDST entry holds a byte, so true is stored as 1 and false as 0. Unlike the setters
        /// above, the field changes only when the entry exists.
        /// </summary>
        public bool IsInDST
        {
            get => isInDST;
            set
            {
                if (instrumentConfiguration != null)
                {
                    if (instrumentConfiguration.ContainsKey(ConfigurationId.InDST))
                    {
                        if (value != isInDST)
                        {
                            instrumentConfiguration[ConfigurationId.InDST]
                                .UpdateValue((byte)(value ? 1 : 0));
                        }

                        // Without the configuration or its InDST entry, the value is dropped and
                        // the field keeps its old state.
                        Set(ref isInDST, value);
                    }
                }
            }
        }

        /// <summary>
        /// Backed by the SetClockFromGNSS entry; the field changes only when that entry exists.
        /// </summary>
        public bool IsSetClockByGNSSEnabled
        {
            get => isSetClockByGNSSEnabled;
            set
            {
                if (instrumentConfiguration != null)
                {
                    if (instrumentConfiguration.ContainsKey(ConfigurationId.SetClockFromGNSS))
                    {
                        if (value != isSetClockByGNSSEnabled)
                        {
                            instrumentConfiguration[ConfigurationId.SetClockFromGNSS]
                                .UpdateValue(value);
                        }

                        Set(ref isSetClockByGNSSEnabled, value);
                    }
                }
            }
        }

        public string DaylightSavingTimeName
        {
            get => daylightSavingTimeName;
            set => Set(ref daylightSavingTimeName, value);
        }

        /// <summary>
        /// Stores the zone's Id, not the object, in the TimeZoneId entry. The selection changes
        /// only when the entry exists and the zone differs, so without the entry the view keeps the
        /// previous zone.
        /// </summary>
        public TimeZone SelectedTimeZone
        {
            get => selectedTimeZone;
            set
            {
                if (instrumentConfiguration != null)
                {
                    if (instrumentConfiguration.ContainsKey(ConfigurationId.TimeZoneId))
                    {
                        if (value != selectedTimeZone)
                        {
                            instrumentConfiguration[ConfigurationId.TimeZoneId]
                                .UpdateValue(value.Id);

                            Set(ref selectedTimeZone, value);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The setter raises no change notification; the list is filled once in the constructor.
        /// </summary>
        public ObservableCollection<TimeZone> TimeZoneList
        {
            get => timeZoneList;
            set => timeZoneList = value;
        }

        public RelayCommand SetClockNowCommand { get; set; }
        public RelayCommand OpenDeviceConfigCommand { get; set; }

        /// <summary>
        /// Only true acts, and setting IsPumpRunning to false also closes the solenoid in the view.
        /// </summary>
        private void StopPumpAndSolenoid(bool closePumpAndSolenoid)
        {
            if (closePumpAndSolenoid)
            {
                IsPumpRunning = false;
            }
        }

        /// <summary>
        /// Setting the pump also sets the solenoid to the same state. The solenoid flag is cleared
        /// first, so the solenoid follows in the view without a command of its own. For example,
        /// turning the pump on sends only a pump command, and IsSolenoidOpen becomes true.
        /// </summary>
        public bool IsPumpRunning
        {
            get => isPumpRunning;
            set
            {
                if (canExecuteCommandForPump)
                {
                    // On firmware older than PumpAndSolenoidVersion no command is sent, and only
                    // the view's state changes.
                    if (VersionUtils.VersionIsGreaterOrEqual(instrumentComms.Information.FirmwareVersion, PumpAndSolenoidVersion))
                    {
                        instrumentComms.TurnOnOffPump(DigitalOutputs.Pump, value ? DigitalStates.On : DigitalStates.Off, CancellationToken.None);
                    }
                }

                // The IsSolenoidOpen setter sets this flag back to true when it ends.
                canExecuteCommandForSolenoid = false;
                IsSolenoidOpen = value;

                // The field is set after the solenoid update, so the solenoid setter's recursive
                // IsPumpRunning call stores the same value first.
                Set(ref isPumpRunning, value);
                // Re-enabled here because the solenoid setter clears this flag before its own
                // recursive IsPumpRunning call.
                canExecuteCommandForPump = true;
            }
        }

        /// <summary>
        /// Sends the solenoid command unless the pump setter has disarmed it. A change from open to
        /// closed also marks the pump stopped in the view without a pump command. For example,
        /// closing an open solenoid while the pump runs sends only the solenoid-off command and
        /// sets IsPumpRunning to false.
        /// </summary>
        public bool IsSolenoidOpen
        {
            get => isSolenoidOpen;
            set
            {
                if (canExecuteCommandForSolenoid)
                {
                    if (VersionUtils.VersionIsGreaterOrEqual(instrumentComms.Information.FirmwareVersion, PumpAndSolenoidVersion))
                    {
                        instrumentComms.TurnOnOffSolenoid(DigitalOutputs.Solenoid1, value ? DigitalStates.On : DigitalStates.Off, CancellationToken.None);
                    }
                }

                // The old state is captured before Set, because only an open-to-closed change
                // stops the pump.
                bool wasOpen = isSolenoidOpen;
                Set(ref isSolenoidOpen, value);
                // The nested pump setter sets IsSolenoidOpen to false again, but the field is
                // already false, so the recursion stops there.
                if (wasOpen != value && (!value))
                {
                    canExecuteCommandForPump = false;
                    IsPumpRunning = false;
                }

                // Re-enabled here because the pump setter clears this flag before setting
                // IsSolenoidOpen.
                canExecuteCommandForSolenoid = true;
            }
        }

        public RelayCommand<Window> ResetInstrumentCommand { get; set; }
        public RelayCommand<Window> RestoreFactoryCalibrationCommand { get; set; }
        public RelayCommand<Window> DeleteSelectedDataCommand { get; set; }

        /// <summary>
        /// DeleteSelectedData clears these flags from a worker thread, so each command refresh is
        /// sent to the UI thread.
        /// </summary>
        public bool IsDeleteReadings
        {
            get => isDeleteReadings;
            set
            {
                Set(ref isDeleteReadings, value);
                // Every delete flag is part of DeleteSelectedDataCommand's test, so every change
                // re-evaluates it.
                Application.Current.Dispatcher.Invoke(() => DeleteSelectedDataCommand.RaiseCanExecuteChanged());
            }
        }

        public bool IsDeleteSamplePoints
        {
            get => isDeleteSamplePoints;
            set
            {
                Set(ref isDeleteSamplePoints, value);
                Application.Current.Dispatcher.Invoke(() => DeleteSelectedDataCommand.RaiseCanExecuteChanged());
            }
        }

        public bool IsDeleteRoutes
        {
            get => isDeleteRoutes;
            set
            {
                Set(ref isDeleteRoutes, value);
                Application.Current.Dispatcher.Invoke(() => DeleteSelectedDataCommand.RaiseCanExecuteChanged());
            }
        }
        public bool IsDeleteCalHistory
        {
            get => isDeleteCalHistory;
            set
            {
                Set(ref isDeleteCalHistory, value);
                Application.Current.Dispatcher.Invoke(() => DeleteSelectedDataCommand.RaiseCanExecuteChanged());
            }
        }
        public bool IsDeleteEventLog
        {
            get => isDeleteEventLog;
            set
            {
                Set(ref isDeleteEventLog, value);
                Application.Current.Dispatcher.Invoke(() => DeleteSelectedDataCommand.RaiseCanExecuteChanged());
            }
        }
        public bool IsDeleteGasMixes
        {
            get => isDeleteGasMixes;
            set
            {
                Set(ref isDeleteGasMixes, value);
                Application.Current.Dispatcher.Invoke(() => DeleteSelectedDataCommand.RaiseCanExecuteChanged());
            }
        }
        public bool IsDeleteGroups
        {
            get => isDeleteGroups;
            set
            {
                Set(ref isDeleteGroups, value);
                Application.Current.Dispatcher.Invoke(() => DeleteSelectedDataCommand.RaiseCanExecuteChanged());
            }
        }

        public bool IsDeleteTechnicians
        {
            get => isDeleteTechnicians;
            set
            {
                Set(ref isDeleteTechnicians, value);
                Application.Current.Dispatcher.Invoke(() => DeleteSelectedDataCommand.RaiseCanExecuteChanged());
            }
        }

        /// <summary>
        /// Set before and after each area is deleted, so the delete command is re-evaluated during
        /// the deletion as well.
        /// </summary>
        public string DeletionMessage
        {
            get => deletionMessage;
            set
            {
                Set(ref deletionMessage, value);
                Application.Current.Dispatcher.Invoke(() => DeleteSelectedDataCommand.RaiseCanExecuteChanged());
            }
        }

        public RelayCommand<Window> UpdateFirmwareFromFileCommand { get; set; }

        public RelayCommand<Window> DownloadReadingsCommand { get; set; }
        public RelayCommand<Window> DeleteReadingsCommand { get; set; }
        public RelayCommand<Window> DeleteSamplePointsCommand { get; set; }

        public Instrument Instrument { get; }
        #endregion

        #region Commands
        /// <summary>
        /// The download and any reset of the modified state are left to the service; the returned
        /// task is not awaited.
        /// </summary>
        private void DownloadReadings(Window window)
        {
            connectedInstrumentsService.DownloadReadingsAsync(window, ResetModified);
        }

        /// <summary>
        /// Clears the previous error, asks for confirmation naming the serial number, and shows any
        /// exception message through ErrorMessage.
        /// </summary>
        private async Task DeleteReadings(Window w)
        {
            ErrorMessage = string.Empty;
            HasErrorOccurred = false;

            // The prompt uses the serialNumber field, which the constructor fills from the
            // instrument.
            if (configurationMessage.Prompt(
                    $"Are you sure you wish to delete all readings in {serialNumber}?\n\nThis action cannot be undone.") ==
                PromptResults.Yes)
            {
                try
                {
                    await connectedInstrumentsService.DeleteReadings(w);
                }
                catch (Exception e)
                {
                    HasErrorOccurred = true;
                    ErrorMessage = e.Message;
                }
            }
        }

        /// <summary>
        /// Same flow as DeleteReadings, but for IDs through the service's sample point deletion.
        /// </summary>
        private async Task DeleteSamplePoints(Window w)
        {
            ErrorMessage = string.Empty;
            HasErrorOccurred = false;

            if (configurationMessage.Prompt(
                    $"Are you sure you wish to delete all IDs in {serialNumber}?\n\nThis action cannot be undone.") ==
                PromptResults.Yes)
            {
                try
                {
                    await connectedInstrumentsService.DeleteSamplepoints(w);
                }
                catch (Exception e)
                {
                    HasErrorOccurred = true;
                    ErrorMessage = e.Message;
                }
            }
        }

        /// <summary>
        /// Sends the PC's current time, converted to UTC, when a communications object exists;
        /// otherwise the command does nothing.
        /// </summary>
        private void SetInstrumentClockToCurrentTime()
        {
            ErrorMessage = string.Empty;
            HasErrorOccurred = false;

            if (instrumentComms != null)
            {
                try
                {
                    // The returned task is not awaited.
                    instrumentComms.SetCurrentTimeAsync(DateTime.Now.ToUniversalTime(), CancellationToken.None);
                }
                catch (Exception e)
                {
                    HasErrorOccurred = true;
                    ErrorMessage = e.Message;
                }
            }
        }

        /// <summary>
        /// Another view model receives this message and opens the options dialog.
        /// </summary>
        private void OpenDeviceConfig()
        {
            Messenger.Default.Send(new OpenOptionDialogMessage());
        }
        #endregion

        /// <summary>
        /// Fills the view from the instrument in a fixed order: information, status, configuration,
        /// module list and history, channels, alarm rows. It then clears the loaded entries' dirty
        /// state, writes SetToVol, starts the write timer and checks for a newer firmware. The
        /// configuration must be loaded before the setters and ConfigureGpsSettings run, because
        /// they write into it.
        /// </summary>
        private async Task GetInstrumentInfo()
        {
            try
            {
                MainWindowViewModel viewModel =
                (MainWindowViewModel)App.ServiceProvider.GetService(typeof(MainWindowViewModel));
                // Stays true until the finally block, whatever happens.
                IsPopulating = true;
                // The firmware version is read first; the version check at the end of this method
                // uses it.
                InstrumentInformation info = await instrumentComms.GetInformationAsync(CancellationToken.None);
                FirmwareVersion = info.FirmwareVersion;
                InstrumentStatus status = await instrumentComms.GetStatusAsync(CancellationToken.None);
                IsMelletor = info.Platform == HardwarePlatform.Melletor;
                // Any of the three model codes counts as a Pro model.
                IsMelletorPro = (info.ModelCode == (int)IQModel.GAPRO || info.ModelCode == (int)IQModel.GEMPRO || info.ModelCode == (int)IQModel.BIOGASPRO);
                instrumentConfiguration = await instrumentComms.GetConfigurationAsync(CancellationToken.None);
                // From here the main window edits the same configuration object that the timer
                // writes.
                viewModel.InstrumentConfiguration = instrumentConfiguration;
                // A status with no battery value (the INCA's) shows 0.
                BatteryPercentage = (int)status.BatteryPercentage.GetValueOrDefault();

                if (instrumentConfiguration.ContainsKey(ConfigurationId.MaximumReadingCount))
                {
                    var capacity = (int)instrumentConfiguration[ConfigurationId.MaximumReadingCount]
                        .Value;

                    // Capacity is capped at 4000: a reported 10000 shows 4000, and 2500 stays
                    // 2500. It is set before ReadingCount so the text uses the new capacity.
                    ReadingCapacity = capacity < 4000 ? capacity : 4000;
                    ReadingCount = status.QtyOfReadings.GetValueOrDefault();
                }

                if (instrumentConfiguration.ContainsKey(ConfigurationId.MaximumSamplePointCount))
                {
                    var capacity = (int)instrumentConfiguration[ConfigurationId.MaximumSamplePointCount]
                        .Value;

                    SamplePointCapacity = capacity < 2000 ? capacity : 2000;
                    // Capacity is capped at 2000 in the line above and set before the count, so
                    // the text uses the new capacity.
                    SamplePointCount = status.QtyOfIds.GetValueOrDefault();
                }

                LastUserGasCheckDate = status.LastUserGasCheckDate;
                NextServiceDate = status.FactoryServiceDueDate;

                if (instrumentConfiguration.ContainsKey(ConfigurationId.GNSSInstalled))
                {
                    IsGNSSInstalled = (bool)instrumentConfiguration[ConfigurationId.GNSSInstalled].Value;
                }

                // The Bluetooth entry is also checked for null before its value is cast.
                if (instrumentConfiguration.ContainsKey(ConfigurationId.BluetoothInstalled) && instrumentConfiguration[ConfigurationId.BluetoothInstalled] != null)
                {
                    IsBluetoothInstalled = (bool)instrumentConfiguration[ConfigurationId.BluetoothInstalled].Value;
                }

                if (instrumentConfiguration.ContainsKey(ConfigurationId.WiFiInstalled))
                {
                    IsWiFiInstalled = (bool)instrumentConfiguration[ConfigurationId.WiFiInstalled].Value;
                }

                // Technician login is offered only when SetToVol exists and is true and the
                // TechnicianLoginEnabled entry exists; otherwise IsTechnicianLoginSupported keeps
                // its previous value.
                if (instrumentConfiguration.ContainsKey(ConfigurationId.SetToVol) && (bool)instrumentConfiguration[ConfigurationId.SetToVol].Value
                    && instrumentConfiguration.ContainsKey(ConfigurationId.TechnicianLoginEnabled))
                {
                    ConfigurationSetting setting = instrumentConfiguration[ConfigurationId.TechnicianLoginEnabled];
                    IsTechnicianLoginSupported = true;
                    // The setter may call UpdateValue with the value just read; the dirty reset
                    // below clears that.
                    IsPromptForTechEnabled = (bool)setting.Value;
                }

                if (instrumentConfiguration.ContainsKey(ConfigurationId.AutoPowerOffEnabled))
                {
                    IsAutoOffEnabled = (bool)instrumentConfiguration[ConfigurationId.AutoPowerOffEnabled].Value;
                }

                if (instrumentConfiguration.ContainsKey(ConfigurationId.AutoPowerOffDelaysSeconds))
                {
                    AutoPowerDelaySeconds = (int)instrumentConfiguration[ConfigurationId.AutoPowerOffDelaysSeconds]
                        .Value;

                    // Both delay-time flags are the inverse of the entry's IsReadOnly value.
                    CanSetPowerOffDelayTime = !instrumentConfiguration[ConfigurationId.AutoPowerOffDelaysSeconds].IsReadOnly;
                }
                else
                {
                    // Without the delay entry the view treats the delay as fixed.
                    CanSetPowerOffDelayTime = false;
                }

                // Runs after the configuration is loaded, so the Manual case can read the
                // instrument's own GPS entries.
                ConfigureGpsSettings();

                if (instrumentConfiguration.ContainsKey(ConfigurationId.AutoBacklightEnabled))
                {
                    IsAutoDimEnabled = (bool)instrumentConfiguration[ConfigurationId.AutoBacklightEnabled]
                        .Value;
                }

                if (instrumentConfiguration.ContainsKey(ConfigurationId.BacklightDimDelaySeconds))
                {
                    AutoDimDelaySeconds = (int)instrumentConfiguration[ConfigurationId.BacklightDimDelaySeconds]
                        .Value;

                    // Editable only when the instrument's entry is not read-only.
                    CanSetAutoDimDelayTime = !instrumentConfiguration[ConfigurationId.BacklightDimDelaySeconds].IsReadOnly;
                }
                else
                {
                    CanSetAutoDimDelayTime = false;
                }

                if (instrumentConfiguration.ContainsKey(ConfigurationId.PowerOffPurgeTime))
                {
                    PowerOffAirPurgeDurationSeconds = (int)instrumentConfiguration[ConfigurationId.PowerOffPurgeTime].Value;
                }

                if (instrumentConfiguration.ContainsKey(ConfigurationId.CanRestoreCalToFactory))
                {
                    // The field is set directly with no notification, so the command's test is
                    // raised by hand on the UI thread.
                    isRestoreCalToFactoryAvailable = (bool)instrumentConfiguration[ConfigurationId.CanRestoreCalToFactory].Value;
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        RestoreFactoryCalibrationCommand.RaiseCanExecuteChanged();
                    });
                }

                if (instrumentConfiguration.ContainsKey(ConfigurationId.CanSetAdvancedClock))
                {
                    CanSetAdvancedTimeParameters = (bool)instrumentConfiguration[ConfigurationId.CanSetAdvancedClock].Value;
                }

                if (instrumentConfiguration.ContainsKey(ConfigurationId.InDST))
                {
                    // Any non-zero byte counts as daylight saving time.
                    IsInDST = ((byte)instrumentConfiguration[ConfigurationId.InDST]
                        .Value) != 0;
                }

                if (instrumentConfiguration.ContainsKey(ConfigurationId.SetClockFromGNSS))
                {
                    IsSetClockByGNSSEnabled = (bool)instrumentConfiguration[ConfigurationId.SetClockFromGNSS]
                        .Value;
                }

                if (instrumentConfiguration.ContainsKey(ConfigurationId.TimeZoneId))
                {
                    var tzid = (int)instrumentConfiguration[ConfigurationId.TimeZoneId]
                        .Value;
                    // An Id missing from the list leaves the previous selection in place.
                    TimeZone tz = timeZoneList.FirstOrDefault(f => f.Id == tzid);
                    if (tz != null)
                    {
                        SelectedTimeZone = tz;
                    }
                }

                if (instrumentConfiguration.ContainsKey(ConfigurationId.CanEditID))
                {
                    IsAddEditIDEnabled = (bool)instrumentConfiguration[ConfigurationId.CanEditID].Value;
                }

                if (instrumentConfiguration.ContainsKey(ConfigurationId.DefaultRecordTemperature))
                {
                    DefaultRecordTemperature = (bool)instrumentConfiguration[ConfigurationId.DefaultRecordTemperature].Value;
                }

                if (instrumentConfiguration.ContainsKey(ConfigurationId.DefaultRecordPressure))
                {
                    DefaultRecordPressure = (bool)instrumentConfiguration[ConfigurationId.DefaultRecordPressure].Value;
                }

                if (instrumentConfiguration.ContainsKey(ConfigurationId.NavigationEnabled) && instrumentConfiguration[ConfigurationId.NavigationEnabled] != null)
                {
                    IsNavigationEnabled = (bool)instrumentConfiguration[ConfigurationId.NavigationEnabled].Value;
                }

                if (instrumentConfiguration.ContainsKey(ConfigurationId.ReadResidualN))
                {
                    ReadResidualN = (bool)instrumentConfiguration[ConfigurationId.ReadResidualN].Value;
                }

                // Populate module list
                InstrumentModules = new ObservableCollection<InstrumentModuleViewModel>();

                // The list was replaced with an empty collection first, so a refresh never shows
                // modules from an earlier load.
                ModulesList modules = await instrumentComms.GetInstalledModulesAsync(CancellationToken.None);
                // Modules are added on the UI thread because the view binds to this collection.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    foreach (OBLAVIK.Instruments.Communications.Data.Module instrumentModule in modules)
                    {
                        InstrumentModuleViewModel mvm = new InstrumentModuleViewModel(instrumentModule);
                        InstrumentModules.Add(mvm);
                    }
                });

                // If we have any modules we need to update our module history
                if (modules.Any())
                {
                    // Only the Melletor protocol reports its module transactions. When it does not
                    // (other families) or the query throws, the Clear option is used for the history update.
                    var modoption = ModuleTransactionOption.Clear;
                    try
                    {
                        if (instrumentComms is MelletorProtocolInstrument melletorInstrument) modoption = await melletorInstrument.GetDataWriteInSomDb();
                    }
                    catch (Exception)
                    {
                        modoption = ModuleTransactionOption.Clear;
                    }
                    
                    // The service records the current modules against the serial number with the
                    // chosen option and returns the history to show.
                    InstrumentModulesHistory modHist = await connectedInstrumentsService.UpdateandGetInstrumentModulesHistory(SerialNumber, modules, modoption);

                    ModulesHistory = new ObservableCollection<InstrumentModuleRecord>(modHist);
                }
                else
                {
                    ModulesHistory = new ObservableCollection<InstrumentModuleRecord>();
                }

                // Only the channel ids are passed on; the service returns the channels that can
                // carry an alarm.
                List<int> toa = (await instrumentComms.GetChannelsAsync(CancellationToken.None)).Select(
                    x => x.Id)
                    .ToList();

                instrumentchannels = await connectedInstrumentsService.GetInstrumentAllarmableChannels(toa);

                // The alarm rows are added on the UI thread, and their PropertyChanged is hooked
                // so edits refresh the Add, Upload and Save buttons. The stored alarms are listed by
                // the first load only: a reload keeps the rows as they stand.
                foreach (AlarmTargetSetting a in alarms)
                {
                    AlarmTargetViewModel alarm = new AlarmTargetViewModel(a, instrumentchannels) { ChannelOptionsSource = instrumentchannels };

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        AlarmsAndTargetsSource.Add(alarm);
                        alarm.PropertyChanged += Alarm_PropertyChanged;
                    });
                }
                // The stored alarms are consumed, so a later refresh adds no duplicate rows.
                alarms = new List<AlarmTargetSetting>();

                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Save is re-evaluated because the rows just added may be dirty or invalid.
                    SaveAlarms.RaiseCanExecuteChanged();
                });

                // Everything thats loaded is dirty- set to false after initial load
                foreach (var i in instrumentConfiguration)
                {
                    // The setters above called UpdateValue while copying loaded values, so the
                    // dirty state is cleared here to keep those values from counting as user
                    // changes.
                    if (i.Value != null)
                    {
                        i.Value.IsDirty = false;
                    }
                }

                // If technician logins are supported we need to enable them in the instrument.
                // We user the validflag setting to do this so that we super-set technician login support if it's available
                if (instrumentConfiguration.ContainsKey(ConfigurationId.SetToVol))
                {
                    // SetToVol is set to true whenever the entry exists, even when it was false,
                    // so later loads see technician login support.
                    const bool enable = true;
                    instrumentConfiguration[ConfigurationId.SetToVol].UpdateValue(enable);
                    // Written at once on this thread rather than at the first timer tick; the call
                    // waits until the write has finished.
                    WriteConfigurationChanges(null);
                }

                // Write the configuration on a regular basis while this view is open until view can make itself hidden.
                updateTimer = new Timer(WriteConfigurationChanges, null, 3000, 3000);
                FirmwareUpdateAppIdMap.GetAppId(instrumentComms.Information, false);
                // A G5 version such as "G5 V3.1.0" becomes "3.1.0", so it can be compared with
                // update versions.
                FirmwareVersion = FirmwareVersion.StartsWith("G5 V")
                    ? firmwareVersion.Substring(4)
                    : FirmwareVersion;
                // Cleared first so a stale version is not shown while the check runs.
                LatestFirmwareVersion = "";
                // The version found is given to the property, not its backing field, so the view
                // is told of it.
                updatedownloadservice.CheckIfUpdateAvailable(FirmwareVersion, out string latestVersion);
                LatestFirmwareVersion = latestVersion;

            }
            catch (HttpRequestException)
            {
                //request fail can't check for update while offline
            }
            catch (Exception ex)
            {
                // Any other failure ends the load at that step, and the message is shown through
                // the error properties.
                HasErrorOccurred = true;
                ErrorMessage = ex.Message;
            }
            finally
            {
                // Cleared on success and on every failure.
                IsPopulating = false;
            }
        }

        /// <summary>
        /// Timer callback on a thread pool thread, also called directly after SetToVol is written.
        /// When the instrument is connected and no write is running, it sends the whole
        /// configuration and blocks until it is done. Exceptions are discarded, so the next tick
        /// simply tries again.
        /// </summary>
        private void WriteConfigurationChanges(object state)
        {
            try
            {
                // A disconnected instrument skips the tick without an error.
                if (instrumentComms.IsConnected)
                {
                    // A write still running when the next tick arrives makes that tick do nothing,
                    // so writes do not overlap.
                    if (writeTask == null || writeTask.Status != TaskStatus.Running)
                    {
                        writeTask = instrumentComms.SetConfigurationAsync(instrumentConfiguration, CancellationToken.None);
                        // Waiting keeps this callback busy until the write ends; a failed write
                        // surfaces here as an exception and is dropped by the catch.
                        writeTask.Wait();
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Location is set before position; each setter updates its entry only when its value
        /// changes.
        /// </summary>
        private void SetGpsSettings(bool gpsLocationValue, int gpsPositionValue)
        {
            GpsLocation = gpsLocationValue;
            GpsPosition = gpsPositionValue;
        }

        /// <summary>
        /// A missing status or missing count leaves the shown count as it was.
        /// </summary>
        private async Task UpdateReadingsCount()
        {
            InstrumentStatus status = await instrumentComms.GetStatusAsync(CancellationToken.None);
            // Only a status that carries a count changes ReadingCount, which also refreshes its
            // text and the download command.
            if (status != null)
            {
                if (status.QtyOfReadings != null)
                {
                    ReadingCount = status.QtyOfReadings.GetValueOrDefault();
                }
            }
        }

        /// <summary>
        /// Same rule for IDs: no status or no count leaves SamplePointCount unchanged.
        /// </summary>
        private async Task UpdateSamplePointCount()
        {
            InstrumentStatus status = await instrumentComms.GetStatusAsync(CancellationToken.None);
            if (status != null)
            {
                if (status.QtyOfIds != null)
                {
                    SamplePointCount = status.QtyOfIds.GetValueOrDefault();
                }
            }
        }

        /// <summary>
        /// For example "12345 - Gas analyser"; a null part is joined as an empty string.
        /// </summary>
        public override string ToString()
        {
            return SerialNumber + " - " + productName;
        }

        /// <summary>
        /// A minimum and maximum pair used as the value type of FlowFailLimits.
        /// </summary>
        private class MinMax
        {
            public MinMax(float min, float max)
            {
                Min = min;
                Max = max;
            }

            public float Min { get; set; }

            public float Max { get; set; }
        }

        #region Alarms and Targets

        /// <summary>
        /// Rows bound to the alarm and target table. GetInstrumentInfo fills it from the stored
        /// alarms, and AddRow appends new rows.
        /// </summary>
        public AlarmTargetViewModelCollection AlarmsAndTargetsSource { get; set; }

        /// <summary>
        /// Stored settings copied from the instrument in the main constructor and turned into rows
        /// by the first GetInstrumentInfo run.
        /// </summary>
        private List<AlarmTargetSetting> alarms;
        /// <summary>
        /// Settings of rows removed by DeleteRow; the list is created on the first delete.
        /// </summary>
        private List<AlarmTargetSetting> ToDelete;
        

        private AlarmTargetViewModel currentAlarm;

        /// <summary>
        /// The setter raises no PropertyChanged; it only re-evaluates the Delete and Cancel
        /// commands, which need a selection.
        /// </summary>
        public AlarmTargetViewModel CurrentAlarm
        {
            get => currentAlarm;
            set
            {
                currentAlarm = value;
                DeleteRowCommand.RaiseCanExecuteChanged();
                CancelChanges.RaiseCanExecuteChanged();
            }
        }

        #region DeleteRowCommand

        private RelayCommand deleteRowCommand;

        /// <summary>
        /// Created on first use; enabled only while a row is selected.
        /// </summary>
        public RelayCommand DeleteRowCommand => deleteRowCommand ?? (deleteRowCommand = new RelayCommand(DeleteRow, CanDeleteOrCancelAlarm));

        /// <summary>
        /// Removes the selected row and keeps its setting in ToDelete. Its change handler is
        /// unhooked first, so the row no longer refreshes the commands. The commands are
        /// re-evaluated even when nothing was selected.
        /// </summary>
        private void DeleteRow()
        {
            if ((CurrentAlarm) != null)
            {
                if (ToDelete == null)
                {
                    ToDelete = new List<AlarmTargetSetting>();
                }

                CurrentAlarm.PropertyChanged -= Alarm_PropertyChanged;
                ToDelete.Add(CurrentAlarm.Value);
                AlarmsAndTargetsSource.Remove(CurrentAlarm);
                // Clearing the selection disables Delete and Cancel through the CurrentAlarm
                // setter.
                CurrentAlarm = null;
            }

            UploadAlarms.RaiseCanExecuteChanged();
            AddRowCommand.RaiseCanExecuteChanged();
            SaveAlarms.RaiseCanExecuteChanged();
            CancelChanges.RaiseCanExecuteChanged();
        }
        #endregion

        #region SaveAlarms

        private RelayCommand saveAlarms;

        /// <summary>
        /// OnSaveAlarms is started without waiting for it; the button is enabled only when
        /// CanSaveAlarms allows it.
        /// </summary>
        public RelayCommand SaveAlarms => saveAlarms ?? (saveAlarms = new RelayCommand(() => TaskUtilities.FireAndForgetSafeAsync(OnSaveAlarms(), null), CanSaveAlarms));

        /// <summary>
        /// Saving needs at least one changed row, and every row must pass IsValid.
        /// </summary>
        private bool CanSaveAlarms()
        {
            // Nothing changed; nothing to save
            if (!AlarmsAndTargetsSource.Any(a => a.IsDirty)) return false;

            // All good
            return IsValid();
        }

        /// <summary>
        /// Checks every row for a duplicate channel and for its own validation errors, setting
        /// messages on the rows as it goes. An empty table is valid. For example, rows on channels
        /// 3, 5 and 3 fail at the third row, which is given the duplicate message.
        /// </summary>
        private bool IsValid()
        {
            Dictionary<int,bool> channelids = new Dictionary<int,bool>();

            foreach (AlarmTargetViewModel a in AlarmsAndTargetsSource)
            {
                // Only the later row of a duplicate pair gets the message, and the check stops
                // there.
                if (channelids.ContainsKey(a.Value.ChannelId))
                {
                    a.Message = "This channel already got an Alarm/Target";
                    return false;
                }

                // Each row is validated once; the result is stored per channel and tested after
                // the loop.
                channelids.Add(a.Value.ChannelId, a.Validate());

                // A row with errors ends the check at once, so the rows after it are not
                // validated.
                if (a.HasErrors)
                {
                    return false;
                }
            }

            // A row whose Validate returned false without setting HasErrors still fails the whole
            // table here.
            if (channelids.Values.Any(x => !x))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Saves the rows through the service, then makes the saved state the new baseline: rows
        /// are no longer new, are backed up for Cancel, and are no longer dirty.
        /// </summary>
        private async Task OnSaveAlarms()
        {
            // Save into our storage; a refusal keeps the rows unsaved.
            var saved = await connectedInstrumentsService.UpdateInstrumentAlarms(SerialNumber, AlarmsAndTargetsSource);
            // A negative Value means the service refused the save; its Message is shown and the
            // rows keep their unsaved state.
            if (saved.Value < 0)
            {
                configurationMessage.ErrorMsg("The alarms could not be saved: " + saved.Message);
                return;
            }

            // This now isn't a 'new' alarm or target - so can be modified
            foreach (AlarmTargetViewModel a in AlarmsAndTargetsSource)
            {
                a.IsNew = false;
                
                // Make a note of the 'backup' of our setting so that the user can make modifications wihout saving too
                a.BackUp();
            }

            // Upload needs every row to be saved, so clearing IsNew can enable it.
            UploadAlarms.RaiseCanExecuteChanged();
            AddRowCommand.RaiseCanExecuteChanged();

            foreach (AlarmTargetViewModel a in AlarmsAndTargetsSource)
            {
                // Dirty flags are cleared after the backups, so Save turns off until the next
                // edit.
                a.IsDirty = false;
            }

            SaveAlarms.RaiseCanExecuteChanged();
        }

        #endregion

        #region UploadAlarms

        private RelayCommand<Window> uploadAlarms;

        /// <summary>
        /// Enabled only when the table has rows and none is new. A freshly added row keeps Upload
        /// disabled until it has been saved.
        /// </summary>
        public RelayCommand<Window> UploadAlarms => uploadAlarms ?? (uploadAlarms = new RelayCommand<Window>(w => TaskUtilities.FireAndForgetSafeAsync(OnUploadAlarms(w), null), w =>
                                                         AlarmsAndTargetsSource.Any() && !AlarmsAndTargetsSource.Any(x => x.IsNew)));


        /// <summary>
        /// The SetProWarning flag is passed on with the rows.
        /// </summary>
        private async Task OnUploadAlarms(Window w)
        {
            await connectedInstrumentsService.UploadAlarms(w, AlarmsAndTargetsSource, showwarning);
        }



        #endregion

        #region CancelChanges

        /// <summary>
        /// Created on first use; enabled only while a row is selected.
        /// </summary>
        public RelayCommand CancelChanges => cancelChanges ?? (cancelChanges = new RelayCommand(OnCancelChanges,CanDeleteOrCancelAlarm));
        public RelayCommand cancelChanges;

        /// <summary>
        /// Proceeds only when the user answers Yes. Unsaved new rows are removed,
        /// and the remaining rows return to their last backup. The new rows are copied into a list
        /// first, so removing them does not change the collection being enumerated.
        /// </summary>
        private void OnCancelChanges()
        {
            // Confirm Cancel
            if (configurationMessage.Prompt(Resources.CancelConfirmationMessage) == PromptResults.Yes)
            {
                IEnumerable<AlarmTargetViewModel> newalarms = AlarmsAndTargetsSource.Where(x => x.IsNew).ToList();

                // Remove any a and t that are new
                foreach (AlarmTargetViewModel nal in newalarms)
                {
                    AlarmsAndTargetsSource.Remove(nal);
                }

                // IF any items arn't new, reset them to their initial settings
                foreach (AlarmTargetViewModel a in AlarmsAndTargetsSource)
                {
                    // Each remaining row returns to the state kept by its last BackUp, which
                    // OnSaveAlarms takes after each save.
                    a.Reset();
                }

                //Clear the Selected Item
                CurrentAlarm = null;

                // Every alarm command is re-evaluated because rows were removed and the selection
                // was cleared.
                AddRowCommand.RaiseCanExecuteChanged();
                UploadAlarms.RaiseCanExecuteChanged();
                DeleteRowCommand.RaiseCanExecuteChanged();
                CancelChanges.RaiseCanExecuteChanged();
                SaveAlarms.RaiseCanExecuteChanged();
            }
        }

        #endregion

        #region AddRowCommand

        private RelayCommand addRowCommand;

        public RelayCommand AddRowCommand =>
            addRowCommand ?? (addRowCommand = new RelayCommand(AddRow, CanAddAlarm));

        /// <summary>
        /// A new row can be added only while the existing rows are valid and use distinct channels.
        /// </summary>
        private bool CanAddAlarm()
        {
            return IsValid();
        }

        /// <summary>
        /// Shared by Delete and Cancel: both need a selected row.
        /// </summary>
        private bool CanDeleteOrCancelAlarm()
        {
            return CurrentAlarm != null;
        }

        /// <summary>
        /// Adds an empty row using the current channel options and selects it. Its change handler
        /// keeps the Add, Upload and Save tests up to date as it is edited.
        /// </summary>
        private void AddRow()
        {
            AlarmTargetViewModel newAlarm = new AlarmTargetViewModel { ChannelOptionsSource = instrumentchannels};
            newAlarm.Validate();// validate on Add so we can do an initial check for duplicates before saving
            newAlarm.PropertyChanged += Alarm_PropertyChanged;
            // The row joins the table before the command tests run, so IsValid already counts it.
            AlarmsAndTargetsSource.Add(newAlarm);
            // Selecting the new row enables Delete and Cancel.
            CurrentAlarm = newAlarm;
            AddRowCommand.RaiseCanExecuteChanged();
            UploadAlarms.RaiseCanExecuteChanged();
            SaveAlarms.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Any property change on a row re-evaluates these commands; the Add and Save tests run
        /// IsValid, which validates every row again.
        /// </summary>
        private void Alarm_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            AddRowCommand.RaiseCanExecuteChanged();
            UploadAlarms.RaiseCanExecuteChanged();
            SaveAlarms.RaiseCanExecuteChanged();
        }
        #endregion

        #endregion
    }
}
