/*
 * Hosts the data import window. A bool on the CloseDataImportDialog token sets the dialog result
 * and closes the window. The browse handler writes the chosen file path into the view model bound
 * to the clicked control.
 */
using GalaSoft.MvvmLight.Messaging;
using System.Windows;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Views
{
    /// <summary>
    /// Interaction logic for DataImportDialog.xaml
    /// </summary>
    public partial class DataImportDialog : Window
    {
        public DataImportDialog()
        {
            Messenger.Default.Register<bool>(this, Helpers.MessengerTokens.CloseDataImportDialog, (i) => OnCloseDataImportDialog(i));

            InitializeComponent();

            this.Style = (Style)this.FindResource(typeof(Window));
        }

        /// <summary>
        /// The DF3 file of a DataField import.
        /// </summary>
        private void OnBrowseDataField(object sender, RoutedEventArgs e)
        {
            // The sender's DataContext must be a DataFieldDataConverter, or the cast below throws;
            // cancelling the picker leaves the current file name untouched.
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "DataField files (*.df3;*.csv)|*.df3;*.csv|All files (*.*)|*.*" };
            if (dialog.ShowDialog() == true)
            {
                ((ImportDataReader.ViewModels.DataFieldDataConverter)((FrameworkElement)sender).DataContext).DataFieldFilename = dialog.FileName;
            }
        }

        private void OnCloseDataImportDialog(bool i)
        {
            if (!this.DialogResult.HasValue)
            {
                this.DialogResult = i;
                this.Close();
            }
        }
    }
}
