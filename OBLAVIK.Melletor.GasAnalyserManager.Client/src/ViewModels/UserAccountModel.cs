/*
 * Edits one user account for the account-management view. Each field setter that sees a changed
 * value writes it into the shared UserAccountData object (ConfirmPassword excepted), re-runs the
 * base class's check for that field where it has one, and marks the model Modified and IsDirty,
 * which enables Save. BackUp takes a copy of the account when the model is built and again after
 * SetNewId, and Reset replays that copy through the same setters. Save proceeds only when CanSave
 * passes every field check and the login uniqueness check, and then hands the write off through
 * the Messenger. Cancel asks before discarding edits when Modified is set, restores stored
 * accounts and announces the cancel the same way.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Properties;
using OBLAVIK.Melletor.GasAnalyserManager.Data;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.ViewModels
{
    /// <summary>
    /// ModelBase supplies Set, RaisePropertyChanged and the ValidateString, ValidateEmail,
    /// ValidateRole, ValidatePassword and ValidateEmailInDb helpers; their boolean results are used
    /// here as pass or fail.
    /// </summary>
    public class UserAccountModel : ModelBase
    {
        private bool _loaded;
        /// <summary>
        /// The same instance passed to the constructor and returned by GetUserAccountData, so every
        /// setter write into it is seen by whoever holds that object.
        /// </summary>
        private UserAccountData Account;
        /// <summary>
        /// Copy taken by BackUp that Reset reads from; it is only replaced by BackUp, so edits
        /// written into Account do not change it.
        /// </summary>
        private UserAccountData Account_backup;
        private RelayCommand _save;
        private RelayCommand _cancel;
        private bool focusName;
        private bool editorEnabled;
        private string saveMessage;
        private string loginame;
        private string password;
        private string confirmPassword;
        private string mobilePhone;
        private string firstname;
        public string lastname;
        private bool reset;
        private UserGroup role;
        private IdentityProvider provider;
        private bool isPasswordVisible;
        private bool isConfirmPasswordVisible;
        private string pwdError;
        /// <summary>
        /// Drives the Save command's CanExecute; cleared after a successful save and at the end of
        /// Reset.
        /// </summary>
        private bool isDirty;
        /// <summary>
        /// Always true for the first constructor; the second sets it from UserCanChangeGroup.
        /// </summary>
        public bool NotCurrentUser { get; set; }
        /// <summary>
        /// Drives the unsaved-changes prompt in OnCancel; only ResetData clears it, so it is
        /// independent of IsDirty.
        /// </summary>
        public bool Modified { get; set; }

        /// <summary>
        /// Every account known to the caller, including this one; used for the login uniqueness
        /// check and by UserCanChangeGroup.
        /// </summary>
        private List<UserAccountData> userAccounts { get; set; }

        /// <summary>
        /// CanExecute looks only at IsDirty, so Save can be clicked with invalid fields; OnSave
        /// then runs CanSave, which refreshes every field's error state and blocks the save.
        /// </summary>
        public RelayCommand Save
        {
            get
            {
                return _save ?? (_save = new RelayCommand(() =>
                {
                    OnSave();
                }, () =>
                {
                    return IsDirty;
                }));
            }
        }

        public RelayCommand Cancel
        {
            get
            {
                return _cancel ?? (_cancel = new RelayCommand(() =>
                {
                    OnCancel();
                }));
            }
        }

        public bool FocusName
        {
            get
            {
                return focusName;
            }

            set
            {
                Set(ref focusName, value);
            }
        }

        public bool EditorEnabled
        {
            get
            {
                return editorEnabled;
            }

            set
            {
                Set(ref editorEnabled, value);
                Save.RaiseCanExecuteChanged();
            }
        }

        public string SaveMessage
        {
            get
            {
                return saveMessage;
            }

            set
            {
                Set(ref saveMessage, value);
            }
        }

        public string LoginName
        {
            get
            {
                return loginame;
            }

            set
            {
                // An unchanged value returns early, so re-assigning the same login neither dirties
                // the model nor re-validates it. A Windows login only has to pass the string
                // check, while any other provider requires e-mail format.
                if (loginame != value)
                {
                    Set(ref loginame, value);
                    Modified = true;
                    Account.LoginName = value;
                    IsDirty = true;
                    if (Provider == IdentityProvider.AD)
                    {
                        ValidateString("LoginName", LoginName);
                    }
                    else
                    {
                        ValidateEmail("LoginName", LoginName);
                    }

                    Save.RaiseCanExecuteChanged();
                }
            }
        }

        public string Password
        {
            get
            {
                return password;
            }

            set
            {
                // The new password goes into Account at once, then CheckPassword compares it with
                // ConfirmPassword.
                if (password != value)
                {
                    Set(ref password, value);
                    Modified = true;
                    IsDirty = true;
                    Account.Password = value;
                    CheckPassword();
                    Save.RaiseCanExecuteChanged();
                }
            }
        }

        public string ConfirmPassword
        {
            get
            {
                return confirmPassword;
            }

            set
            {
                // Unlike Password, the confirmation is never written into Account; it only takes
                // part in CheckPassword and CanSave.
                if (confirmPassword != value)
                {
                    Set(ref confirmPassword, value);
                    Modified = true;
                    IsDirty = true;
                    CheckPassword();
                    Save.RaiseCanExecuteChanged();
                }
            }
        }

        public string MobilePhone
        {
            get
            {
                return mobilePhone;
            }

            set
            {
                if (mobilePhone != value)
                {
                    Set(ref mobilePhone, value);
                    IsDirty = true;
                    Modified = true;
                    Account.MobilePhone = value;
                    ValidateString("MobilePhone", MobilePhone);
                    Save.RaiseCanExecuteChanged();
                }
            }
        }

        public string FirstName
        {
            get
            {
                return firstname;
            }

            set
            {
                if (firstname != value)
                {
                    Set(ref firstname, value);
                    IsDirty = true;
                    Modified = true;
                    Account.FirstName = value;
                    ValidateString("FirstName", FirstName);
                    Save.RaiseCanExecuteChanged();
                }
            }
        }

        public string LastName
        {
            get
            {
                return lastname;
            }

            set
            {
                if (lastname != value)
                {
                    Set(ref lastname, value);
                    IsDirty = true;
                    Modified = true;
                    Account.LastName = value;
                    ValidateString("LastName", LastName);
                    Save.RaiseCanExecuteChanged();
                }
            }
        }

        public bool ResetPwd
        {
            get
            {
                return reset;
            }

            set
            {
                // No validation rule applies to this flag. Account is updated before Set raises
                // the change notification.
                if (reset != value)
                {
                    IsDirty = true;
                    Modified = true;
                    Account.ResetPWD = value;
                    Set(ref reset, value);
                    Save.RaiseCanExecuteChanged();
                }
            }
        }

        public UserGroup Role
        {
            get
            {
                return role;
            }

            set
            {
                if (role != value)
                {
                    // The blank first entry of UserGroups (GroupId Guid.Empty) is kept as null, so
                    // Role reads null for "no group" and ValidateRole receives null. Account.Role
                    // is given the value passed in.
                    if (value != null && value.GroupId == Guid.Empty)
                    {
                        Set(ref role, null);
                    }
                    else
                    {
                        Set(ref role, value);
                    }

                    IsDirty = true;
                    Modified = true;
                    Account.Role = value;
                    ValidateRole("Role", Role);
                    Save.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Always starts with the blank group, followed by the groups passed to the constructor in
        /// their given order.
        /// </summary>
        public ObservableCollection<UserGroup> UserGroups { get; set; }

        public IdentityProvider Provider
        {
            get
            {
                return provider;
            }

            // Changing the provider sets IsDirty and re-checks the login against the new provider.
            set
            {
                if (provider != value)
                {
                    Modified = true;
                    Account.IProvider = value;
                    Set(ref provider, value);
                    IsDirty = true;
                    if (Provider == IdentityProvider.AD)
                    {
                        ValidateString("LoginName", LoginName);
                    }
                    else
                    {
                        ValidateEmail("LoginName", LoginName);
                    }
                    Save.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Assigns the field directly without a property-change notification; its only side effect
        /// is re-evaluating Save.
        /// </summary>
        public bool IsDirty
        {
            get
            {
                return isDirty;
            }

            set
            {
                isDirty = value;
                Save.RaiseCanExecuteChanged();
            }
        }

        public bool IsPasswordVisible
        {
            get
            {
                return isPasswordVisible;
            }

            set
            {
                Set(ref isPasswordVisible, value);
            }
        }

        public bool IsConfirmPasswordVisible
        {
            get
            {
                return isConfirmPasswordVisible;
            }

            set
            {
                Set(ref isConfirmPasswordVisible, value);
            }
        }

        /// <summary>
        /// Display names for the two identity providers, keyed by provider for binding.
        /// </summary>
        public Dictionary<IdentityProvider, string> Providers { get; set; }

        /// <summary>
        /// Builds the model for an account edited by someone other than that user. Values are
        /// loaded through the property setters, so each value that differs from the field's default
        /// marks the model Modified and IsDirty and is written back into Account.
        /// </summary>
        public UserAccountModel(UserAccountData user, List<UserGroup> group, List<UserAccountData> usersAccountModels)
        {
            userAccounts = usersAccountModels;
            Providers = new Dictionary<IdentityProvider, string>
            {
                { IdentityProvider.AD, "Windows Account" },
                { IdentityProvider.GAM, "GAMSoft Account" }
            };
            Account = user;
            // Taken before the assignments below, because their setters write into Account.
            BackUp();
            var nilgrp = new UserGroup()
            {
                GroupId = Guid.Empty,
                GroupName = ""
            };
            UserGroups = new ObservableCollection<UserGroup>(new UserGroup[] { nilgrp }.Concat(group));
            LoginName = user.LoginName;
            FirstName = user.FirstName;
            LastName = user.LastName;
            MobilePhone = user.MobilePhone;
            ResetPwd = user.ResetPWD;
            // A null role maps to the blank group. A role whose GroupId is not in the list gives
            // null from FirstOrDefault.
            Role = (user.Role == null
                ? nilgrp
                : UserGroups.FirstOrDefault(x => x.GroupId == user.Role.GroupId));
            // Provider is set before Password so CheckPassword knows whether to validate.
            // LoginName is set earlier and checked against the default provider; a different
            // provider re-checks it in the Provider setter.
            Provider = user.IProvider;
            Password = user.Password;
            ConfirmPassword = user.Password;

            NotCurrentUser = true;
        }
        /// <summary>
        /// Same loading sequence as the other constructor. The caller's Guid is not read here, and
        /// group editing is decided by UserCanChangeGroup instead.
        /// </summary>
        public UserAccountModel(UserAccountData user, List<UserGroup> group, Guid currentuser, List<UserAccountData> usersAccountModels)
        {
            userAccounts = usersAccountModels;
            Providers = new Dictionary<IdentityProvider, string>
            {
                { IdentityProvider.AD, "Windows Account" },
                { IdentityProvider.GAM, "GAMSoft Account" }
            };
            Account = user;
            BackUp();
            var nilgrp = new UserGroup()
            {
                GroupId = Guid.Empty,
                GroupName = ""
            };
            UserGroups = new ObservableCollection<UserGroup>(new UserGroup[] { nilgrp }.Concat(group));
            LoginName = user.LoginName;
            FirstName = user.FirstName;
            LastName = user.LastName;
            MobilePhone = user.MobilePhone;
            ResetPwd = user.ResetPWD;
            Role = (user.Role == null
                ? nilgrp
                : UserGroups.FirstOrDefault(x => x.GroupId == user.Role.GroupId));
            Provider = user.IProvider;
            Password = user.Password;
            ConfirmPassword = user.Password;

            NotCurrentUser = UserCanChangeGroup();
        }

        public string PwdError
        {
            get
            {
                return pwdError;
            }

            set
            {
                Set(ref pwdError, value);
            }
        }

        /// <summary>
        /// True when some other account in the list belongs to the group named "System
        /// Administrators". Example: this account and one other are both administrators, so the
        /// result is true; if this account is the only administrator, it is false.
        /// </summary>
        public bool UserCanChangeGroup()
        {
            return userAccounts.Any(u => u.UserId != Account.UserId && u.Role?.GroupName == "System Administrators");
        }

        /// <summary>
        /// Re-applies values from Account. A stored mobile phone of "N/A" becomes an empty field.
        /// Role is re-selected only when its GroupId differs, but a change notification for Role is
        /// always raised so the view re-binds the selection either way.
        /// </summary>
        public void LoadCurrentData()
        {
            Password = Account.Password;
            ConfirmPassword = Account.Password;
            if (MobilePhone != Account.MobilePhone) { MobilePhone = Account.MobilePhone == "N/A" ? string.Empty : Account.MobilePhone; }
            var newrole = Account.Role == null ? UserGroups.First() : UserGroups.FirstOrDefault(x => x.GroupId == Account.Role.GroupId);
            if (newrole?.GroupId != Role?.GroupId)
            {
                Role = (Account.Role == null
                    ? UserGroups.First()
                    : UserGroups.FirstOrDefault(x => x.GroupId == Account.Role.GroupId));
            }
            RaisePropertyChanged(nameof(Role));
            SaveMessage = string.Empty;
        }

        /// <summary>
        /// Only local accounts validate the password pair; for a Windows account PwdError keeps its
        /// last value.
        /// </summary>
        public void CheckPassword()
        {
            if (Provider != IdentityProvider.AD)
            {
                string pwdError_ = "";
                ValidatePassword(Password, ConfirmPassword, out pwdError_);
                PwdError = pwdError_;
            }
        }

        /// <summary>
        /// Returns the live object that the setters write into, not the backup.
        /// </summary>
        public UserAccountData GetUserAccountData()
        {
            return Account;
        }

        /// <summary>
        /// An account with Guid.Empty as its id has not been stored yet; SetNewId ends that state.
        /// </summary>
        public bool IsNew => Account.UserId == Guid.Empty;

        /// <summary>
        /// If any check fails, nothing is sent and IsDirty stays set, so Save remains enabled.
        /// </summary>
        private void OnSave()
        {
            if (CanSave())
            {
                Account.Password = Password;
                // The database write is left to whatever handles SaveUserToDB. This method does
                // not see its result and clears the visibility flags and IsDirty right after
                // sending.
                Messenger.Default.Send<String>("", MessengerTokens.SaveUserToDB);
                IsPasswordVisible = false;
                IsConfirmPasswordVisible = false;
                IsDirty = false;
            }
        }

        /// <summary>
        /// Each check is stored in its own variable before combining, so all of them run and every
        /// field's error state is refreshed in one pass, even after an earlier check has failed.
        /// </summary>
        public bool CanSave()
        {
            bool isWin = Provider == IdentityProvider.AD;
            bool name = isWin ? ValidateString("LoginName", LoginName) : ValidateEmail("LoginName", LoginName);

            bool inDb = false;

            // The uniqueness check runs only for a login that is well-formed for its provider.
            if (name)
            {
                inDb = ValidateEmailsInDb();
            }

            string perr = "";
            // Windows accounts, and a stored account given no new password (the service keeps its
            // own), skip the password check. PwdError is still set to an empty string.
            bool ok_pwd = (isWin) || (!IsNew && string.IsNullOrEmpty(Password) && string.IsNullOrEmpty(ConfirmPassword))
                || ValidatePassword(Password, ConfirmPassword, out perr);
            PwdError = perr;
            bool ok_f = ValidateString("FirstName", FirstName);
            bool ok_l = ValidateString("LastName", LastName);
            bool ok_mp = ValidateString("MobilePhone", MobilePhone);
            bool status = ValidateRole("Role", Role);

            // When the login is malformed, inDb stays false, so the uniqueness check also fails
            // the save.
            bool ok = status && name && ok_pwd && ok_f && ok_l && ok_mp && inDb;
            return ok;
        }

        /// <summary>
        /// The prompt defaults to No, and answering No returns without resetting, keeping the
        /// edits.
        /// </summary>
        private void OnCancel()
        {
            if (Modified)
            {
                if (MessageBox.Show(Resources.UnsavedUserChangesMessage, Resources.UnsavedUserChangesTitle, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.No)
                {
                    return;
                }
            }

            ResetData();
        }

        /// <summary>
        /// A new account, one with an empty id, has no stored state to return to, so only stored
        /// accounts are restored before CancelUserEdit is announced.
        /// </summary>
        private void ResetData()
        {
            Modified = false;
            if (Account.UserId != Guid.Empty)
            {
                Reset();
            }
            Messenger.Default.Send(string.Empty, MessengerTokens.CancelUserEdit);
        }

        /// <summary>
        /// Retaking the backup after the id is assigned makes a later Cancel restore the saved
        /// state, and IsNew becomes false.
        /// </summary>
        public void SetNewId(Guid res)
        {
            Account.UserId = res;
            BackUp();
        }

        /// <summary>
        /// Runs through the setters, which re-validate and write each value back into Account. Each
        /// setter sets IsDirty, so it has to be cleared last. Provider comes after LoginName, so
        /// its setter re-checks the login if the provider changes.
        /// </summary>
        public void Reset()
        {
            LoginName = Account_backup.LoginName;
            FirstName = Account_backup.FirstName;
            LastName = Account_backup.LastName;
            Password = Account_backup.Password;
            ConfirmPassword = Account_backup.Password;
            MobilePhone = Account_backup.MobilePhone;
            ResetPwd = Account_backup.ResetPWD;
            Role = Account_backup.Role;
            Provider = Account_backup.IProvider;

            IsPasswordVisible = false;
            IsConfirmPasswordVisible = false;
            IsDirty = false;
        }

        /// <summary>
        /// Replaces the copy with whatever Cloner returns for the current Account.
        /// </summary>
        public void BackUp()
        {
            Account_backup = Cloner<UserAccountData>.Clone(Account);
        }

        /// <summary>
        /// Passes all known accounts and whether this one is new to the base check, so the base
        /// check can tell a new account from a stored one.
        /// </summary>
        public bool ValidateEmailsInDb()
        {
            bool ok;
            ok = ValidateEmailInDb("LoginName", LoginName, userAccounts, IsNew);
            return ok;
        }

        public bool ValidateEmail()
        {
            return ValidateEmail("LoginName", LoginName);
        }

    }
}
