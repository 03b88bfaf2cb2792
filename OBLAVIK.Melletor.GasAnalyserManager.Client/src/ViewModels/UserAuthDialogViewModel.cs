/*
 * Drives the sign-in dialog, which has a LOGIN tab and a REGISTER tab selected by the string in
 * CurrentTab. The constructor restores the last login name and the Windows-account choice from the
 * service, and it listens for the Enter key through the Messenger until a successful login or
 * Close unregisters it. Logging in asks the service for a token and, on success, announces the
 * authenticated user and closes the dialog with true. Registering validates the form, builds a
 * UserAccountData for a Windows or local account and submits it, then shows the service's message.
 * Close sends false on the same close token.
 */
using System;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Models;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Services;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Properties;
using OBLAVIK.Melletor.GasAnalyserManager.Data;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.ViewModels
{
    /// <summary>
    /// Field validation, HasErrors and RemoveError come from ModelBase; CurrentTab decides which
    /// field UseAD and SetFocus act on.
    /// </summary>
    public class UserAuthDialogViewModel : ModelBase
    {
        private readonly ICurrentUser user;
        private readonly GasAnalyserManagerService Service;
        private RelayCommand _LoginUser;
        private RelayCommand _RegisterUser;
        private RelayCommand _RegisterNew;
        private RelayCommand _Close;
        private object currentTab;
        private bool focusLogin;
        private bool focusPwd;
        private bool focusReg;
        private string _loginPassword;
        private string registerPassword;
        private string registerPasswordConfirm;
        private bool _rememberMe;
        private string _loginName;
        private string _regName;
        private string firstName;
        private string lastName;
        private string pwdError;
        private string mobileNo;
        private bool _useAD;
        private string _registrationMsg;
        private string _loginMsg;

        /// <summary>
        /// The order of these steps matters. Setting CurrentTab first runs SetFocus, whose LOGIN
        /// branch does not read user, which is still unassigned here.
        /// </summary>
        public UserAuthDialogViewModel(GasAnalyserManagerService service, ICurrentUser _user)
        {
            CurrentTab = "LOGIN";
            user = _user;
            Service = service;

            // save username for later
            (string username, bool useAD) = service.GetLoginData();
            // UseAD's setter replaces LoginName on the LOGIN tab with the Windows name or an empty
            // string. The saved username is therefore assigned afterwards so it takes precedence.
            UseAD = useAD;
            LoginName = username;

            //focus
            SetFocus();

            // The handler stays registered until OnLogIn succeeds or OnClose runs; both remove it.
            Messenger.Default.Register<string>(this, MessengerTokens.OnEnterKey, (i) =>
            {
                OnEnter();
            });
        }

        public RelayCommand LoginUser
        {
            get
            {
                // Enabled only when both the login name and the password contain non-whitespace
                // text.
                return _LoginUser ?? (_LoginUser = new RelayCommand(async () => await OnLogIn(), CanLogin));
            }
        }

        public RelayCommand RegisterUser
        {
            get
            {
                // Enabled by CanRegisterUser, which the registration field setters re-evaluate by
                // raising can-execute.
                return _RegisterUser ?? (_RegisterUser = new RelayCommand(async () => await OnRegister(), () => { return CanRegisterUser(); }));
            }
        }

        public RelayCommand RegisterNew
        {
            get
            {
                return _RegisterNew ?? (_RegisterNew = new RelayCommand(() => OnRegisterNew()));
            }
        }

        public RelayCommand Close
        {
            get
            {
                return _Close ?? (_Close = new RelayCommand(async () => OnClose()));
            }

        }

        /// <summary>
        /// Every assignment re-runs SetFocus, even when the tab is unchanged. Only "LOGIN" and
        /// "REGISTER" have any effect.
        /// </summary>
        public object CurrentTab {
            get
            {
                return currentTab;
            }

            set
            {
                Set(ref currentTab, value);
                SetFocus();
            }
        }

        public bool FocusLogin
        {
            get
            {
                return focusLogin;
            }

            set
            {
                Set(ref focusLogin, value);
            }
        }

        public bool FocusPWD
        {
            get
            {
                return focusPwd;
            }

            set
            {
                Set(ref focusPwd, value);
            }
        }

        public bool FocusReg
        {
            get
            {
                return focusReg;
            }

            set
            {
                Set(ref focusReg, value);
            }
        }

        public string LoginPassword
        {
            get
            {
                return _loginPassword;
            }

            // Stored without a change notification; the only side effect is re-evaluating the Log
            // In command.
            set
            {
                _loginPassword = value;
                LoginUser.RaiseCanExecuteChanged();
            }
        }

        public string RegisterPassword
        {
            get
            {
                return registerPassword;
            }

            set
            {
                Set(ref registerPassword, value);
                RegisterUser.RaiseCanExecuteChanged();
            }
        }

        public string RegisterPasswordConfirm
        {
            get
            {
                return registerPasswordConfirm;
            }

            set
            {
                Set(ref registerPasswordConfirm, value);
                RegisterUser.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Only local accounts check the password pair; with Windows sign-in PwdError keeps its
        /// last value. The password setters do not call this.
        /// </summary>
        public void CheckPassword()
        {
            if (!UseAD)
            {
                string pwdError_ = "";
                ValidatePassword(RegisterPassword, RegisterPasswordConfirm, out pwdError_);
                PwdError = pwdError_;
            }
        }

        public bool RememberMe
        {
            get
            {
                return _rememberMe;
            }

            set
            {
                Set(ref _rememberMe, value);
            }
        }

        public string LoginName
        {
            get
            {
                return _loginName;
            }

            set
            {
                Set(ref _loginName, value);
                // E-mail format is checked only for local accounts. A Windows name is not
                // validated here. An empty name is no error (Log In needs one anyway), so it does
                // not keep Register disabled.
                if (!UseAD)
                {
                    ValidateEmail("LoginName", LoginName, true);
                }
                LoginUser.RaiseCanExecuteChanged();
            }
        }

        public string RegName
        {
            get
            {
                return _regName;
            }

            set
            {
                Set(ref _regName, value);
                // Switching to Windows sign-in removes any e-mail error left on RegName, so that
                // error cannot keep HasErrors set.
                if(!UseAD)
                {
                    ValidateEmail("RegName", RegName);
                }
                else
                {
                    RemoveError("RegName");
                }
                RegisterUser.RaiseCanExecuteChanged();
            }
        }

        public string FirstName
        {
            get
            {
                return firstName;
            }

            set
            {
                Set(ref firstName, value);
                ValidateString("FirstName", FirstName);
                RegisterUser.RaiseCanExecuteChanged();
            }
        }

        public string LastName
        {
            get
            {
                return lastName;
            }

            set
            {
                Set(ref lastName, value);
                ValidateString("LastName", LastName);
                RegisterUser.RaiseCanExecuteChanged();
            }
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

        public string MobilePhone
        {
            get
            {
                return mobileNo;
            }

            set
            {
                Set(ref mobileNo, value);
                ValidateString("MobilePhone", MobilePhone);
                RegisterUser.RaiseCanExecuteChanged();
            }
        }

        public bool UseAD
        {
            get
            {
                return _useAD;
            }

            set
            {
                // The flag is stored first so that the name setters below validate according to
                // the new choice. Example: on REGISTER, choosing Windows fills RegName with the
                // Windows name and clears its error; choosing local empties RegName.
                Set(ref _useAD, value);

                switch (CurrentTab as string)
                {
                    case "LOGIN": LoginName = value ? user.WindowsName : ""; break;
                    case "REGISTER": RegName = value ? user.WindowsName : ""; break;
                }
            }
        }

        public string RegistrationMsg
        {
            get
            {
                return _registrationMsg;
            }
            set
            {
                Set(ref _registrationMsg, value);
            }
        }

        public string LoginMsg
        {
            get
            {
                return _loginMsg;
            }
            set
            {
                Set(ref _loginMsg, value);
            }
        }

        /// <summary>
        /// Fails on any recorded validation error or any empty field; the password fields are not
        /// required for Windows sign-in. The mobile phone is required even for Windows sign-in.
        /// </summary>
        private bool CanRegisterUser()
        {
            return !(HasErrors ||
                string.IsNullOrEmpty(RegName) ||
                (!UseAD && (string.IsNullOrEmpty(RegisterPassword) ||
                string.IsNullOrEmpty(RegisterPasswordConfirm))) ||
                string.IsNullOrEmpty(FirstName) ||
                string.IsNullOrEmpty(LastName) ||
                string.IsNullOrEmpty(MobilePhone));
        }

        /// <summary>
        /// LOGIN focuses the password box when a name is already filled in, otherwise the name box.
        /// REGISTER also resets RegName each time, to the Windows name when Windows sign-in is
        /// chosen and one is known, otherwise to an empty string.
        /// </summary>
        private void SetFocus()
        {
            switch (CurrentTab as string)
            {
                case "LOGIN":
                    if(!string.IsNullOrEmpty(LoginName)){ FocusPWD = true; FocusLogin = false; } else { FocusLogin = true; FocusPWD = false; }
                    FocusReg = false;
                    break;
                case "REGISTER":
                    FocusLogin = false;
                    FocusPWD = false;
                    FocusReg = true;
                    RegName = !string.IsNullOrEmpty(user.WindowsName) && UseAD ? user.WindowsName : "";
                    break;
            }
        }

        private bool CanLogin()
        {
            return !string.IsNullOrWhiteSpace(LoginName) && !string.IsNullOrWhiteSpace(LoginPassword);
        }

        private async Task OnLogIn()
        {
            // A Value above zero counts as success; any other value shows the service's message.
            RequestResult result = await Service.GetTokenAsync(LoginName, LoginPassword);

            if (result.Value > 0)
            {
                // Unregistering before closing stops a further Enter press from starting another
                // login.
                Messenger.Default.Unregister<string>(this, MessengerTokens.OnEnterKey);
                // Passes the chosen sign-in kind and the remember flag as one tuple to whoever
                // handles UserAuthenticated.
                Messenger.Default.Send((UseAD, RememberMe), MessengerTokens.UserAuthenticated);
                // close dialog
                Messenger.Default.Send(true, MessengerTokens.CloseUserAuthDialog);
            }
            else
            {
                LoginMsg = result.Message;
            }
        }


        /// <summary>
        /// All checks are stored in separate variables before combining, so every field's error is
        /// refreshed in one pass. With Windows sign-in, the name format and the password are not
        /// checked.
        /// </summary>
        public bool ValidateRegistration()
        {
            if (!UseAD)
            {
                bool ok_e = ValidateEmail("RegName", RegName);
                string pwdError_ = "";
                bool ok_pwd = ValidatePassword(RegisterPassword, RegisterPasswordConfirm, out pwdError_);
                PwdError = pwdError_;
                bool ok_f = ValidateString("FirstName", FirstName);
                bool ok_l = ValidateString("LastName", LastName);
                bool ok_mp = ValidateString("MobilePhone", MobilePhone);
                return ok_e && ok_pwd && ok_f && ok_l && ok_mp;
            }
            bool ok_f1 = ValidateString("FirstName", FirstName);
            bool ok_l1 = ValidateString("LastName", LastName);
            bool ok_mp1 = ValidateString("MobilePhone", MobilePhone);
            return ok_f1 && ok_l1 && ok_mp1;
        }

        private void OnRegisterNew()
        {
            CurrentTab = "REGISTER";
        }

        private async Task OnRegister()
        {
            if (ValidateRegistration())
            {
                UserAccountData newuser = new UserAccountData
                {
                    LoginName = this.RegName,
                    FirstName = this.FirstName,
                    LastName = this.LastName,
                    MobilePhone = this.MobilePhone,
                    ResetPWD = false
                };

                // Only local accounts carry a password; a Windows account is submitted without
                // one.
                if (UseAD)
                {
                    newuser.IProvider = IdentityProvider.AD;
                }
                else
                {
                    newuser.IProvider = IdentityProvider.GAM;
                    newuser.Password = this.RegisterPassword;
                }

                LoginResult result = await Service.UserRegistrationAsync(newuser);
                // Any non-null result counts as a reply: its message is shown and the form is
                // emptied. The setters re-run their validation on the empty values, so RemoveError
                // follows each one to leave the form without error markers.
                if (result != null)
                {
                    RegistrationMsg = result.Message;
                    RegName = string.Empty;
                    RemoveError("RegName");
                    FirstName = string.Empty;
                    RemoveError("FirstName");
                    LastName = string.Empty;
                    RemoveError("LastName");
                    MobilePhone = string.Empty;
                    RemoveError("MobilePhone");
                    RegisterPassword = string.Empty;
                    RemoveError("RegisterPassword");
                    RegisterPasswordConfirm = string.Empty;
                    RemoveError("RegisterPasswordConfirm");
                }
                else
                {
                    // A null result keeps the entered values so the user can retry.
                    RegistrationMsg = Resources.RegistrationErrorMessage;
                }
                RegisterUser.RaiseCanExecuteChanged();
            }
        }

        private void OnClose()
        {
            Messenger.Default.Unregister<string>(this, MessengerTokens.OnEnterKey);
            Messenger.Default.Send(false, MessengerTokens.CloseUserAuthDialog);
        }

        /// <summary>
        /// Enter calls the tab's action directly rather than through LoginUser or RegisterUser, so
        /// their CanExecute checks are not applied. OnRegister still runs ValidateRegistration
        /// itself.
        /// </summary>
        private void OnEnter()
        {
            switch (CurrentTab as string)
            {
                case "LOGIN": OnLogIn(); break;
                case "REGISTER": OnRegister(); break;
            }
        }
    }
}
