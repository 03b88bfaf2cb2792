using System.Windows;
using System.Windows.Controls;
using GalaSoft.MvvmLight.Messaging;
using System.Windows.Forms;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.UserControls
{
	/// <summary>
	/// Interaction logic for InstrumentDataLogging.xaml
	/// </summary>
	public partial class InstrumentDataLogging : System.Windows.Controls.UserControl
	{
        public InstrumentDataLogging()
        {
            // Registered before InitializeComponent, so the dialog can be requested even before
            // the visual tree is built; the payload string is ignored.
            Messenger.Default.Register<string>(this, MessengerTokens.ExportLogToCSVSearch, (i) => { OnExportLogToCsvSearch(); });

			InitializeComponent();
        }

        private void OnExportLogToCsvSearch()
        {
            var sfd = new SaveFileDialog();
            sfd.Filter = "Comma-Separated Values File(*.csv)|*.csv";

            // Only an OK result sends the chosen path on; a cancelled dialog sends nothing, so
            // listeners must not wait for a reply.
            if (sfd.ShowDialog() == DialogResult.OK)
            {
                Messenger.Default.Send(sfd.FileName, MessengerTokens.ExportLogToCSVSearchComplete);
            }
        }
    }
}
