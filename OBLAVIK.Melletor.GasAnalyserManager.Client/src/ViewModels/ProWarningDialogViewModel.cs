/*
 * Backs a confirmation dialog that carries a "do not show this alert" flag, which starts as false.
 * Confirm broadcasts the flag under ProWarningChanged and then asks the dialog to close with true.
 * Cancel only asks it to close with false, so the flag is never sent.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Models;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.ViewModels
{
    public class ProWarningDialogViewModel : ViewModelBase
    {
        private bool doNotShowAlert;

        public bool DoNotShowAlert
        {
            get => doNotShowAlert;
            set => Set(ref doNotShowAlert, value);
        }

        public ProWarningDialogViewModel()
        {
            DoNotShowAlert = false;
        }

        #region Command: Confirm
        private RelayCommand confirmCommand;
        public RelayCommand ConfirmCommand
        {
            get
            {
                // The command is built on first access and the same instance is reused afterwards.
                confirmCommand = confirmCommand ?? new RelayCommand(Confirm);
                return confirmCommand;
            }
        }

        private void Confirm()
        {
            // The flag goes out before the close request, so it is handled while the dialog is
            // still open.
            Messenger.Default.Send(DoNotShowAlert, MessengerTokens.ProWarningChanged);
            // Close the dialog
            Messenger.Default.Send(true, MessengerTokens.CloseProWarningDialog);
        }
        #endregion
        
        #region Command: Cancel
        private RelayCommand cancelCommand;
        public RelayCommand CancelCommand
        {
            get
            {
                cancelCommand = cancelCommand ?? new RelayCommand(ExecuteCancel);
                return cancelCommand;
            }
        }

        /// <summary>
        /// No ProWarningChanged message is sent here, so a ticked checkbox has no effect when the
        /// dialog is cancelled.
        /// </summary>
        private void ExecuteCancel()
        {
            // Close the dialog and return false
            Messenger.Default.Send(false, MessengerTokens.CloseProWarningDialog);
        }
        #endregion
        
        
    }
}
