/*
 * Fills the Templates list with CSV mappings fetched from the application's service; Delete only
 * sends the selected mapping off for confirmation.
 */
using GalaSoft.MvvmLight.Messaging;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Models;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using System.Windows;
using System.Windows.Controls;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Views
{
    /// <summary>
    /// The CSV templates tab: the service's templates, shown again after one is deleted.
    /// </summary>
    public partial class ExportFormatTabScreenView : UserControl
    {
        public ExportFormatTabScreenView()
        {
            InitializeComponent();
            // The message's int is ignored; OnLoaded never reads its null arguments.
            Messenger.Default.Register<int>(this, MessengerTokens.DeleteCsvMappingFromDbComplete, i => OnLoaded(this, null));
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            var gam = (GasAnalyserManagerService)App.ServiceProvider.GetService(typeof(GasAnalyserManagerService));
            // Assigning a new ItemsSource replaces the whole list rather than updating rows.
            Templates.ItemsSource = await gam.GetCsvMappingsAsync();
        }

        private void OnDelete(object sender, RoutedEventArgs e)
        {
            // With nothing selected, or a selection that is not a CsvMapping, nothing is sent.
            if (Templates.SelectedItem is CsvMapping mapping)
            {
                Messenger.Default.Send(mapping, MessengerTokens.DeleteCsvMappingConfirm);
            }
        }
    }
}
