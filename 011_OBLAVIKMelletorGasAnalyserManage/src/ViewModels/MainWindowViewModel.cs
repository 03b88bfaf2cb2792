using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using OBLAVIK.Instruments.Communications.Data;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Models;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Properties;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Services;
using System;
using System.Windows;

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
        private bool windowEnabled = true;
        private string currentTab;
        private object currentTreeItem;
        private bool isImportDialogOpen;

        public MainWindowViewModel(GasAnalyserManagerService gam, Settings settings, ICurrentUser currentUser, ConnectedInstrumentsService service, UsersDialogViewModel usersDialogViewModel)
        {
            this.gam = gam;
            this.currentUser = currentUser;
            Service = service;
            // Once connected, the users view model loads the signed-in user's data, or asks for a
            // log-in when the service knows no current user.
            Messenger.Default.Register<string>(this, MessengerTokens.ServerConnectionChanged, i =>
                Messenger.Default.Send((settings.UseWin, false), MessengerTokens.UserAuthenticated));
            // After the log-in the user's configuration comes with the request to load the sites.
            Messenger.Default.Register<LevelConfig>(this, MessengerTokens.LoadTree, async config =>
            {
                TopLevelGroups = new TopLevelGroupModelList(await gam.GetSitesAsync() ?? new Data.TopLevelGroupList(), config);
                RaisePropertyChanged(nameof(TopLevelGroups));
                Messenger.Default.Send(new NewSitesAndGroupListAvailable(TopLevelGroups));
            });
            // Sent once the main window has registered for it, that is after its constructor.
            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                Messenger.Default.Send(new NotificationMessage<string>("", ""), MessengerTokens.OpenServerConnectionDialog)));
        }

        public string ApplicationTitle => Resources.AppTitle;

        public IErrorHandler Handler { get; } = new MainVMErrorHandler();

        public ConnectedInstrumentsService Service { get; }

        public TopLevelGroupModelList TopLevelGroups { get; set; } = new TopLevelGroupModelList { Config = new LevelConfig() };

        public InstrumentConfiguration InstrumentConfiguration { get; set; }

        public event EventHandler CanImportObjectEvent;

        public object CurrentTreeItem
        {
            get => currentTreeItem;
            set { Set(ref currentTreeItem, value); CanImportObjectEvent?.Invoke(this, EventArgs.Empty); }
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
        /// Asks the editors holding unsaved ID changes to save them (they save through their own
        /// messages); the caller may then go on.
        /// </summary>
        public bool CheckUnsavedDataAndSaveIt()
        {
            Messenger.Default.Send("", MessengerTokens.CheckSPToSave);
            return true;
        }
    }
}
