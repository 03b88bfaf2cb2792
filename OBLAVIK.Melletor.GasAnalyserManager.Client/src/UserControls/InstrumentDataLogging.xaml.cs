/*
 * Lets the user pick a CSV file path when the view model asks for a log export. It also rebuilds
 * the log grid's columns whenever the logged channel set changes. Both links are set up once, in
 * the constructor.
 */
using System.Windows;
using System.Windows.Controls;
using GalaSoft.MvvmLight.Messaging;
using System.Windows.Forms;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Models;
using OBLAVIK.Melletor.GasAnalyserManager.Client.ViewModels;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.UserControls
{
	/// <summary>
	/// Interaction logic for InstrumentDataLogging.xaml
	/// </summary>
	public partial class InstrumentDataLogging : System.Windows.Controls.UserControl
	{
        public InstrumentDataLogging()
        {
            Messenger.Default.Register<string>(this, MessengerTokens.ExportLogToCSVSearch, (i) => { OnExportLogToCsvSearch(); });

			InitializeComponent();

            // The log grid has a column a logged channel, named as a row's values are (DataLogColumns, set at each start).
            var logging = (InstrumentDataLoggingViewModel)DataContext;
            logging.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName != nameof(InstrumentDataLoggingViewModel.DataLogColumns)) return;
                // Columns are cleared first so a new channel set does not keep old columns; e.g.
                // channels CO2 and O2 give three columns bound to TimeStamp, LogValues[CO2] and
                // LogValues[O2].
                LogGrid.Columns.Clear();
                LogGrid.Columns.Add(new DataGridTextColumn { Header = "Timestamp", Binding = new System.Windows.Data.Binding(nameof(LoggingDataTableRow.TimeStamp)) });
                foreach (var column in logging.DataLogColumns)
                    LogGrid.Columns.Add(new DataGridTextColumn { Header = column, Binding = new System.Windows.Data.Binding(nameof(LoggingDataTableRow.LogValues) + "[" + column + "]") });
            };
        }

        private void OnExportLogToCsvSearch()
        {
            var sfd = new SaveFileDialog();
            sfd.Filter = "Comma-Separated Values File(*.csv)|*.csv";

            // Only a confirmed choice sends the chosen path back on the completion token; on
            // cancel no message is sent at all.
            if (sfd.ShowDialog() == DialogResult.OK)
            {
                Messenger.Default.Send(sfd.FileName, MessengerTokens.ExportLogToCSVSearchComplete);
            }
        }
    }
}
