/*
 * Drives the user-management dialog: a UserAuthenticated message makes it fetch the signed-in
 * user, set the add, edit and delete permissions, load user groups and accounts into UserAccounts,
 * and send the configuration needed to build the tree. Editing follows a fixed order: a command
 * opens the editor on SelectedAccount and disables the list, then a SaveUserToDB or CancelUserEdit
 * message closes it again. Saving an existing account whose role holds ApproveUser waits for a
 * PasswordCheckComplete message before writing, and deletion waits for DeleteUserConfirmed. After
 * each change the three commands are told to re-check their enable rules.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Models;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Properties;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Services;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using OBLAVIK.Melletor.MeasurementConversion;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.ViewModels
{
    public class UsersDialogViewModel : ViewModelBase
    {
        /// <summary>
        /// Shown to the user by SaveUserOnCloseWindow, both to ask about unsaved changes and to
        /// report an account that cannot be saved.
        /// </summary>
        private readonly IMessageBox confirmationPrompt;

        #region Properties

        /// <summary>
        /// The setter raises no change notification, so code that swaps in a new collection
        /// (SortUserAccounts) must call RaisePropertyChanged("UserAccounts") itself.
        /// </summary>
        public ObservableCollection<UserAccountModel> UserAccounts { get; set; }
        /// <summary>
        /// Filled from the service during authentication and handed to every UserAccountModel built
        /// here, including new ones.
        /// </summary>
        public List<UserGroup> UserGroups { get; set; }

        private UserAccountModel _selectedAccount;
        private bool _noLogin;
        private bool _isAD;

        public bool NoLogin
        {
            get => _noLogin;
            set => Set(ref _noLogin, value);
        }

        public bool IsAD
        {
            get => _isAD;
            set => Set(ref _isAD, value);

        }

        /// <summary>
        /// Handed to FireAndForgetSafeAsync when the authentication handler is started, because
        /// that handler is not awaited.
        /// </summary>
        public IErrorHandler Handler { get; set; }

        private readonly ICurrentUser currentUser;
        /// <summary>
        /// The service behind every read, save, registration and delete call in this class.
        /// </summary>
        private GasAnalyserManagerService gam = null;

        public UserAccountModel SelectedAccount
        {
            get => _selectedAccount;
            set
            {
                // The setup below runs only for a non-null account, but the commands are
                // re-checked either way because their predicates depend on the selection.
                Set(ref _selectedAccount, value);
                if (value != null)
                {
                    value.FocusName = true;
                    _selectedAccount.NotCurrentUser = _selectedAccount.UserCanChangeGroup();
                    _selectedAccount.LoadCurrentData();
                    // Cleared last, after LoadCurrentData, so a freshly selected account starts
                    // with no pending changes for SaveUserOnCloseWindow to prompt about.
                    _selectedAccount.IsDirty = false;
                }

                DeleteUser.RaiseCanExecuteChanged();
                EditUser.RaiseCanExecuteChanged();
            }
        }

        private bool _userListEnabled;
        public bool UserListEnabled
        {
            get => _userListEnabled;
            set => Set(ref _userListEnabled, value);
        }

        private bool canAddUser;
        public bool CanAddUser
        {
            get => canAddUser;
            set => Set(ref canAddUser, value);
        }

        private RelayCommand _deleteUserCommand;
        /// <summary>
        /// Clicking only asks for confirmation. It is enabled only with delete permission, an
        /// enabled list and a selection, so it is unavailable while an editor has disabled the
        /// list.
        /// </summary>
        public RelayCommand DeleteUser =>
            _deleteUserCommand ?? (_deleteUserCommand = new RelayCommand(
                () => OnDeleteUser(),
                () => CanDeleteUser && UserListEnabled && SelectedAccount != null));

        private bool canDeleteUser;
        public bool CanDeleteUser
        {
            get => canDeleteUser;
            set => Set(ref canDeleteUser, value);
        }

        private RelayCommand _editUserCommand;
        /// <summary>
        /// Disabled once the selected account's editor is open, so editing cannot be started twice
        /// on the same account.
        /// </summary>
        public RelayCommand EditUser =>
            _editUserCommand ?? (_editUserCommand = new RelayCommand(
                () => OnEditUser(),
                () => CanEditUser && SelectedAccount != null && !SelectedAccount.EditorEnabled));

        private bool canEditUser;
        public bool CanEditUser
        {
            get => canEditUser;
            set => Set(ref canEditUser, value);
        }

        private RelayCommand _addNewUserCommand;
        /// <summary>
        /// The IsNew check allows only one unsaved new account in the list at a time. For example,
        /// after one Add the new model is IsNew and the button stays disabled until it is saved or
        /// cancelled.
        /// </summary>
        public RelayCommand AddNewUser =>
            _addNewUserCommand ?? (_addNewUserCommand = new RelayCommand(
                () => OnAddNewUser(),
                () => CanAddUser && !UserAccounts.Any(x => x.IsNew) && UserListEnabled));
        #endregion

        /// <summary>
        /// Parametrised constructor
        /// </summary>
        /// <param name="service"></param>
        public UsersDialogViewModel(GasAnalyserManagerService service, ICurrentUser currentUser)
        {
            // The prompt, service, current user and error handler are all set before the messenger
            // handlers are registered, because those handlers use them.
            confirmationPrompt = new UserPrompt();
            this.gam = service;
            this.currentUser = currentUser;
            Handler = new ServiceErrorHandler();
            UserAccounts = new ObservableCollection<UserAccountModel>();
            RegisterMessengerHandlers();
        }

        /// <summary>
        /// Registers the messenger handlers
        /// </summary>
        private void RegisterMessengerHandlers()
        {
            // Item1 and Item2 of the tuple are passed straight to OnUserAuthenticated. The task is
            // started without awaiting and is given Handler.
            Messenger.Default.Register<(bool,bool)>(this, MessengerTokens.UserAuthenticated, (i) => OnUserAuthenticated(i).FireAndForgetSafeAsync(Handler));
            Messenger.Default.Register<string>(this, MessengerTokens.SaveUserToDB, (i) => OnSaveUserToDB());
            Messenger.Default.Register<string>(this, MessengerTokens.CancelUserEdit, (i) => OnCancelUserEdit());
            // Completes the save that OnSaveUserToDB defers for accounts holding ApproveUser.
            Messenger.Default.Register<bool>(this, MessengerTokens.PasswordCheckComplete, async (i) => await OnPasswordCheckComplete(i));
            Messenger.Default.Register<string>(this, MessengerTokens.DeleteUserConfirmed, (i) => OnDeleteUserConfirmed());
        }
        #region Users mannagement
        /// <summary>
        /// Create new user account
        /// </summary>
        /// <returns></returns>
        private async Task OnAddNewUser()
        {
            // The full current account list from the service is handed to the new model, not the
            // local UserAccounts.
            var usedIds = await gam.GetUsersAccounts();
           
            var newUser = new UserAccountModel(new UserAccountData(), UserGroups, usedIds);
            UserAccounts.Add(newUser);

            RaisePropertyChanged("UserAccounts");

            // Selecting runs the SelectedAccount setter, which loads the model's data and clears
            // IsDirty before the editor is opened on the next line.
            SelectedAccount = newUser;
            newUser.EditorEnabled = true;

            // Disabling the list keeps the selection fixed until the edit is saved or cancelled,
            // and it turns off Add and Delete through their predicates.
            UserListEnabled = false;
            EditUser.RaiseCanExecuteChanged();
            DeleteUser.RaiseCanExecuteChanged();
            AddNewUser.RaiseCanExecuteChanged();

        }

        /// <summary>
        /// Delete editing user account
        /// </summary>
        private void OnDeleteUser()
        {
            // Only the login name is sent. Deletion itself happens in OnDeleteUserConfirmed when
            // the DeleteUserConfirmed message comes back.
            Messenger.Default.Send<string>(SelectedAccount.LoginName, MessengerTokens.DeleteUserConfirm);
        }

        /// <summary>
        /// Prepares the current user and display for editing
        /// </summary>
        private void OnEditUser()
        {
            SelectedAccount.EditorEnabled = true;
            SelectedAccount.LoadCurrentData();
            // The return value is discarded here. The SelectedAccount setter is what stores it in
            // NotCurrentUser.
            SelectedAccount.UserCanChangeGroup();
            SelectedAccount.SaveMessage = string.Empty;

            UserListEnabled = false;
            EditUser.RaiseCanExecuteChanged();
            AddNewUser.RaiseCanExecuteChanged();
            DeleteUser.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Loads user accounts
        /// </summary>
        /// <param name="i">1 item - is current user authenticated </param>
        /// <returns></returns>
        private async Task OnUserAuthenticated((bool,bool) i)
        {
            // Item2 decides whether the service token is saved, while Item1 is passed on to
            // SaveLoginData.
            if (i.Item2)
            {
                gam.SaveToken();
            }

            var user = await gam.GetCurrentUser();
            // With NoLogin set, every check is skipped and whatever GetCurrentUser returned
            // becomes the current user, with no account list loaded.
            if (!NoLogin)
            {
                if (user == null)
                {
                    // User not authenticated, return to login page
                    Messenger.Default.Send(new GalaSoft.MvvmLight.Messaging.NotificationMessage<string>("", ""), MessengerTokens.OpenUserAuthDialog);
                    // Returning here also skips loading the tree configuration and the final
                    // selection below.
                    return;
                }
                else
                {
                    // Save current user login and login date
                    gam.SaveLoginData(user.LoginName, i.Item1);
                    currentUser.SetCurrentUser(user);

                    // The result is exposed through IsAD for binding.
                    IsAD = currentUser.User.IProvider == IdentityProvider.AD;

                    // Enable/disable interface buttons
                    CanAddUser = currentUser.User.Role.UserPermissions.Contains(UserPermission.ApproveUser);
                    // Editing is gated on the ApproveUser permission, the same one that enables
                    // adding.
                    CanEditUser = currentUser.User.Role.UserPermissions.Contains(UserPermission.ApproveUser);
                    // Permissions come from the signed-in user's role. For example, a role holding
                    // DeleteUser but not ApproveUser can delete but cannot add or edit.
                    CanDeleteUser = currentUser.User.Role.UserPermissions.Contains(UserPermission.DeleteUser);

                    // User accounts only accessible to users with permission to see users
                    if (currentUser.CanSeeUsers)
                    {
                        // Clear current list - we will repopulate below
                        UserAccounts.Clear();
                        UserListEnabled = true;

                        // Get user groups
                        UserGroups = await gam.GetUserGroupsAsync();

                        // Get user accounts
                        var all = await gam.GetUsersAccounts();
                        foreach (var a in all)
                        {
                            // Each model gets the signed-in user's id and the full fetched list
                            // along with the groups.
                            UserAccounts.Add(new UserAccountModel(a, UserGroups, user.UserId, all));
                        }

                        // The sort replaces UserAccounts with a new collection ordered by login
                        // name.
                        SortUserAccounts();

                        // Accounts with no role are reported once, in a single information box,
                        // after the whole list has loaded.
                        if (UserAccounts.Any(x => x.Role == null))
                        {
                            MessageBox.Show(Resources.NewUsersRequireRoleText, (string)Application.Current.Resources["AppName"], MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                    }
                    else
                    {
                        UserListEnabled = false;
                    }
                }
            }
            else
            {
                currentUser.SetCurrentUser(user);
            }

            // Loaded whether or not NoLogin is set, as long as the earlier return was not taken.
            var profileList = await gam.GetSamplePointProfilesListAsync(defaultId: 1);
            var pl = await gam.GetPhrasesAsync(9, 0);
            var userSettings = await gam.GetUserSettingsAsync();
            if (userSettings!=null)
            {
                // Unit conversion uses the first user-settings entry, the same one put into
                // LevelConfig below.
                UoMConverter.ApplySettings(userSettings.First());
                var lconfig = new LevelConfig()
                {
                    Phrases = pl,
                    Settings = await gam.GetAppConfig(),
                    NoIDSP = await gam.GetNOIDSamplePoint(),
                    UserSettings = userSettings.First(),
                    Channels = await gam.GetChannelsAsync(),
                    SPP = new SamplePointProfileModel(profileList.FirstOrDefault(), pl)
                };
                
                // Each property profile's Description holds a number as text. It is parsed and
                // replaced by the phrase found under that number in pl.
                foreach (var pcid in lconfig.SPP.PropertyProfiles.Keys)
                {
                    var id = Convert.ToInt32(lconfig.SPP.PropertyProfiles[pcid].Property.Description);
                    lconfig.SPP.PropertyProfiles[pcid].Property.Description = pl[id];
                }
                // The assembled configuration goes out on LoadTree for whatever builds the tree.
                Messenger.Default.Send(lconfig, MessengerTokens.LoadTree);
              
            }

            // A user flagged ResetPWD is sent to the change-password dialog right after loading.
            if (currentUser.User.ResetPWD)
                Messenger.Default.Send<string>(string.Empty, MessengerTokens.OpenChangePwdDialog);
            
            // Login names are matched with ordinal, case-sensitive equality. If user is null,
            // nothing matches and the selection becomes null.
            SelectedAccount = UserAccounts.FirstOrDefault(account => account.LoginName.Equals(user?.LoginName, StringComparison.Ordinal));
            
        }
        /// <summary>
        /// A change to the signed-in user's own account (its role) applies to the open screens.
        /// </summary>
        private void OnAccountSaved(UserAccountData account)
        {
            // The current user is replaced only when the saved account is the signed-in one and
            // has a role, so an account saved without a role leaves the current user unchanged.
            if (account.UserId == currentUser.User?.UserId && account.Role != null)
                currentUser.SetCurrentUser(account);
        }

        public void SortUserAccounts()
        {
            // This builds a new collection instead of reordering in place, so any collection
            // reference held before the call no longer reflects later changes.
            UserAccounts = new ObservableCollection<UserAccountModel>(UserAccounts.OrderBy(user => user.LoginName));
        }
        #endregion

        /// <summary>
        /// Handles saving of user account details to the DB
        /// </summary>
        private async Task OnSaveUserToDB()
        {
            if (SelectedAccount != null)
            {
                // The account data is taken before the branch and sent unchanged by whichever save
                // path runs.
                var account = SelectedAccount.GetUserAccountData();

                // Note that adding to Db uses a different API settings
                if (!SelectedAccount.IsNew)
                {
                    // The write is deferred: the password dialog is opened and the method returns
                    // before the sort and command refresh, leaving the editor open until
                    // OnPasswordCheckComplete runs.
                    if (SelectedAccount.Role.UserPermissions.Contains(UserPermission.ApproveUser))
                    {
                        // ask for the password for administrator changes
                        Messenger.Default.Send<string>(string.Empty, MessengerTokens.OpenConfirmPwdDialog);
                        return;
                    }

                    if (await gam.UpdateUserAccountAsync(account))
                    {
                        OnAccountSaved(account);
                        // BackUp records the saved values, so a later Reset returns to them rather
                        // than to the values from before this edit.
                        SelectedAccount.BackUp();
                        SelectedAccount.SaveMessage = Resources.ChangesSavedText;
                        SelectedAccount.EditorEnabled = false;
                        SelectedAccount.IsDirty = false;

                        UserListEnabled = true;
                    }
                    else
                    {
                        SelectedAccount.SaveMessage = Resources.FailedToSaveChangesText;
                    }

                }
                else
                {
                    
                    // New accounts are written through registration. Its message is shown whether
                    // it succeeds or fails, and on failure the editor stays open.
                    var result = await gam.UserRegistrationAsync(account);
                    
                    SelectedAccount.SaveMessage = result.Message;

                    if (result.Result)
                    {
                        // The id assigned by the service replaces the new model's id, so a later
                        // save of this account takes the update path.
                        SelectedAccount.SetNewId(result.Id);

                        SelectedAccount.EditorEnabled = false;
                        SelectedAccount.IsDirty = false;

                        UserListEnabled = true;
                    }
                }

                // The sort and notification run after both the update and registration paths,
                // whatever their outcome.
                SortUserAccounts();
                RaisePropertyChanged("UserAccounts");

                AddNewUser.RaiseCanExecuteChanged();
                EditUser.RaiseCanExecuteChanged();
                DeleteUser.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Save if the user password is correct
        /// </summary>
        private async Task OnPasswordCheckComplete(bool i)
        {
            if (i == true)
            {
                if (SelectedAccount != null)
                {
                    var account = SelectedAccount.GetUserAccountData();

                    // The update is awaited first, and the UI-bound state is then changed through
                    // the dispatcher so it runs on the UI thread.
                    if (await gam.UpdateUserAccountAsync(account))
                    {
                        OnAccountSaved(account);
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            SelectedAccount.BackUp();
                            SelectedAccount.IsDirty = false;

                            UserListEnabled = true;
                            SelectedAccount.SaveMessage = Resources.ChangesSavedText;
                            SelectedAccount.EditorEnabled = false;
                        });
                    }
                    else
                    {
                        Application.Current.Dispatcher.Invoke(() => { SelectedAccount.SaveMessage = Resources.FailedToSaveChangesText; });
                    }
                }
            }
            else
            {
                // A failed password check discards the pending edits with Reset and shows the
                // unauthorized message.
                Application.Current.Dispatcher.Invoke(() =>
                    {
                        SelectedAccount.Reset();
                        SelectedAccount.SaveMessage = Resources.FailedToSaveUnauthorizedText;
                    });
            }
            Application.Current.Dispatcher.Invoke(() =>
            {
                AddNewUser.RaiseCanExecuteChanged();
                EditUser.RaiseCanExecuteChanged();
                DeleteUser.RaiseCanExecuteChanged();
            });
            return;
        }

        /// <summary>
        /// Check is current user dirty and promt about changes
        /// </summary>
        /// <returns>true - check is fail, can go to main | false = can`t go to main</returns>
        public bool SaveUserOnCloseWindow()
        {
            // The list is re-enabled before any check, even when the method then returns false.
            UserListEnabled = true;

            var usr = SelectedAccount;
            if (usr != null && usr.IsDirty)
            {
                if (confirmationPrompt.Prompt(Resources.UsersPopupSaveUserMessage) == PromptResults.Yes)
                {
                    // Returns false only when the user chose to save and the account cannot be
                    // saved. Every other path returns true.
                    if (SelectedAccount.CanSave() == false)
                    {
                        confirmationPrompt.ErrorMsg(Resources.UsersPopupSaveUserErrorMessage);
                        return false;
                    }

                    // The save is started and not waited for, so this method returns true before
                    // the save finishes.
                    OnSaveUserToDB().ConfigureAwait(false);
                }
                else
                {
                    // Declining the prompt discards the changes exactly as the CancelUserEdit
                    // message does.
                    OnCancelUserEdit();
                }
            }

            return true;
        }

        /// <summary>
        /// Cancel user editing
        /// </summary>
        private async void OnCancelUserEdit()
        {
            if (SelectedAccount != null)
            {
                // If new user cancelled, remove, otherwise reset
                if (SelectedAccount.IsNew)
                {
                    // A new account has no stored copy to go back to, so cancelling removes it
                    // from the list entirely.
                    UserAccounts.Remove(SelectedAccount);
                }
                else
                {
                    // Reset returns the account to its backed-up values.
                    SelectedAccount.Reset();
                    SelectedAccount.EditorEnabled = false;
                }

                UserListEnabled = true;
                AddNewUser.RaiseCanExecuteChanged();
                EditUser.RaiseCanExecuteChanged();
                DeleteUser.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Handles deletion of user accounts from the select account
        /// </summary>
        private async Task OnDeleteUserConfirmed()
        {
            var account = SelectedAccount.GetUserAccountData();

            // Login names are compared to stop the signed-in user from deleting their own account.
            if (currentUser.User.LoginName == account.LoginName)
            {
                MessageBox.Show(Resources.CantDeleteLoggedUserText, "GAMSOFT", MessageBoxButton.OK);
            }
            else
            {
                // An unsaved new account was never stored, so it is only removed from the list.
                if (!SelectedAccount.IsNew)
                {
                    await gam.DeleteUserAccountAsync(account);
                }

                // The account is removed from the list once the delete call completes. The call's
                // result is not checked.
                UserAccounts.Remove(SelectedAccount);
                RaisePropertyChanged("UserAccounts");
                AddNewUser.RaiseCanExecuteChanged();
                UserListEnabled = true;
            }
        }
    }
}
