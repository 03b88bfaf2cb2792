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
            InitializeComponent();

            this.Style = (Style)this.FindResource(typeof(Window));
        }

        private void OnCloseServerConnectionDialog(GalaSoft.MvvmLight.Messaging.NotificationMessage<bool> i)
        {
            // Unlike the other dialogs there is no guard, so a second close message would set
            // DialogResult on a closed window and throw.
            DialogResult = i.Content;
            Close();
        }
    }
}
