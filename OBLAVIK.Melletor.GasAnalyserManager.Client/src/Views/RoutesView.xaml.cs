/*
 * A user control whose code-behind does nothing beyond loading its XAML markup in the constructor.
 */
using System.Windows.Controls;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Views
{
    /// <summary>
    /// The sampling routes.
    /// </summary>
    public partial class RoutesView : UserControl
    {
        public RoutesView()
        {
            InitializeComponent();
        }
    }
}
