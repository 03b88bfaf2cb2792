/*
 * Runs a password re-check dialog. Confirm asks the service for a token using the service's stored
 * login name and the typed password, then reports whether the token was granted. Cancel reports
 * false. Both paths then send the close message.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Models;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Services;
using System;
using System.Threading.Tasks;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.ViewModels
{
    public class ConfirmPasswordDialogViewModel : ViewModelBase
    {
        #region Properties
        public string LoginName { get; set; }
        /// <summary>
        /// Write-only, so the view can set the password but cannot read it back from this view
        /// model.
        /// </summary>
        public string LoginPassword { private get; set; }
        #endregion

        #region RelayCommands_Binding
        public RelayCommand Confirm
        {
            get
            {
                // Uses an async lambda so the command can await OnConfirm, because RelayCommand
                // itself only takes an Action.
                return _Confirm ?? (_Confirm = new RelayCommand(async () => { await OnConfirm().ConfigureAwait(false); }));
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
        #region BindingFields
        private bool _setFocus;
        #endregion

        private RelayCommand _Confirm;
        private RelayCommand _Cancel;

        readonly ICurrentUser user;
        readonly GasAnalyserManagerService Service;

        /// <summary>
        /// Sets and Gets SetFocus boolean
        /// </summary>
        public bool SetFocus
        {
            get { return _setFocus; }
            set { Set(ref _setFocus, value); }
        }

        #region Constructor
        /// <summary>
        /// Initializes a new instance of the <see cref="ConfirmPasswordDialogViewModel"/> class.
        /// </summary>
        public ConfirmPasswordDialogViewModel(GasAnalyserManagerService service, ICurrentUser _user)
        {
            user = _user;
            Service = service;
            // Display text built from the ICurrentUser login name, prefixed with "User: ".
            LoginName = "User: " + user.LoginName;
            SetFocus = true;
        }
        #endregion
        #region Confirm
        /// <summary>
        /// Implements Confirm
        /// </summary>
        /// <returns></returns>
        private async Task OnConfirm()
        {
            // The login name comes from the service's stored login data, not from the user shown
            // in LoginName. The second item of the tuple is ignored.
            var (loginName, _) = Service.GetLoginData();
            var requestResult = await Service.GetTokenAsync(loginName, LoginPassword).ConfigureAwait(false);
       
            // A positive token value counts as a correct password and is reported as true.
            Messenger.Default.Send((requestResult.Value > 0), MessengerTokens.PasswordCheckComplete);
            // Both OnConfirm and OnCancel send true here. The outcome of the check travels only on
            // PasswordCheckComplete.
            Messenger.Default.Send(true, MessengerTokens.CloseConfirmPwdDialog);
                    
        }
        #endregion

        #region Cancel
        /// <summary>
        /// Implements Cancel
        /// </summary>
        private void OnCancel()
        {
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Send(false, MessengerTokens.PasswordCheckComplete);
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Send(true, MessengerTokens.CloseConfirmPwdDialog);
        }
        #endregion
    }

}
