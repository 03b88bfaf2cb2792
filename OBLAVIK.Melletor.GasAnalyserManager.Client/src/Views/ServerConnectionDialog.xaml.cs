using System.Windows;
using System.Windows.Threading;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Views
{
    /// <summary>
    /// Interaction logic for ServerConnectionDialog.xaml
    /// </summary>
    public partial class ServerConnectionDialog : Window
    {
        public ServerConnectionDialog()
        {
            // Expects a NotificationMessage<bool>; a plain bool sent on this token does not reach
            // this handler.
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Register<GalaSoft.MvvmLight.Messaging.NotificationMessage<bool>>(this, Helpers.MessengerTokens.CloseServerConnectionDialog, i =>
            {
                this.OnCloseServerConnectionDialog(i);
            });
            this.Closed += (s, e) => GalaSoft.MvvmLight.Messaging.Messenger.Default.Unregister(this);
            InitializeComponent();

            this.Style = (Style)this.FindResource(typeof(Window));
        }

        private void OnCloseServerConnectionDialog(GalaSoft.MvvmLight.Messaging.NotificationMessage<bool> i)
        {
            // The registration is removed when the window closes, so later close messages are not
            // received; DialogResult can only be set when the window was shown modally.
            try
            {
                DialogResult = i.Content;
            }
            catch (System.InvalidOperationException)
            {
            }
            Close();
        }
    }
}
