/*
 * Closes the multi-SP window when a bool message arrives on its close token, using that bool as
 * the dialog result, and applies the shared window style.
 */
using System.Windows;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Views
{
    /// <summary>
    /// Interaction logic for MultiSPDialog.xaml
    /// </summary>
    public partial class MultiSPDialog : Window
    {
        public MultiSPDialog()
        {
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Register<bool>(this, Helpers.MessengerTokens.CloseMultiSPDialog, i =>
            {
                this.OnCloseMultiSPDialog(i);
            });
            InitializeComponent();

            this.Style = (Style)this.FindResource(typeof(Window));
        }

        private void OnCloseMultiSPDialog(bool i)
        {
            // Only the first close message acts; a later one finds DialogResult already set and is
            // ignored.
            if (this.DialogResult == null)
            {
                DialogResult = i;
                Close();
            }
        }
    }
}
