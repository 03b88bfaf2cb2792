using System.Windows;
using System.Windows.Controls;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Services;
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

        /// <summary>
        /// The list is filled before the signed-in user's permissions are applied, as Upload needs both.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            var user = ((ICurrentUser)App.ServiceProvider.GetService(typeof(ICurrentUser))).User;
            var editor = (TechnicianEditorViewModel)DataContext;
            await (user != null ? editor.Initialise(user.UserId, user.Role.UserPermissions) : editor.Initialise());
        }
    }
}
