/*
 * The data export tab's code-behind only builds the controls its markup declares.
 */
using System.Windows.Controls;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Views
{
    public partial class DataExportTabView : UserControl
    {
        public DataExportTabView()
        {
            InitializeComponent();
        }
    }
}
