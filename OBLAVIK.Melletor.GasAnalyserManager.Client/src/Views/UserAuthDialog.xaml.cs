/*
 * Closes the login window on a bool message sent with its close token, and turns Enter key presses
 * into OnEnterKey messages while no result is set, running both handlers on the application
 * dispatcher.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Views
{
    public partial class UserAuthDialog : Window
    {
        public UserAuthDialog()
        {
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Register<bool>(this, Helpers.MessengerTokens.CloseUserAuthDialog, i =>
            {
                this.OnCloseLoginDialog(i);
            });
            this.KeyDown += new KeyEventHandler(AuthWindow_KeyDown);
            InitializeComponent();

            this.Style = (Style)this.FindResource(typeof(Window));
        }

        private void AuthWindow_KeyDown(object sender, KeyEventArgs e)
        {
            var d = System.Windows.Application.Current?.Dispatcher;
            d?.Invoke(() =>
            {
                // Once DialogResult is set the dialog is finishing, so Enter presses no longer
                // send messages.
                if (this.DialogResult == null) {
                    if (e.Key == Key.Enter)
                    {
                        GalaSoft.MvvmLight.Messaging.Messenger.Default.Send("", Helpers.MessengerTokens.OnEnterKey);
                    }
                }
            });
        }

        private void OnCloseLoginDialog(bool i)
        {
            var d = System.Windows.Application.Current?.Dispatcher;
            // Invoke runs synchronously on the UI thread, so a close message sent from a worker
            // thread still sets DialogResult where WPF allows it; without a current Application
            // nothing happens.
            d?.Invoke(() =>
            {
                // A new delegate for the same method and instance compares equal, so this removes
                // the handler added in the constructor.
                this.KeyDown -= new KeyEventHandler(AuthWindow_KeyDown);
                GalaSoft.MvvmLight.Messaging.Messenger.Default.Unregister<bool>(this, Helpers.MessengerTokens.CloseUserAuthDialog);

                if (this.DialogResult == null)
                {
                    DialogResult = i;
                    Close();
                }
            });
        }
    }
}
