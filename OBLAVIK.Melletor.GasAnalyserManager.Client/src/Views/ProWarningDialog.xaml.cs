/*
 * Closes the pro warning window when a bool message arrives on its close token, taking the bool as
 * the dialog result.
 */
using System.Windows;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Views
{
    /// <summary>
    /// Interaction logic for ProWarningDialog.xaml
    /// </summary>
    public partial class ProWarningDialog : Window
    {
        public ProWarningDialog()
        {
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Register<bool>(this, Helpers.MessengerTokens.CloseProWarningDialog, i =>
            {
                this.OnCloseProWarningDialog(i);
            });
            InitializeComponent();

            // Implicit styles match only the exact type, so this subclass fetches the style keyed
            // by Window explicitly.
            this.Style = (Style)this.FindResource(typeof(Window));
        }

        private void OnCloseProWarningDialog(bool i)
        {
            if (this.DialogResult == null)
            {
                DialogResult = i;
                Close();
            }
        }
    }
}
