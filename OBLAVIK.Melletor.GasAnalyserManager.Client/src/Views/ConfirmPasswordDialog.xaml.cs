/*
 * Shows the password confirmation window and closes it when a bool arrives on the
 * CloseConfirmPwdDialog token, with that bool as the dialog result.
 */
using GalaSoft.MvvmLight.Messaging;
using OBLAVIK.Melletor.GasAnalyserManager.Client.ViewModels;
using System.Windows;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Views
{
    /// <summary>
    /// Interaction logic for ConfirmPasswordDialog.xaml
    /// </summary>
    public partial class ConfirmPasswordDialog : Window
    {
        public ConfirmPasswordDialog()
        {
            Messenger.Default.Register<bool>(this, Helpers.MessengerTokens.CloseConfirmPwdDialog, OnCloseConfirmDialog);
            InitializeComponent();
            this.Style = (Style)this.FindResource(typeof(Window));
        }

        private void OnCloseConfirmDialog(bool i)
        {
            // Invoke runs the close on the UI thread whatever thread sent the message; if no
            // application is running, nothing happens.
            System.Windows.Threading.Dispatcher disp = Application.Current?.Dispatcher;
            if (disp is null)
            {
                return;
            }

            disp.Invoke(() => { 
            if (!this.DialogResult.HasValue)
            {
                this.DialogResult = i;
                this.Close();
            }
            });
        }
    }
}
