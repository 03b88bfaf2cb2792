/*
 * A user control whose code-behind only loads its XAML markup in the constructor.
 */
using System.Windows.Controls;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Views
{
    public partial class ReadingsTabView : UserControl
    {
        public ReadingsTabView()
        {
            InitializeComponent();
        }
    }
}
