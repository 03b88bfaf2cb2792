using GalaSoft.MvvmLight.Messaging;
using OBLAVIK.Instruments.Communications;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Properties;
using System;
using System.ComponentModel;
using System.Windows;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Views
{
    /// <summary>
    /// Firmware update dialog
    /// </summary>
    public partial class FirmwareUpdateDialog : Window
    {
        /// <summary>
        /// Instrument parameter
        /// </summary>
        public IInstrument Instrument
        {
            // DataContext must already be a FirmwareUpdateDialogViewModel, set in XAML; otherwise
            // getting or setting Instrument throws.
            get => ((ViewModels.FirmwareUpdateDialogViewModel)DataContext).Instrument;
            set => ((ViewModels.FirmwareUpdateDialogViewModel)DataContext).Instrument = value;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FirmwareUpdateDialog"/> class.
        /// </summary>
        public FirmwareUpdateDialog()
        {
            InitializeComponent();
            // The explicit lookup applies the shared window style, which a Window subclass does
            // not pick up by itself.
            Style = (Style)FindResource(typeof(Window));
            ((ViewModels.FirmwareUpdateDialogViewModel)DataContext).CloseAction = new Action(() =>
            {
                Close();
            });
        }

        /// <summary>
        /// Handles the OnClosing event of the FirmwareUpdateDialog control.
        /// Displays a message that the window cannot be closed when the update is in progress
        /// Requests a disconnect from the instrument after a successful update
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="CancelEventArgs"/> instance containing the event data.</param>
        private void FirmwareUpdateDialog_OnClosing(object sender, CancelEventArgs e)
        {
            // While an update runs the close is cancelled, whatever asked for it, including the
            // view model's CloseAction.
            if (((ViewModels.FirmwareUpdateDialogViewModel)DataContext).IsUpdateStarted)
            {
                e.Cancel = true;
                MessageBox.Show(Properties.Resources.FWUpdateWindowCannotBeClosedMessage, (string)Application.Current.Resources["AppName"], MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else if (((ViewModels.FirmwareUpdateDialogViewModel)DataContext).isUpdateFinishedSuccessfully)
            {
                // Runs only when the close goes ahead after a successful update, so the disconnect
                // is requested once, as the window closes, and never while the update is still
                // running.
                Messenger.Default.Send(string.Empty, MessengerTokens.DisconnectAfterFwUpdate);
            }
        }
    }
}
