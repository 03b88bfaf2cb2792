using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using OBLAVIK.Instruments.Communications.Data;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Models;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Properties;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Services;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows.Data;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.ViewModels
{
    /// <summary>
    /// The main window's view model: it starts the sign-in (server connection, then the user's
    /// log-in) and holds what the other view models share: the sites tree and its configuration,
    /// the selected tree item, the connected instruments and the last instrument configuration read.
    /// </summary>
    public class MainWindowViewModel : ViewModelBase
    {
        private readonly GasAnalyserManagerService gam;
        private readonly ICurrentUser currentUser;
        private readonly Settings settings;
        private bool windowEnabled = true;
        private string currentTab;
        private object currentTreeItem;
        private bool isImportDialogOpen;

        public MainWindowViewModel(GasAnalyserManagerService gam, Settings settings, ICurrentUser currentUser, ConnectedInstrumentsService service, UsersDialogViewModel usersDialogViewModel)
        {
            this.gam = gam;
            this.currentUser = currentUser;
            this.settings = settings;
            Service = service;
            GasMixes = new GasMixModels(gam);
            // The handlers use only this object's fields: the messenger holds a handler by its
            // target, and this view model lives as long as the application.
            // Once connected, the users view model loads the signed-in user's data, or asks for a
            // log-in when the service knows no current user.
            Messenger.Default.Register<string>(this, MessengerTokens.ServerConnectionChanged, i => OnServerConnectionChanged());
            // After the log-in the user's configuration comes with the request to load the sites.
            Messenger.Default.Register<LevelConfig>(this, MessengerTokens.LoadTree, config => OnLoadTree(config).FireAndForgetSafeAsync(Handler));
            Messenger.Default.Register<NotificationMessage<ServerStatus>>(this, MessengerTokens.OperationalStatusChanged, OnOperationalStatusChanged);
            Messenger.Default.Register<string>(this, MessengerTokens.CheckUnsaved, i => OnCheckUnsaved());
            // After an offline store's sync the sites are loaded again, as Refresh Data loads them.
            Messenger.Default.Register<string>(this, MessengerTokens.OfflineSyncComplete, i => OnServerConnectionChanged());
            // Sent once the main window has registered for it, that is after its constructor
            // (posted to the UI thread's queue).
            SynchronizationContext.Current?.Post(s =>
                Messenger.Default.Send(new NotificationMessage<string>("", ""), MessengerTokens.OpenServerConnectionDialog), null);
        }

        private void OnServerConnectionChanged()
        {
            LastConnectionTime = DateTime.Now;
            BlockingErrorOccured = false;
            Messenger.Default.Send((settings.UseWin, false), MessengerTokens.UserAuthenticated);
        }

        private async System.Threading.Tasks.Task OnLoadTree(LevelConfig config)
        {
            IsLoadingConfig = true;
            try
            {
                TopLevelGroups = new TopLevelGroupModelList(await gam.GetSitesAsync() ?? new Data.TopLevelGroupList(), config);
                RaisePropertyChanged(nameof(TopLevelGroups));
                // A filter typed before the load applies to the new list too.
                if (filterText != null) FilterText = filterText;
                RaisePropertyChanged(nameof(Header));
                RaisePropertyChanged(nameof(FilterLegend));
                RaisePropertyChanged(nameof(Account));
                RaisePropertyChanged(nameof(AccountDetails));
                RaisePropertyChanged(nameof(ShowReadings));
                Messenger.Default.Send(new NewSitesAndGroupListAvailable(TopLevelGroups));
                // The sites' models exist now: they take the signed-in user's permissions too.
                if (currentUser.User?.Role != null)
                    Messenger.Default.Send((currentUser.User.UserId, currentUser.User.Role.UserPermissions), MessengerTokens.UpdatePermissions);
            }
            finally
            {
                IsLoadingConfig = false;
            }
        }

        /// <summary>
        /// A failed service call shows in the logs and, until the next connection, in the error popup.
        /// </summary>
        private void OnOperationalStatusChanged(NotificationMessage<ServerStatus> status)
        {
            LastConnectionTime = DateTime.Now;
            var line = $"{LastConnectionTime:G} {status.Content} {status.Notification}".TrimEnd();
            OnUiThread(() => ScreenLogs.Add(line));
            ErrorMessage = status.Content == ServerStatus.FailedToConnectToService ? Resources.FailedToConnectToService : null;
            BlockingErrorOccured = ErrorMessage != null;
        }

        public string ApplicationTitle => Resources.AppTitle;

        public IErrorHandler Handler { get; } = new MainVMErrorHandler();

        #region What the main window binds

        // File menu. Each command opens the screen or view model that exists for it.
        public RelayCommand ShowTlgDBCommand => new RelayCommand(() => Messenger.Default.Send("SitesTab", MessengerTokens.ChangeSelectedTab));
        public RelayCommand ShowSiteOptionsCommand => new RelayCommand(() => CurrentSite?.OnEditLevel());
        public RelayCommand ShowGroupOptionsCommand => new RelayCommand(() => { if (CurrentGroup != null) CurrentGroup.EditorEnabled = true; });
        public RelayCommand ShowSamplePointCommand => ShowTlgDBCommand;
        public RelayCommand ShowGasMixCommand => new RelayCommand(() =>
        {
            Messenger.Default.Send("GasMixesTab", MessengerTokens.ChangeSelectedTab);
            GasMixes.LoadAsync().FireAndForgetSafeAsync(Handler);
        });
        public RelayCommand ManageUsersCommand => new RelayCommand(() => Messenger.Default.Send("", MessengerTokens.OpenUsersDialog));
        public RelayCommand ShowOptionsCommand => new RelayCommand(() => Messenger.Default.Send("", MessengerTokens.OpenOptionsDialog));
        public RelayCommand ShowManageCsvTemplates => new RelayCommand(() => Messenger.Default.Send("CSVExportFormatTab", MessengerTokens.ChangeSelectedTab));

        // Toolbar: Save Config saves the selected group's unsaved IDs; Refresh Data signs in again,
        // which reloads the user's data and the sites.
        public RelayCommand ForceConfigSaveCommand => new RelayCommand(() => CheckUnsavedDataAndSaveIt());
        public RelayCommand RefreshConfigCommand => new RelayCommand(OnServerConnectionChanged);
        public bool IsSaveAbleOperation => CurrentGroup != null;

        // Autosave: an unsaved change (CheckUnsaved) starts a countdown shown beside the Autosave
        // button, at whose end the unsaved IDs are saved; the button turns autosave off and on.
        private const int AutoSaveSeconds = 30;
        private readonly SynchronizationContext uiContext = SynchronizationContext.Current;
        private Timer autoSaveTimer;
        private bool autosave = true;

        public RelayCommand AutosaveConfigCommand => new RelayCommand(() =>
        {
            autosave = !autosave;
            if (!autosave) StopAutoSave();
        });

        private bool isBeingAlertedToUnsavedData;
        public bool IsBeingAlertedToUnsavedData
        {
            get => isBeingAlertedToUnsavedData;
            set => Set(ref isBeingAlertedToUnsavedData, value);
        }

        private int remainingAutoSaveConfigTime;
        public int RemainingAutoSaveConfigTime
        {
            get => remainingAutoSaveConfigTime;
            set => Set(ref remainingAutoSaveConfigTime, value);
        }

        private void OnCheckUnsaved()
        {
            if (!autosave || IsBeingAlertedToUnsavedData) return;
            RemainingAutoSaveConfigTime = AutoSaveSeconds;
            IsBeingAlertedToUnsavedData = true;
            autoSaveTimer = new Timer(_ => OnUiThread(OnAutoSaveTick), null, 1000, 1000);
        }

        private void OnAutoSaveTick()
        {
            if (!IsBeingAlertedToUnsavedData || --RemainingAutoSaveConfigTime > 0) return;
            StopAutoSave();
            CheckUnsavedDataAndSaveIt();
        }

        private void StopAutoSave()
        {
            autoSaveTimer?.Dispose();
            IsBeingAlertedToUnsavedData = false;
        }

        private void OnUiThread(Action action)
        {
            if (uiContext == null) action(); else uiContext.Post(_ => action(), null);
        }

        /// <summary>The bump gas mixes, loaded by ShowGasMixCommand for their editor.</summary>
        public GasMixModels GasMixes { get; }

        // The sites tab: its header and the tree's filter, "site/group" (each part matches a name).
        public string Header => TopLevelGroups.Config?.Settings?.TopLevelGroupCollectionName;
        public string FilterLegend => TopLevelGroups.Config?.Settings == null ? null : $"{TopLevelGroups.Config.Settings.TopLevelGroupName}/{TopLevelGroups.Config.Settings.SecondLevelGroupName}";

        private string filterText;
        public string FilterText
        {
            get => filterText;
            set
            {
                Set(ref filterText, value);
                var parts = (value ?? "").Split('/');
                CollectionViewSource.GetDefaultView(TopLevelGroups).Filter = o => ((TopLevelGroupModel)o).FilterNode(parts[0], parts.ElementAtOrDefault(1));
            }
        }

        // The selected tree item as a site or as a group.
        public TopLevelGroupModel CurrentSite => CurrentTreeItem as TopLevelGroupModel;
        public SecondLevelGroupModel CurrentGroup => CurrentTreeItem as SecondLevelGroupModel;

        // The signed-in user: Manage Users shows to those who may see the user list.
        public ICurrentUser Account => currentUser;
        public string AccountDetails => currentUser.User == null ? null : $"{currentUser.User.FirstName} {currentUser.User.LastName} ({currentUser.User.LoginName})";
        public bool ShowReadings => currentUser.User != null;

        /// <summary>The readings tab's view model.</summary>
        public ReadingSearchVM ReadingVM => (ReadingSearchVM)App.ServiceProvider.GetService(typeof(ReadingSearchVM));

        // Status: the service's operational status changes, the last connection, the sites loading.
        public ObservableCollection<string> ScreenLogs { get; } = new ObservableCollection<string>();

        private DateTime? lastConnectionTime;
        public DateTime? LastConnectionTime
        {
            get => lastConnectionTime;
            set => Set(ref lastConnectionTime, value);
        }

        private bool isLoadingConfig;
        public bool IsLoadingConfig
        {
            get => isLoadingConfig;
            set => Set(ref isLoadingConfig, value);
        }

        private bool blockingErrorOccured;
        public bool BlockingErrorOccured
        {
            get => blockingErrorOccured;
            set => Set(ref blockingErrorOccured, value);
        }

        private string errorMessage;
        public string ErrorMessage
        {
            get => errorMessage;
            set => Set(ref errorMessage, value);
        }
        #endregion

        public ConnectedInstrumentsService Service { get; }

        public TopLevelGroupModelList TopLevelGroups { get; set; } = new TopLevelGroupModelList { Config = new LevelConfig() };

        public InstrumentConfiguration InstrumentConfiguration { get; set; }

        public event EventHandler CanImportObjectEvent;

        public object CurrentTreeItem
        {
            get => currentTreeItem;
            set
            {
                Set(ref currentTreeItem, value);
                RaisePropertyChanged(nameof(CurrentSite));
                RaisePropertyChanged(nameof(CurrentGroup));
                RaisePropertyChanged(nameof(IsSaveAbleOperation));
                CanImportObjectEvent?.Invoke(this, EventArgs.Empty);
            }
        }

        public bool WindowEnabled
        {
            get => windowEnabled;
            set => Set(ref windowEnabled, value);
        }

        public string CurrentTab
        {
            get => currentTab;
            set => Set(ref currentTab, value);
        }

        public bool IsImportDialogOpen => isImportDialogOpen;

        public void SetImportDialogOpenProperty(bool open)
        {
            isImportDialogOpen = open;
            RaisePropertyChanged(nameof(IsImportDialogOpen));
            CanImportObjectEvent?.Invoke(this, EventArgs.Empty);
        }

        public ICurrentUser GetCurrentUser() => currentUser.User == null ? null : currentUser;

        public GasAnalyserManagerService GetGamServices() => gam;

        /// <summary>
        /// Saves the selected group's unsaved IDs through the group's own Save; the caller may then
        /// go on.
        /// </summary>
        public bool CheckUnsavedDataAndSaveIt()
        {
            if (CurrentGroup?.SaveCommand.CanExecute(null) == true) CurrentGroup.SaveCommand.Execute(null);
            return true;
        }
    }
}
