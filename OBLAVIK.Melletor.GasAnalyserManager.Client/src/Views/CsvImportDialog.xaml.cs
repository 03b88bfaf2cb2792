/*
 * Lets the user pick a CSV file for import. Each bool on the CSVSearch token opens a file picker,
 * and a confirmed choice goes back as a (file name, bool) tuple on CSVSearchComplete. A bool on
 * CloseCsvImportDialog stops further searches and sets the dialog result.
 */
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Win32;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;
using System.Windows;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Views
{
    /// <summary>
    /// Interaction logic for CsvImportDialog.xaml
    /// </summary>
    public partial class CsvImportDialog : Window
    {
        /// <summary>
        /// Stays true until the first search, so the import notice appears once per dialog
        /// instance.
        /// </summary>
        bool showAlert;
        public CsvImportDialog()
        {
            showAlert = true;
            Messenger.Default.Register<bool>(this, Helpers.MessengerTokens.CloseCsvImportDialog, (i) => OnCloseCsvImportDialog(i));
           Messenger.Default.Register<bool>(this, Helpers.MessengerTokens.CSVSearch, (i) => OnCSVSearch(i));
                       
            InitializeComponent();

            this.Style = (Style)this.FindResource(typeof(Window));
        }

        private void OnCSVSearch(bool i)
        {

            if (showAlert)
            {
                System.Windows.MessageBox.Show("This feature lets you import only IDs data stored in CSV files. Make sure to use the correct file to import the correct data");
                showAlert = false;
            }
            OpenFileDialog openFileDialog1 = new OpenFileDialog
            {
                Filter = "Comma-Separated Values File(*.csv)|*.csv"
            };

            var test = openFileDialog1.ShowDialog();
            // ShowDialog returns false or null when the user cancels, and then nothing is sent.
            if (test == true)
            {
                Messenger.Default.Send((openFileDialog1.FileName, i), Helpers.MessengerTokens.CSVSearchComplete);

            }
        }
        private void OnCloseCsvImportDialog(bool i)
        {
            // Unregistering first means a search message arriving after the close request opens no
            // further picker.
            Messenger.Default.Unregister<bool>(this, Helpers.MessengerTokens.CSVSearch);
            if (!this.DialogResult.HasValue)
            {
                // Setting DialogResult on a window shown with ShowDialog also closes it, so no
                // Close call follows.
                this.DialogResult = i;
            }     
        }
    }
}
