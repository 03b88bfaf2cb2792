using System.Windows;
using System.Windows.Controls;
using OBLAVIK.Melletor.GasAnalyserManager.Client.ViewModels;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Views
{
    /// <summary>
    /// The technicians, loaded from the service when first shown.
    /// </summary>
    public partial class TechniciansView : UserControl
    {
        public TechniciansView()
        {
            InitializeComponent();
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            await ((TechnicianEditorViewModel)DataContext).Initialise();
        }
    }
}
