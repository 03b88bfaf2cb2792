/*
 * Backs the options dialog by loading the server-wide configuration, upload and email credentials,
 * user settings and reading-channel filters from the service, then writing them back on save or
 * switching to a new service address. The constructor starts the settings load without awaiting
 * it. Only when that load ends are the channel handlers and the dirty-tracking handler attached
 * and IsReadyForEdit raised. Every change of ServiceUri runs TestURI, which probes the address
 * with a separate service instance on a worker thread and feeds IsURIGood into SaveCommand's
 * can-execute. Saving broadcasts messenger notifications so other views pick up the changes.
 * Further commands manage the offline local store, open import dialogs through the main window
 * view model and check for software updates.
 */
using OBLAVIK.Melletor.GasAnalyserManager.Service.Client;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Extensions.DependencyInjection;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Models;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Services;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using OBLAVIK.Melletor.GasAnalyserManager.DataExport;
using OBLAVIK.Melletor.GasAnalyserManager.ImportDataReader;
using OBLAVIK.Melletor.GasAnalyserManager.ImportDataReader.ViewModels;
using OBLAVIK.Melletor.MeasurementConversion;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.ViewModels
{
    /// <summary>
    /// View model for the options dialog. Edits are tracked through IsDirty, which is set by any
    /// property change other than IsDirty, CurrentTab or a status property once loading has
    /// finished, and closing asks for confirmation while it is set.
    /// </summary>
    public class OptionsDialogViewModel : ModelBase
    {
        #region Manage Storage Variables

        private bool showStorageMenu;
        private bool showImportMenu;
        private int storageOpValue;
        private int storageOpMax;
        private bool storageOpRunning;
        private string operationMessage;
        private StoreStatus localStatus;
        private RelayCommand syncStorage;
        private RelayCommand deleteStorage;
        private RelayCommand downloadToStorage;
        private RelayCommand accessStorageArchive;

        /// <summary>
        /// Starts as the inverse of the service's offline mode in the main constructor.
        /// </summary>
        public bool ShowStorageMenu
        {
            get => showStorageMenu;
            set => Set(ref showStorageMenu, value);
        }

        public bool ShowImportMenu
        {
            get => showImportMenu;
            set => Set(ref showImportMenu, value);
        }
       
        /// <summary>
        /// StorageOpValue, StorageOpMax, StorageOpRunning and OperationMessage are filled from
        /// StorageProgressArgs messages by OnStorageProgress.
        /// </summary>
        public int StorageOpValue
        {
            get => storageOpValue;
            set => Set(ref storageOpValue, value);
        }

        public int StorageOpMax
        {
            get => storageOpMax;
            set => Set(ref storageOpMax, value);
        }

        public bool StorageOpRunning
        {
            get => storageOpRunning;
            set => Set(ref storageOpRunning, value);
        }

        public string OperationMessage
        {
            get => operationMessage;
            set => Set(ref operationMessage, value);
        }

        public StoreStatus LocalStatus
        {
            get => localStatus;
            // Both the Sync and Delete predicates read LocalStatus, so each assignment
            // re-evaluates them. DownloadToStorage is not re-evaluated here.
            set
            {
                Set(ref localStatus, value);
                SyncStorage.RaiseCanExecuteChanged();
                DeleteStorage.RaiseCanExecuteChanged();
            }
        }

        public RelayCommand SyncStorage
        {
            // Enabled while the local store is valid; RaiseCanExecuteChanged in LocalStatus
            // re-evaluates it.
            get => syncStorage ?? (syncStorage
                       = new RelayCommand(() => { SyncStorageToDB(); }, () => LocalStatus == StoreStatus.ValidLocalStorage));
        }

        public RelayCommand DeleteStorage
        {
            // Enabled for every status except NoLocalStorage, so a store that is present but not
            // ValidLocalStorage can still be deleted.
            get => deleteStorage ?? (deleteStorage
                       = new RelayCommand(() => { DeleteLocalStorage(); }, () => LocalStatus != StoreStatus.NoLocalStorage));
        }

        public RelayCommand DownloadToStorage
        {
            // Offline there is no service to download from: the store would be emptied.
            get => downloadToStorage ?? (downloadToStorage
                       = new RelayCommand(() => { DownloadDBtoStorage(); }, () => !Service.OfflineMode));
        }

        public RelayCommand AccessStorageArchive
        {
            get => accessStorageArchive ?? (accessStorageArchive
                       = new RelayCommand(() => { AccessLocalStorageArchive(); }, false));
        }

        /// <summary>
        /// Sends the offline data for the current user and computer. Only on success does it
        /// refresh the local store from the server, post a finished progress update (not running, 0
        /// of 0) and signal OfflineSyncComplete. The status is re-verified whatever the outcome, so
        /// the storage commands match the store as it now is.
        /// </summary>
        private async Task SyncStorageToDB()
        {
            if (await Service.SyncOfflineToDB(CurrentUser.User.UserId, CurrentUser.ComputerName))
            {
                await this.Service.DownloadLocalStore();
             
             
                Messenger.Default.Send(new StorageProgressArgs(false, "Offline data succesfully synchronized ", 0, 0),
                                       MessengerTokens.StorageOperationUpdate);
                Messenger.Default.Send("", MessengerTokens.OfflineSyncComplete);
            }
            LocalStatus = this.Service.VerifyStorage(false);
        }

        /// <summary>
        /// The download runs through the dispatcher of the calling thread. The status is
        /// re-verified afterwards so Sync and Delete follow the freshly downloaded store.
        /// </summary>
        private async void DownloadDBtoStorage()
        {
            await Dispatcher.CurrentDispatcher.InvokeAsync(async () =>
                {
                    await this.Service.DownloadLocalStore();
                 
                    LocalStatus = this.Service.VerifyStorage(false);
                });
        }

        /// <summary>
        /// Nothing is removed unless the prompt returns Yes. The status is then set straight to
        /// NoLocalStorage without re-verifying, which disables both Delete and Sync.
        /// </summary>
        private void DeleteLocalStorage()
        {
            if (confirmationPrompt.Prompt(
                    "Do you wish to delete the local storage? " + Environment.NewLine
                    + " Any new data that has been created or downloaded offline will be lost and not be recoverable")
                == PromptResults.Yes)
            {
                this.Service.DeleteLocalStore();
                LocalStatus = StoreStatus.NoLocalStorage;
            }
        }

        /// <summary>
        /// Opens the offline archive folder in Windows Explorer, located through the WINDIR
        /// environment variable.
        /// </summary>
        private void AccessLocalStorageArchive()
        {
            //  If theres no local folder, create it before launching explorer.
            if (!Directory.Exists(GasAnalyserManagerService.OfflineArchive))
            {
                Directory.CreateDirectory(GasAnalyserManagerService.OfflineArchive);
            }

            // Disposing the Process object only releases its handle; the Explorer window it
            // started stays open.
            using (var process = Process.Start(Environment.GetEnvironmentVariable("WINDIR") + @"\explorer.exe",
                                               GasAnalyserManagerService.OfflineArchive))
            {
            }
        }

        #endregion

        /// <summary>
        /// Role group names that LoadSettings compares against the current user's role to grant
        /// AllowEdit.
        /// </summary>
        private const string SystemAdministrators = "System Administrators";
        private const string ConfigurationAdministrators = "Configuration Administrators";

        #region Software Update variables
        /// <summary>
        /// When true, OnClosing lets the window close without asking about unsaved edits. OnSave
        /// and OnCancel set it before they send the close message.
        /// </summary>
        private bool isForceClose;

        /// <summary>
        /// Tab value that makes CurrentTab re-evaluate SaveCommand, because CanSave depends on the
        /// email address.
        /// </summary>
        private const string Email = "Email";

        private RelayCommand checkForUpdatesCommand;
        private RelayCommand installUpdateCommand;

        #endregion

        #region import commands
        private RelayCommand<ImportMode> openImportDialog;
        private RelayCommand openCsvDialog; 
        #endregion
        
        /// <summary>
        /// Filled once by LoadSettings. Each item's PropertyChanged is then hooked to
        /// Ch_PropertyChanged so SelectAll follows the individual selections.
        /// </summary>
        public ObservableCollectionWithRangeAdd<ChannelFilter> Channels { get; set; }

        private RelayCommand<CancelEventArgs> _closing;

        private readonly IMessageBox confirmationPrompt;

        private bool selectAll = false;
        private ApplicationConfig serverWideConfiguration;
      

        public bool SelectAll
        {
            get => selectAll;
            // The needUpdate guard separates a user click from a recomputation. With needUpdate
            // true, every channel is overwritten. When Ch_PropertyChanged recomputes the value
            // with needUpdate false, only the checkbox changes. Example: with three channels all
            // selected, unchecking one yields All() false, so SelectAll becomes false while the
            // other two stay selected. Each f.Selected assignment in the loop can re-enter through
            // Ch_PropertyChanged, but that path clears needUpdate before setting SelectAll, so the
            // loop does not recurse.
            set
            {
                Set(ref selectAll, value, false);
                if (needUpdate)
                {
                    foreach (var f in Channels)
                    {
                        f.Selected = value;
                    }
                }

                // Application.Current is null outside a running WPF application, and then the
                // re-evaluation is skipped.
                Dispatcher d = Application.Current?.Dispatcher;
                if (d != null)
                {
                    d.Invoke(() => SaveCommand.RaiseCanExecuteChanged());
                }
            }
        }

        public UserSettingsModel Settings { get; set; }

        /// <summary>
        /// Assigned only by the main constructor; the parameterless constructor leaves it null.
        /// </summary>
        private readonly GasAnalyserManagerService Service;

        /// <summary>
        /// Address the dialog opened with. OnSave compares ServiceUri against it to choose between
        /// the reconnect path and the settings-save path.
        /// </summary>
        private string originalServiceUri;

        private string serviceUri;

        public string ServiceUri
        {
            get => serviceUri;
            // Every assignment, including each keystroke if the binding updates per change, starts
            // a new connection test.
            set
            {
                Set(ref serviceUri, value);
                TestURI();
            }
        }

        private bool allowEdit;

        public bool AllowEdit
        {
            get => allowEdit;
            set => Set(ref allowEdit, value);
        }

        private ICurrentUser CurrentUser;

        private string ComputerName;

        private string releaseVersion;

        public string ReleaseVersion
        {
            get => releaseVersion;
            set => Set(ref releaseVersion, value);
        }

        private string latestVersion;

        public string LatestVersion
        {
            get => latestVersion;
            set => Set(ref latestVersion, value);
        }


        private bool isNewerVersionAvailable;

        public bool IsNewerVersionAvailable
        {
            get => isNewerVersionAvailable;
            set => Set(ref isNewerVersionAvailable, value);
        }

        private bool isUpToDate;

        public bool IsUpToDate
        {
            get => isUpToDate;
            set => Set(ref isUpToDate, value);
        }

        private string updateStatusMessage;

        public string UpdateStatusMessage
        {
            get => updateStatusMessage;
            set => Set(ref updateStatusMessage, value);
        }

        private int percentage;

        public int Percentage
        {
            get => percentage;
            set => Set(ref percentage, value);
        }


        private object currentTab;

        public object CurrentTab
        {
            get => currentTab;
            // The cast requires the tab value to be a string or null; any other type makes it
            // throw InvalidCastException.
            set
            {
                Set(ref currentTab, value);
                if ((string) value == Email)
                {
                    SaveCommand.RaiseCanExecuteChanged();
                }
            }
        }

        private string ftphost;

        public string FTPHost
        {
            get => ftphost;
            set { Set(() => FTPHost, ref ftphost, value); }
        }

        private UploadServerType ftptype;

        public UploadServerType FTPType
        {
            get => ftptype;
            set { Set(() => FTPType, ref ftptype, value); }
        }

        private string ftpuserid;

        public string FTPUserId
        {
            get => ftpuserid;
            set { Set(() => FTPUserId, ref ftpuserid, value); }
        }

        /// <summary>
        /// The getter is private, so the password can only be written from outside and is read only
        /// by OnSave. It is an auto-property, so assigning it raises no PropertyChanged and never
        /// marks the dialog dirty.
        /// </summary>
        public string FTPPassword { private get; set; }

        private string emailAddress;

        public string EmailAddress
        {
            get => emailAddress;
            // CanSave validates the address, so each change re-evaluates SaveCommand.
            set
            {
                Set(() => EmailAddress, ref emailAddress, value);
                SaveCommand.RaiseCanExecuteChanged();
            }
        }


        private string emailSMTP;

        public string EmailSMTP
        {
            get => emailSMTP;
            set { Set(() => EmailSMTP, ref emailSMTP, value); }
        }

        private string emailUser;

        public string EmailUser
        {
            get => emailUser;
            set { Set(() => EmailUser, ref emailUser, value); }
        }

        private string emailPassword;

        public string EmailPassword
        {
            get => emailPassword;
            set { Set(() => EmailPassword, ref emailPassword, value); }
        }

        private int emailPort;

        public int EmailPort
        {
            get => emailPort;
            set { Set(() => EmailPort, ref emailPort, value); }
        }

        private bool useSSL;

        public bool UseSSL
        {
            get => useSSL;
            set { Set(() => UseSSL, ref useSSL, value); }
        }

        private string topLevelGroupSingular;

        public string TopLevelGroupSingular
        {
            get => topLevelGroupSingular;
            set => Set(ref topLevelGroupSingular, value);
        }

        private string topLevelGroupPlural;

        public string TopLevelGroupPlural
        {
            get => topLevelGroupPlural;
            set => Set(ref topLevelGroupPlural, value);
        }

        private string secondLevelGroupSingular;

        public string SecondLevelGroupSingular
        {
            get => secondLevelGroupSingular;
            set => Set(ref secondLevelGroupSingular, value);
        }

        private string secondLevelGroupPlural;

        public string SecondLevelGroupPlural
        {
            get { return (secondLevelGroupPlural); }
            set { Set(ref secondLevelGroupPlural, value); }
        }

        private int maxIdLabelLength;

        public int MaxIdLabelLength
        {
            get => maxIdLabelLength;
            set => Set(ref maxIdLabelLength, value);
        }

        private int maxIdQuestionCount;

        public int MaxIdQuestionCount
        {
            get => maxIdQuestionCount;
            set => Set(ref maxIdQuestionCount, value);
        }

        private int maxSiteQuestionCount;

        public int MaxSiteQuestionCount
        {
            get => maxSiteQuestionCount;
            set => Set(ref maxSiteQuestionCount, value);
        }

        private int goodGPSDistanceMetres;

        /// <summary>
        /// LoadSettings casts the configuration value to int, which drops any fraction toward zero,
        /// so 12.7 would become 12.
        /// </summary>
        public int GoodGPSDistanceMetres
        {
            get => goodGPSDistanceMetres;
            set => Set(ref goodGPSDistanceMetres, value);
        }

        /// <summary>
        /// Fixed values, independent of the server's MaxIdLabelLength loaded into MaxIdLabelLength.
        /// </summary>
        public int IdLabelMaxLength => 12;

        public int IdLabelMinLength => 8;

        #region URI Stuff

        private RelayCommand _save;

        public RelayCommand SaveCommand
        {
            get
            {
                if (_save == null)
                {
                    _save = new RelayCommand(() => OnSave(), () => CanSave());
                }

                return _save;
            }
        }

        /// <summary>
        /// Saving needs an empty or valid email address, plus either a successfully tested address
        /// or offline mode. Example: online, with an empty email and a test still running,
        /// IsURIGood is false, so the result is false. Once the test succeeds, the result becomes
        /// true.
        /// </summary>
        private bool CanSave()
        {
            return (string.IsNullOrEmpty(EmailAddress) ||
                    ValidateEmail("EmailAddress", EmailAddress, true)) && (IsURIGood || Service.OfflineMode);
        }

        private RelayCommand _cancel;

        public RelayCommand CancelCommand
        {
            get
            {
                if (_cancel == null)
                {
                    _cancel = new RelayCommand(() => OnCancel(), !StorageOpRunning);
                }

                return _cancel;
            }
        }

        private RelayCommand testURICommand;

        /// <summary>
        /// Re-runs the connection test for the current address without editing it.
        /// </summary>
        public RelayCommand TestURICommand
        {
            get
            {
                if (testURICommand == null)
                {
                    testURICommand = new RelayCommand(() => TestURI());
                }

                return testURICommand;
            }
        }


        #region Import Commands

        /// <summary>
        /// The ImportMode parameter picks which converter the dialog receives. CanImportFile
        /// restricts DataField to a selected second-level group.
        /// </summary>
        public RelayCommand<ImportMode> OpenImportDialog {
            get
            {
                return openImportDialog ?? (openImportDialog = new RelayCommand<ImportMode>(OnOpenImportDialog, CanImportFile));
            }
        }

        public RelayCommand OpenCsvDialog
        {
            get
            {
                // The task is handed to TaskUtilities.FireAndForgetSafeAsync along with the main
                // window's Handler instead of being awaited by the command.
                return openCsvDialog ?? (openCsvDialog = new RelayCommand(() => TaskUtilities.FireAndForgetSafeAsync(OnOpenCSVDialog(), MainWindowViewModel.Handler), CanOpenCSVDialog));
            }
        }

        /// <summary>
        /// Resolved from the container on every access rather than cached. GetService yields null
        /// when nothing is registered, which SubscribeEvents checks for.
        /// </summary>
        private MainWindowViewModel MainWindowViewModel => (MainWindowViewModel)App.ServiceProvider.GetService(typeof(MainWindowViewModel));

        private void OnOpenImportDialog(ImportMode mode)
        {
            // The main window is flagged as having an import dialog open before the converter
            // message is sent.
            MainWindowViewModel.SetImportDialogOpenProperty(true);

            switch (mode)
            {
                case ImportMode.GAMV1:
                    var converter = new GAMV1DataConverter(this.MainWindowViewModel.TopLevelGroups.Config.Channels);
                    Messenger.Default.Send(converter, MessengerTokens.OpenDataImportDialog);
                    break;
                case ImportMode.LSGAM:
                    var lsgamConverter = new LSGAMDataConverter(this.MainWindowViewModel.TopLevelGroups.Config.Channels);
                    Messenger.Default.Send(lsgamConverter, MessengerTokens.OpenDataImportDialog);
                    break;
                case ImportMode.DataField:
                    // The cast relies on CanImportFile having confirmed that the current tree item
                    // is exactly a SecondLevelGroupModel.
                    var currentSlg = (SecondLevelGroupModel)MainWindowViewModel.CurrentTreeItem;
                    var serviceProvider = App.GetServiceProvider();
                    // The parent top-level group is looked up through the second-level group's id,
                    // and the group and site names are copied onto the converter for the dialog.
                    var dataFieldConverter = new DataFieldDataConverter(MainWindowViewModel.TopLevelGroups.FindTLGBySLGId(currentSlg.Slg.Id).TopLevelGroup, currentSlg.Slg, this.MainWindowViewModel.TopLevelGroups.Config.Channels, serviceProvider.GetRequiredService<ISamplePointImport>())
                    {
                        GroupName = currentSlg.Name,
                        SiteName = currentSlg.ParentGroupName
                    };
                    Messenger.Default.Send(dataFieldConverter, MessengerTokens.OpenDataImportDialog);
                    break;
                default:
                    return;
            }
        }

        /// <summary>
        /// GetType() equality matches only SecondLevelGroupModel itself, not types derived from it.
        /// </summary>
        private bool CanImportFile(ImportMode i)
        {
            if (i == ImportMode.DataField)
            {
                return this.MainWindowViewModel.CurrentTreeItem != null && this.MainWindowViewModel.CurrentTreeItem.GetType() == typeof(SecondLevelGroupModel);
            }
            return true;
        }

        private async Task OnOpenCSVDialog()
        {
            // The tree item is read before the await, while still on the calling thread.
            var slg = (SecondLevelGroupModel) MainWindowViewModel.CurrentTreeItem;

            // ConfigureAwait(false) lets the rest run off the UI thread, hence the
            // Dispatcher.Invoke below. A null result becomes an empty mapping collection.
            var mappings = await Service.GetCsvMappingsAsync().ConfigureAwait(false) ?? new CsvMappingCollection();
            
            Application.Current.Dispatcher.Invoke(() =>
            {
                // The payload is a tuple of parent id, group id, mappings and configuration, so
                // only recipients registered for that exact tuple type on this token receive it.
                Messenger.Default.Send((slg.ParentId, slg.Id, mappings, MainWindowViewModel.TopLevelGroups.Config), MessengerTokens.OpenCSVImportDialog);
            });
        }

        private bool CanOpenCSVDialog() => MainWindowViewModel.CurrentTreeItem != null && MainWindowViewModel.CurrentTreeItem.GetType() == typeof(SecondLevelGroupModel);

        #endregion
        private bool isURIGood;

        /// <summary>
        /// TestURI clears both this and IsURINotGood at its start, so while a test is running,
        /// neither flag is set.
        /// </summary>
        public bool IsURIGood
        {
            get => isURIGood;
            set => Set(ref isURIGood, value);
        }

        private bool isURINotGood;

        public bool IsURINotGood
        {
            get => isURINotGood;
            set => Set(ref isURINotGood, value);
        }

        private string uriTestResult;

        public string UriTestResult
        {
            get => uriTestResult;
            set => Set(ref uriTestResult, value);
        }

        #endregion

        private bool isReadyForEdit = false;

        /// <summary>
        /// False while settings load, while an address test runs and while a save is in progress.
        /// </summary>
        public bool IsReadyForEdit
        {
            get => isReadyForEdit;
            set => Set(ref isReadyForEdit, value);
        }

        private bool hasSaveFailed = false;

        public bool HasSaveFailed
        {
            get => hasSaveFailed;
            set => Set(ref hasSaveFailed, value);
        }

        /// <summary>
        /// Tells the SelectAll setter whether to push its value to every channel;
        /// Ch_PropertyChanged clears it while recomputing.
        /// </summary>
        bool needUpdate = true;

        /// <summary>
        /// Property names that never mark the dialog dirty. A new display-only property must be
        /// added here, or setting it will trigger the unsaved-changes prompt.
        /// </summary>
        private static readonly HashSet<string> statusProperties = new HashSet<string>
        {
            nameof(ShowStorageMenu), nameof(ShowImportMenu), nameof(StorageOpValue), nameof(StorageOpMax), nameof(StorageOpRunning),
            nameof(OperationMessage), nameof(LocalStatus), nameof(AllowEdit), nameof(ReleaseVersion), nameof(LatestVersion),
            nameof(IsNewerVersionAvailable), nameof(IsUpToDate), nameof(UpdateStatusMessage), nameof(Percentage), nameof(IsURIGood),
            nameof(IsURINotGood), nameof(UriTestResult), nameof(IsReadyForEdit), nameof(HasSaveFailed), nameof(HasErrors)
        };

        private SoftwareUpdater softwareUpdater;
        private Task checkTask;

        /// <summary>
        /// Used by the designer. Service is null here, so only the design-time sample values are
        /// set. The first TestURI call sees a null address and reports it as not well formed.
        /// </summary>
        public OptionsDialogViewModel()
        {
            Channels = new ObservableCollectionWithRangeAdd<ChannelFilter>();

            SubscribeEvents();

            TestURI();

            if (IsInDesignMode)
            {
                this.Settings = new UserSettingsModel();

                ReleaseVersion = "1.1";

                LatestVersion = "1.2";

                ServiceUri = "https:/asdfafdsfasd";
                
                IsUpToDate = true;

                IsNewerVersionAvailable = false;

                UpdateStatusMessage = "Checking...";

                MaxSiteQuestionCount = 6;

                MaxIdLabelLength = 8;

                MaxIdQuestionCount = 3;
            }
        }


        public OptionsDialogViewModel(SoftwareUpdater swUpdater, GasAnalyserManagerService service, ICurrentUser currentUser, IMessageBox msgs)
        {
            // The service and prompt must be stored before anything reads them; VerifyStorage and
            // LoadSettings below rely on the service argument.
            Channels = new ObservableCollectionWithRangeAdd<ChannelFilter>();

            confirmationPrompt = msgs;

            Channels = new ObservableCollectionWithRangeAdd<ChannelFilter>();

            SubscribeEvents();

            FTPHost = "";

            FTPUserId = "";

            FTPType = UploadServerType.Unsupported;

            Service = service;

            CurrentUser = currentUser;


            Settings = new UserSettingsModel();

            ShowStorageMenu = !service.OfflineMode;
            // Sync and Delete follow the store found on opening.
            LocalStatus = service.VerifyStorage(false);
            ShowImportMenu = true;
            Messenger.Default.Register<StorageProgressArgs>(this, MessengerTokens.StorageOperationUpdate, m => OnStorageProgress(m));

            // LoadSettings is not awaited. The continuation has no continuation options, so it
            // runs even when loading faults, which still attaches the handlers and raises
            // IsReadyForEdit.
            LoadSettings().ContinueWith(cw =>
            {
                
                // needUpdate is cleared so the initial SelectAll assignment only reflects the
                // loaded selections instead of overwriting them.
                needUpdate = false;
                foreach (var i in Channels)
                {
                    i.PropertyChanged += Ch_PropertyChanged;
                }
                SelectAll = Channels.All(ch => ch.Selected == true);
                needUpdate = true;
     
                // The dirty-tracking handler is attached only after loading, so the property sets
                // made while loading settings do not mark the dialog as changed. Nor do the status
                // properties that the address test, storage progress and the update check set.
                PropertyChanged += (sender, e) =>
                {
                    if (e.PropertyName != "IsDirty" && e.PropertyName != "CurrentTab" && !statusProperties.Contains(e.PropertyName))
                    {
                        IsDirty = true;
                    }
                };

                // Returns the assigned value, so the continuation is a Task<bool>; nothing reads
                // that result.
                return IsReadyForEdit = true;
            });

            softwareUpdater = swUpdater;

            ReleaseVersion = swUpdater.CurrentVersion;

            // Assigning ServiceUri runs its setter's test, and originalServiceUri keeps the
            // address that OnSave compares against.
            ServiceUri = originalServiceUri = service.ServerUrl;

            TestURI();

            // Runs synchronously, so the constructor returns only after the updater answers or
            // throws.
            CheckForUpdates();
        }

        /// <summary>
        /// Reacts to any property change on a channel, not only Selected, and recomputes SelectAll
        /// without touching the channels.
        /// </summary>
        private void Ch_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            needUpdate = false;
            SelectAll = Channels.All(ch => ch.Selected == true);
            needUpdate = true;
        }

        private bool isDirty;
        /// <summary>
        /// The setter raises no change notification. It is set by the dirty-tracking handler and
        /// cleared by CloseWindow when the user agrees to discard edits.
        /// </summary>
        public bool IsDirty
        {
            get { return isDirty; }
            private set
            {
                if (isDirty != value)
                {
                    isDirty = value;
                }
            }
        }


        /// <summary>
        /// The main window's event keeps a reference to this view model until UnsubscribeEvents
        /// removes the handler.
        /// </summary>
        public void SubscribeEvents()
        {
            if (this.MainWindowViewModel != null)
            {
                this.MainWindowViewModel.CanImportObjectEvent += MainWindowViewModel_CanImportObjectEvent;
            }
        }

        public void UnsubscribeEvents()
        {
            if (this.MainWindowViewModel != null)
            {
                this.MainWindowViewModel.CanImportObjectEvent -= MainWindowViewModel_CanImportObjectEvent;
            }
        }

        /// <summary>
        /// The main window raises this when importing becomes possible or impossible, so both
        /// import commands re-evaluate their predicates.
        /// </summary>
        private void MainWindowViewModel_CanImportObjectEvent(object sender, EventArgs e)
        {
            OpenImportDialog.RaiseCanExecuteChanged();
            OpenCsvDialog.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Also receives the finished message that SyncStorageToDB posts on the same token, which
        /// resets the progress display.
        /// </summary>
        private void OnStorageProgress(StorageProgressArgs m)
        {
            StorageOpRunning = m.OpRunning;
            StorageOpValue = m.Percentage;
            StorageOpMax = m.PercentageMax;
            OperationMessage = m.Message;
        }


        /// <summary>
        /// A plain field that raises no notification, so CheckForUpdates raises the command's
        /// can-execute by hand around the check.
        /// </summary>
        private bool isChecking;

        public RelayCommand CheckForUpdatesCommand
        {
            get
            {
                if (checkForUpdatesCommand == null)
                {
                    checkForUpdatesCommand = new RelayCommand(() => CheckForUpdates(), () => !isChecking);
                }

                return checkForUpdatesCommand;
            }
        }

        public RelayCommand InstallUpdateCommand
        {
            get => installUpdateCommand ?? (installUpdateCommand = new RelayCommand(() => InstallUpdate()));
        }


        /// <summary>
        /// Only downloads the update; installing is left to the user after closing the program. A
        /// failed download leaves the status message unchanged.
        /// </summary>
        private void InstallUpdate()
        {
            if (softwareUpdater.DownloadUpdate())
            {
                UpdateStatusMessage = "Download complete. Close GAMSoft before updating the software.";
            }
        }


        /// <summary>
        /// Needs a running WPF application, since Application.Current is dereferenced for both
        /// dispatcher calls. Any exception from the updater is sent to RecordException, and the
        /// status becomes "Could not check" with an unknown latest version. isChecking is cleared
        /// on both paths, so the command is re-enabled.
        /// </summary>
        private void CheckForUpdates()
        {
            UpdateStatusMessage = "Checking...";
            isChecking = true;
            Application.Current.Dispatcher.Invoke(() => CheckForUpdatesCommand.RaiseCanExecuteChanged());

            try
            {
                IsNewerVersionAvailable = softwareUpdater.CheckForUpdates();
                UpdateStatusMessage = IsNewerVersionAvailable
                                          ? "New version available"
                                          : "GAMSoft is up to date";
                LatestVersion = softwareUpdater.OnlineVersion;
            }
            catch (Exception e)
            {
                Messenger.Default.Send(e, MessengerTokens.RecordException);
                UpdateStatusMessage = "Could not check";
                LatestVersion = "Not known";
            }

            isChecking = false;
            Application.Current.Dispatcher.Invoke(() => CheckForUpdatesCommand.RaiseCanExecuteChanged());
        }


        /// <summary>
        /// Reads from the service in a fixed order: configuration, upload credentials, user
        /// settings, channels, then the current user. After the ConfigureAwait(false) on
        /// GetCurrentUser, the remaining code may run off the UI thread, so the Channels collection
        /// and email fields are filled through the dispatcher.
        /// </summary>
        private async Task LoadSettings()
        {
            serverWideConfiguration = await Service.GetAppConfigAsync();

            MaxIdLabelLength = serverWideConfiguration.MaxSamplePointIdLength;
            MaxIdQuestionCount = serverWideConfiguration.MaxQtyIdQuestions;
            MaxSiteQuestionCount = serverWideConfiguration.MaxQtySiteQuestions;
            TopLevelGroupPlural = serverWideConfiguration.TopLevelGroupCollectionName;
            TopLevelGroupSingular = serverWideConfiguration.TopLevelGroupName;
            SecondLevelGroupPlural = serverWideConfiguration.SecondLevelGroupCollectionName;
            SecondLevelGroupSingular = serverWideConfiguration.SecondLevelGroupName;
            GoodGPSDistanceMetres = (int)serverWideConfiguration.GoodGPSDistanceMetres;

            var credentials = await Service.GetCredentialsAsync();
            // With no stored credentials, the upload fields are reset to empty values and the
            // Unsupported type.
            if (credentials != null)
            {
                FTPUserId = credentials.UserId;
                FTPHost = credentials.Host;
                FTPType = credentials.Type;
                FTPPassword = credentials.Password;
            }
            else
            {
                FTPUserId = "";
                FTPHost = "";
                FTPType = UploadServerType.Unsupported;
                FTPPassword = "";
            }

            var us = await Service.GetUserSettingsAsync();
            // First() throws InvalidOperationException if the service returns no user settings.
            var user = us.First();
            var channels = await Service.GetChannelsAsync();
            var userData = await Service.GetCurrentUser().ConfigureAwait(false);
            UserGroup role = null;
            if (userData != null) role = userData.Role;
            // Editing is granted only to the two administrator groups. A missing user or role
            // leaves AllowEdit false.
            if (role?.GroupName == SystemAdministrators || role?.GroupName == ConfigurationAdministrators)
            {
                AllowEdit = true;
            }

            this.Settings.LoadSettings(user);

            // Combines every channel with the saved selection from the user settings to build the
            // filter list.
            var cfc = new ChannelFilterCollection(channels, this.Settings.GetSettings().SelectedReadingChannels);

            // When no email credentials are stored, an empty EmailCredentials object is used, so
            // each field takes that type's defaults.
            var email = await Service.GetUserEmailAsync() ?? new EmailCredentials();

            Application.Current.Dispatcher.Invoke(() =>
            {
                Channels.AddRange(cfc);

                EmailUser = email.UserId;
                EmailAddress = email.EmailAddress;
                EmailPassword = email.Password;
                EmailPort = email.Port;
                EmailSMTP = email.SMTPServer;
                UseSSL = email.UseSSL;
            });
        }

        /// <summary>
        /// The two paths are exclusive. When the address changed, only the reconnection is handled
        /// and none of the other edits are saved. Otherwise the configuration, credentials and user
        /// settings are saved and broadcast.
        /// </summary>
        async Task OnSave()
        {
            HasSaveFailed = false;
            try
            {
                // Set before any close message is sent, so OnClosing does not prompt about the
                // edits being saved.
                isForceClose = true;
                IsReadyForEdit = false;

                if (originalServiceUri != ServiceUri)
                {
                    Service.ServerUrl = ServiceUri;
                    Service.InitialiseHttp(ServiceUri);
                    // On FailedToConnectToService, HasSaveFailed records the failure, but the
                    // address is still saved and the close message still sent.
                    var si = await Service.Initialise();
                    if (si.Status == ServerStatus.FailedToConnectToService)
                    {
                        IsReadyForEdit = true;
                        HasSaveFailed = true;
                    }

                    Service.SaveServerUrl(ServiceUri);

                    Messenger.Default.Send("", MessengerTokens.ServerConnectionChanged);

                    Messenger.Default.Send(true, MessengerTokens.CloseOptionsDialog);

                }
                else
                {

                    // Trim() throws NullReferenceException if a group name is null. The catch
                    // below then turns that into a failed save.
                    serverWideConfiguration.GoodGPSDistanceMetres = goodGPSDistanceMetres;
                    serverWideConfiguration.MaxQtySiteQuestions = maxSiteQuestionCount;
                    serverWideConfiguration.MaxQtyIdQuestions = MaxIdQuestionCount;
                    serverWideConfiguration.MaxSamplePointIdLength = MaxIdLabelLength;
                    serverWideConfiguration.SecondLevelGroupCollectionName = secondLevelGroupPlural.Trim();
                    serverWideConfiguration.SecondLevelGroupName = secondLevelGroupSingular.Trim();

                    serverWideConfiguration.TopLevelGroupCollectionName = topLevelGroupPlural.Trim();
                    serverWideConfiguration.TopLevelGroupName = topLevelGroupSingular.Trim();

                    var result = await Service.SaveAppConfigAsync(serverWideConfiguration);

                    //  If the app config save was successfull and the app config is being saved this SLG needs to know this 
                    if (result > 0)
                    {
                        Messenger.Default.Send(new ApplicationConfigurationChangedMessage(serverWideConfiguration));
                    }

                    // Selected channel ids are stored as one comma-separated string; for example,
                    // ids 3, 7 and 12 become "3,7,12".
                    var selectedChannels = Channels.Where(x => x.Selected).Select(x => x.Id).ToList();

                    this.Settings.SaveChannelFilters(String.Join(",", selectedChannels));

                    var us = this.Settings.GetSettings();

                    var uc = new UploadCredentials()
                    {
                        Host = FTPHost,
                        Type = FTPType,
                        UserId = FTPUserId
                    };

                    // A password that was never set is stored as an empty string rather than null.
                    uc.Password = FTPPassword == null ? string.Empty : FTPPassword;
                    await Service.SetCredentialsAsync(uc);

                    await Service.UpdateUserSettingsAsync(us);

                    var em = new EmailCredentials()
                    {
                        EmailAddress = EmailAddress,
                        SMTPServer = EmailSMTP,
                        Port = EmailPort,
                        UserId = EmailUser,
                        UseSSL = UseSSL
                    };

                    em.Password = EmailPassword == null ? string.Empty : EmailPassword;

                    await Service.UpdateUserEmailAsync(em);

                    // The open screens read the settings where the sign-in put them, and their units from the converter.
                    MainWindowViewModel.TopLevelGroups.Config.UserSettings = us;
                    // Other views re-read units and formats from these broadcasts after the
                    // converter has been updated with the new settings.
                    UoMConverter.ApplySettings(us);
                    Messenger.Default.Send(us, MessengerTokens.UserSettingsChanged);
                    Messenger.Default.Send(us, MessengerTokens.UoMFormatChanged);
                    Messenger.Default.Send(new GPSLocationOrPostionMessage());
                    Messenger.Default.Send(new GPSLocationMessage());

                    // Closing is requested only after every save call has returned without
                    // throwing.
                    Messenger.Default.Send(true, MessengerTokens.CloseOptionsDialog);
                    HasSaveFailed = false;
                }
            }
            catch (Exception)
            {
                HasSaveFailed = true;
                // The dialog stays open with the edits, so closing it asks about them again.
                isForceClose = false;
                return;
            }
            finally
            {
                // Runs on both the success and failure paths, including after the return in the
                // catch.
                IsReadyForEdit = true;
            }
        }


        void OnCancel()
        {
            // Asks about unsaved edits first. On agreement, isForceClose stops OnClosing from
            // asking a second time.
            if (CloseWindow())
            {
                isForceClose = true;

                Messenger.Default.Send(true, MessengerTokens.CloseOptionsDialog);
                UnsubscribeEvents();
            }
        }


        public RelayCommand<CancelEventArgs> Closing
        {
            get { return _closing ??= new RelayCommand<CancelEventArgs>(OnClosing); }
        }

        /// <summary>
        /// Bound to the window's Closing event. Setting Cancel to true keeps the window open with
        /// the edits intact.
        /// </summary>
        void OnClosing(CancelEventArgs e)
        {
            if (isForceClose)
            {
                e.Cancel = false;
            }
            else
            {
                if (!CloseWindow())
                {
                    e.Cancel = true;
                }
            }
        }

        bool CloseWindow()
        {
            // The dialog counts as changed when this view model or its Settings model is dirty.
            // Clean state closes without a prompt.
            if (IsDirty == false && (Settings == null || Settings.IsDirty == false))
            {
                return true;
            }

            // The default button is No, so pressing Enter keeps the dialog open.
            var result = MessageBox.Show(Properties.Resources.UnsavedOptionsMessage,
                                         Properties.Resources.ExitOptionsTitleLabel,
                                         MessageBoxButton.YesNo,
                                         MessageBoxImage.Warning, MessageBoxResult.No);
            if (result == MessageBoxResult.Yes)
            {
                // Both flags are cleared so a later closing check does not prompt again.
                IsDirty = false;
                this.Settings.IsDirty = false;
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Clears the result and disables saving by resetting IsURIGood before any check. A string
        /// that is not an absolute URI, such as "abc", fails at once with "Uri is not well formed".
        /// Any other address is probed on a thread-pool thread.
        /// </summary>
        private void TestURI()
        {
            UriTestResult = "";
            IsReadyForEdit = false;
            IsURINotGood = IsURIGood = false;
            SaveCommand.RaiseCanExecuteChanged();
            if (Uri.IsWellFormedUriString(serviceUri, UriKind.Absolute) == false)
            {
                UriTestResult = "Uri is not well formed";
                IsURINotGood = true;
                IsReadyForEdit = true;
                SaveCommand.RaiseCanExecuteChanged();
                return;
            }

            Task.Run(() =>
                    {
                        try
                        {
                            // A separate service instance is built for the probe, so the dialog's
                            // own Service keeps its current address until a save.
                            var svc = new GasAnalyserManagerService(new Settings { ServerUrl = serviceUri });
                            // Only the program's own service answers the data and reading messages.
                            Messenger.Default.Unregister(svc);
                            var t = svc.Initialise();
                            // Wait blocks the pool thread until the probe finishes. A failure
                            // inside it surfaces as an exception caught below and reported as a
                            // failed connection.
                            t.Wait();
                            if (t.Result.Status == ServerStatus.FailedToConnectToService)
                            {
                                UriTestResult = "Failed to connect to service";
                                IsURINotGood = true;
                            }
                            else
                            {
                                IsURINotGood = false;
                                IsURIGood = true;
                            }
                        }
                        catch (Exception)
                        {
                            UriTestResult = "Failed to connect to service";
                            IsURINotGood = true;
                        }
                    })
                .ContinueWith(i =>
                {
                    IsReadyForEdit = true;
                    Application.Current.Dispatcher.Invoke(()=>SaveCommand.RaiseCanExecuteChanged());
                });
        }
    }
}
