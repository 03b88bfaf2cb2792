/*
 * Shows the About window, which its button closes.
 */
using System.Windows;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Views
{
    /// <summary>
    /// Interaction logic for AboutDialog.xaml
    /// </summary>
    public partial class AboutDialog : Window
    {
        public AboutDialog()
        {
            InitializeComponent();

            // Implicit Window styles skip derived window classes, so the shared Window style is
            // fetched and applied explicitly.
            this.Style = (Style)this.FindResource(typeof(Window));
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
