/*
 * Runs a change-password dialog. Each write to the old, new or confirm field starts an
 * asynchronous check, and Change is enabled only when all three fields have text, the two new
 * entries match, and the service grants a token for the old password. On Change the same checks
 * run again, the new password is set on the current user's record, and the update result is sent
 * to listeners and to the dialog-closing token. Cancel sends false on both tokens.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Models;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Services;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using System;
using System.Threading.Tasks;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.ViewModels
{
    public class ChangePasswordDialogViewModel : ViewModelBase
    {
        #region Properties
        public string LoginName { get; set; }
        #endregion

        #region RelayCommands_Binding
        public RelayCommand Change
        {
            get
            {
                // CanExecute reads the cached _canChange flag rather than checking again, because
                // the real check needs a server call and runs in UpdateCanChangeState.
                return _Change ?? (_Change = new RelayCommand(Execute, () => { return _canChange; }));
            }
        }

        public RelayCommand Cancel
        {
            get
            {
                return _Cancel ?? (_Cancel = new RelayCommand(OnCancel));
            }
        }
        #endregion

        private readonly ICurrentUser user;
        private readonly GasAnalyserManagerService Service;

        private string _confirmPassword;
        private string _newPassword;
        private string _oldPassword;
        /// <summary>
        /// Starts false, so Change stays disabled until the first check succeeds.
        /// </summary>
        private bool _canChange = false;
        #region BindingFields
        private bool _setFocus;
        private string _message;
        #endregion

        private RelayCommand _Change;
        private RelayCommand _Cancel;

        public string ConfirmPassword
        {
            // The getter is private, so the view can push typed text in but cannot read it back
            // through binding.
            private get { return _confirmPassword; }
            set { 
                _confirmPassword = value;
                UpdateCanChangeState();
            }
        }

        public string NewPassword
        {
            private get { return _newPassword; }
            set {
                _newPassword = value;
                UpdateCanChangeState();
            }
        }

        /// <summary>
        /// Returns true only when every field has text, the confirmation equals the new password,
        /// and the token value is positive. For example, new "abc" with confirm "abd" gives false
        /// whatever the server answers. The token request is made before the field checks.
        /// </summary>
        private async Task<bool> CanChangePassword()
        {
            UserAccountData User = user.User;
            RequestResult requestResult = await Service.GetTokenAsync(User.LoginName, OldPassword).ConfigureAwait(false);

            return !string.IsNullOrWhiteSpace(OldPassword) &&
                   !string.IsNullOrWhiteSpace(ConfirmPassword) &&
                   !string.IsNullOrWhiteSpace(NewPassword) &&
                   ConfirmPassword == NewPassword &&
                   requestResult.Value > 0;
        }

        private async void UpdateCanChangeState()
        {
            // Awaited without ConfigureAwait(false), so RaiseCanExecuteChanged resumes on the
            // context the setter ran on, normally the UI thread.
            _canChange = await CanChangePassword();
            Change.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Wraps the Task-returning OnChange so that it fits the Action delegate that RelayCommand
        /// takes.
        /// </summary>
        private async void Execute()
        {
            await OnChange().ConfigureAwait(false);
        }

        public string OldPassword
        {
            private get { return _oldPassword; }
            set { 
                _oldPassword = value;
                UpdateCanChangeState();
            }
        }

        /// <summary>
        /// Sets and Gets SetFocus boolean
        /// </summary>
        public bool SetFocus
        {
            get { return _setFocus; }
            set { Set(ref _setFocus, value); }
        }

        public string Message
        {
            get { return _message; }
            set { Set(ref _message, value); }
        }

        /// <summary>
        /// Checks the old password and stores the new one for the current user.
        /// </summary>
        /// <returns></returns>
        private async Task OnChange()
        {
            Message = "";

            if (string.IsNullOrWhiteSpace(OldPassword) ||
                string.IsNullOrWhiteSpace(ConfirmPassword) ||
                string.IsNullOrWhiteSpace(NewPassword) ||
                ConfirmPassword != NewPassword)
            {
                // A mismatch is reported before emptiness. New "a" with an empty confirmation
                // differs, so the user sees "Passwords do not match". The empty-fields text
                // appears only when the two are equal, for example both empty.
                Message = ConfirmPassword != NewPassword ?
                    "Passwords do not match" :
                    "One or more Passwords fields are empty";

                return;
            }

            var User = user.User;
            // The old password is checked again at click time, since the enabled state came from
            // an earlier check.
            var requestResult = await Service.GetTokenAsync(User.LoginName, OldPassword).ConfigureAwait(false);

            if (requestResult.Value > 0)
            {

                // The new password and a cleared ResetPWD flag are set on the current user's
                // record, which is then sent whole to UpdateUserAccountAsync.
                User.Password = NewPassword;
                User.ResetPWD = false;



				var result = await Service.UpdateUserAccountAsync(User).ConfigureAwait(false);

                // If the old password is wrong, neither message is sent and the dialog stays open
                // showing the message.
                GalaSoft.MvvmLight.Messaging.Messenger.Default.Send(result, MessengerTokens.PasswordChangeComplete);
                GalaSoft.MvvmLight.Messaging.Messenger.Default.Send(result, MessengerTokens.CloseChangePwdDialog);
            }
            else
            {
                Message = "Incorrect password";
            }
        }


        #region Cancel

        // Methods exposed to MVVM //-----------------------------------------------------------------------------------//

        /// <summary>
        /// Implements Cancel
        /// </summary>
        private void OnCancel()
        {
            // Cancel reports false on both tokens, so listeners see no change and the dialog
            // closes.
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Send(false, MessengerTokens.PasswordChangeComplete);
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Send(false, MessengerTokens.CloseChangePwdDialog);
        }
        #endregion

        #region Constructor
        /// <summary>
        /// Initializes a new instance of the <see cref="ChangePasswordDialogViewModel"/> class.
        /// </summary>
        public ChangePasswordDialogViewModel(ICurrentUser _user, GasAnalyserManagerService service)
        {
            user = _user;
            Service = service;
            LoginName = "User: " + user.User.LoginName;
            SetFocus = true;
        }
        #endregion
    }
}
