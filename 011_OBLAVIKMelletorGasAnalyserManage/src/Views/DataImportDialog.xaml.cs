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
        /// The DialogResult guard makes repeated close messages harmless; only the first sets the
        /// result and closes.
        /// </summary>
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
