/*
 * Closes the reading tags activity window when a bool message arrives on its close token, passing
 * the bool through as the dialog result.
 */
using System.Windows;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Views
{
    /// <summary>
    /// Interaction logic for ReadingTagsActivityDialog.xaml
    /// </summary>
    public partial class ReadingTagsActivityDialog : Window
    {
        public ReadingTagsActivityDialog()
        {
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Register<bool>(this, Helpers.MessengerTokens.CloseReadingTagsDialog, i =>
            {
                this.OnCloseReadingTagsDialog(i);
            });
            InitializeComponent();

            this.Style = (Style)this.FindResource(typeof(Window));
        }

        private void OnCloseReadingTagsDialog(bool i)
        {
            // Acting only while DialogResult is null makes repeated close messages harmless: the
            // first one decides the result.
            if (this.DialogResult == null)
            {
                DialogResult = i;
                Close();
            }
        }
    }
}
