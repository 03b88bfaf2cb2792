using System.Windows.Controls;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Views
{
    /// <summary>
    /// The bump gas mixes.
    /// </summary>
    public partial class GasMixesView : UserControl
    {
        public GasMixesView()
        {
            InitializeComponent();
        }
    }
}
