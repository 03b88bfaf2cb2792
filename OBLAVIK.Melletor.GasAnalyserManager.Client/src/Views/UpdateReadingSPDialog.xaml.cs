/*
 * Closes the update reading SP window when a bool message arrives on its close token, taking the
 * bool as the dialog result.
 */
using System.Windows;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Views
{
    /// <summary>
    /// Interaction logic for UpdateReadingSPDialog.xaml
    /// </summary>
    public partial class UpdateReadingSPDialog : Window
    {
        public UpdateReadingSPDialog()
        {
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Register<bool>(this, Helpers.MessengerTokens.CloseUpdateReadingSPDialog, i =>
            {
                this.OnCloseUpdateReadingSPDialog(i);
            });
            InitializeComponent();
            // Implicit styles apply only to the exact type, so the style keyed by Window is looked
            // up and assigned here.
            this.Style = (Style)this.FindResource(typeof(Window));
        }

        private void OnCloseUpdateReadingSPDialog(bool i)
        {
            if (this.DialogResult == null)
            {
                DialogResult = i;
                Close();
            }
        }
    }
}
