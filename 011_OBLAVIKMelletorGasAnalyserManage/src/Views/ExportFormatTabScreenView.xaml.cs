using System.Windows.Controls;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Views
{
    public partial class ExportFormatTabScreenView : UserControl
    {
        public ExportFormatTabScreenView()
        {
            InitializeComponent();
        }
    }
}
