/*
 * Backs a dialog where the user tests a server address and then saves it, switches to offline
 * mode, or cancels. Changing the address or the offline toggle resets the status to Idle, and each
 * status change re-checks whether saving is enabled. A connection test pings the address, maps the
 * returned status to guide text, checks local storage when the service could not be reached, and
 * broadcasts the status. Save, offline and cancel each send a close-dialog message carrying true
 * or false, and save and offline also announce that the server connection changed.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Models;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.ViewModels
{
    public class ServerConnectionDialogViewModel : ViewModelBase
    {
        /// <summary>
        /// Receives exceptions from connection tests that are started and not awaited. The test
        /// command reads this property each time it runs, so replacing the handler affects tests
        /// started afterwards.
        /// </summary>
        public IErrorHandler Handler { get; set; }

        private string serverUrl;
        private bool showOfflineOptions;
        private ServerStatus serviceStatus;
        private StoreStatus storageStatus;
        private string serviceGuide;

        public string ServerUrl
        {
            get => serverUrl; set
            {
                Set(() => ServerUrl, ref serverUrl, value);
                // Idle makes any earlier test result stale. CanSave rejects Idle, so saving stays
                // disabled until a new test has passed for this exact address.
                ServiceStatus = ServerStatus.Idle;
            }
        }
        public bool ShowOfflineOptions
        {
            get => showOfflineOptions; set
            {
                Set(() => ShowOfflineOptions, ref showOfflineOptions, value);
                // Toggling the offline options also throws away the last test result, for the same
                // reason as changing the address.
                ServiceStatus = ServerStatus.Idle;
            }
        }
        public ServerStatus ServiceStatus
        {
            get => serviceStatus; set
            {
                Set(() => ServiceStatus, ref serviceStatus, value);
                // The null check is needed because the constructor sets ServerUrl, and through it
                // this property, before any view has asked for the save command.
                _saveConfigCommand?.RaiseCanExecuteChanged();
            }
        }
        public StoreStatus StorageStatus
        {
            get => storageStatus; set
            {
                Set(() => StorageStatus, ref storageStatus, value);
                // The offline command is enabled only while storage is ValidLocalStorage, so every
                // storage change must make it query that condition again.
                _goOfflineCommand?.RaiseCanExecuteChanged();
            }
        }

        public string ServiceGuide { get => serviceGuide; set => Set(() => ServiceGuide, ref serviceGuide, value); }

        private RelayCommand _testConnectionCommand = null;
        private RelayCommand _goOfflineCommand = null;
        private RelayCommand _saveConfigCommand = null;
        private RelayCommand _cancelCommand = null;

        public ICommand TestConnectionCommand
        {
            get
            {
                if (_testConnectionCommand == null)
                {
                    // RelayCommand takes a synchronous action, so the test task is started without
                    // awaiting it, and its errors are routed to Handler. The command has no
                    // can-execute check, so it is always enabled.
                    _testConnectionCommand = new RelayCommand(() => TaskUtilities.FireAndForgetSafeAsync(TestConnection(), Handler));
                }
                return _testConnectionCommand;
            }
        }
        public ICommand GoOfflineCommand
        {
            get
            {
                if (_goOfflineCommand == null)
                {
                    _goOfflineCommand = new RelayCommand(() => GoOffline(),
                        () => StorageStatus == StoreStatus.ValidLocalStorage);
                }
                return _goOfflineCommand;
            }
        }
        public ICommand SaveConfigCommand
        {
            get
            {
                if (_saveConfigCommand == null)
                {
                    _saveConfigCommand = new RelayCommand(SaveServiceConnection, CanSave);
                }
                return _saveConfigCommand;
            }
        }
        public ICommand CancelCommand
        {
            get
            {
                if (_cancelCommand == null)
                {
                    _cancelCommand = new RelayCommand(() => Cancel());
                }
                return _cancelCommand;
            }
        }

        private GasAnalyserManagerService service;

        public ServerConnectionDialogViewModel(GasAnalyserManagerService s)
        {
            Handler = new ServiceErrorHandler();
            service = s;

            // Assigning through the property also resets ServiceStatus to Idle before the
            // initial test runs.
            ServerUrl = service.GetServerUrl();

            // TestConnection runs synchronously up to its first await. Unless the ping completes
            // at once, the status is already Connecting when the constructor returns.
            TaskUtilities.FireAndForgetSafeAsync(TestConnection(), Handler);
        }

        private async Task TestConnection()
        {
            // Connecting is not a saveable status, so saving is disabled while the ping is
            // pending.
            ServiceStatus = ServerStatus.Connecting;
            ServiceGuide = Properties.Resources.Connecting;

            var status = await service.Ping(ServerUrl);
            // The status must be stored before SetServiceGuide runs, because that method switches
            // on ServiceStatus rather than on the local result.
            ServiceStatus = status;

            SetServiceGuide();

            // Listeners on the OperationalStatusChanged token receive the raw ping result, with an
            // empty notification text.
            Messenger.Default.Send(new NotificationMessage<ServerStatus>(status, ""), MessengerTokens.OperationalStatusChanged);
        }

        private void SaveServiceConnection()
        {
            // The address is saved as it is now. Any edit since the last test would have reset the
            // status to Idle, which blocks saving.
            service.SaveServerUrl(ServerUrl);

            // True tells the dialog's owner that it closed after a change. Cancel sends false
            // instead.
            Messenger.Default.Send(new NotificationMessage<bool>(true, ""), MessengerTokens.CloseServerConnectionDialog);
            Messenger.Default.Send("", MessengerTokens.ServerConnectionChanged);
        }

        private void GoOffline()
        {
            service.GoOffline();

            Messenger.Default.Send(new NotificationMessage<bool>(true, ""), MessengerTokens.CloseServerConnectionDialog);
            Messenger.Default.Send("", MessengerTokens.ServerConnectionChanged);
        }
        private void Cancel()
        {
            // Only the close message is sent, so no ServerConnectionChanged notification follows a
            // cancel.
            Messenger.Default.Send(new NotificationMessage<bool>(false, ""), MessengerTokens.CloseServerConnectionDialog);
        }

        private void SetServiceGuide()
        {
            switch (ServiceStatus)
            {
                case ServerStatus.Idle:
                    ServiceGuide = "";
                    break;
                case ServerStatus.Connecting:
                    ServiceGuide = Properties.Resources.Connecting;
                    break;
                case ServerStatus.FailedToConnectToService:
                    ServiceGuide = Properties.Resources.FailedToConnectToService;
                    // Searching is set first so that bound views see a pending state before the
                    // synchronous check runs. Storage is verified only for this status, so other
                    // results keep whatever StorageStatus was set earlier.
                    StorageStatus = StoreStatus.Searching;
                    StorageStatus = service.VerifyStorage(false);
                    break;
                case ServerStatus.DatabaseConnectionError:
                    ServiceGuide = Properties.Resources.DatabaseConnectionError;
                    break;
                case ServerStatus.NoDatabaseSpecified:
                    ServiceGuide = Properties.Resources.NoDatabaseSpecified;
                    break;
                case ServerStatus.ConnectionSpecified:
                    ServiceGuide = Properties.Resources.ConnectionSpecified;
                    break;
                case ServerStatus.ConnectionIsGood:
                    ServiceGuide = Properties.Resources.ConnectionIsGood;
                    break;
                case ServerStatus.DatabaseIsEmpty:
                    ServiceGuide = Properties.Resources.DatabaseIsEmpty;
                    break;
                case ServerStatus.SchemaIsOutOfDate:
                    ServiceGuide = Properties.Resources.SchemaIsOutOfDate;
                    break;
                case ServerStatus.DatabaseInitialisedAndEmpty:
                    ServiceGuide = Properties.Resources.DatabaseInitializedAndEmpty;
                    break;
                case ServerStatus.DatabaseInitialisedAndConfigured:
                    ServiceGuide = Properties.Resources.DatabaseInitializedAndConfigured;
                    break;
                case ServerStatus.ConfigurationError:
                    ServiceGuide = Properties.Resources.ConfigurationError;
                    break;
                case ServerStatus.OtherError:
                    ServiceGuide = Properties.Resources.OtherError;
                    break;
                // DatabaseIsInitializing and any unlisted status leave the guide untouched. After
                // a test, that means the Connecting text stays visible.
                case ServerStatus.DatabaseIsInitializing:
                default:
                    break;
            }
        }

        /// <summary>
        /// Save is allowed only when the service answered and the database can be used or set up;
        /// Idle, Connecting and error statuses all block it.
        /// </summary>
        private bool CanSave()
        {
            switch (ServiceStatus)
            {
                // Suppose a ping returns SchemaIsOutOfDate: it matches this list, so saving is
                // enabled. FailedToConnectToService falls to the default case and keeps saving
                // disabled.
                case ServerStatus.ConnectionSpecified:
                case ServerStatus.ConnectionIsGood:
                case ServerStatus.DatabaseIsEmpty:
                case ServerStatus.SchemaIsOutOfDate:
                case ServerStatus.DatabaseInitialisedAndEmpty:
                case ServerStatus.DatabaseInitialisedAndConfigured:
                    return true;
                default:
                    return false;
            }
        }
    }
}
