using System;
using System.ComponentModel;
using System.Windows;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Views
{
    /// <summary>
    /// Inteface monitor window which shows all serial communications to instruments and app
    /// </summary>
    public partial class InstrumentActivityMonitor : Window
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="InstrumentActivityMonitor"/> class.
        /// </summary>
        public InstrumentActivityMonitor()
        {
            InitializeComponent();
            Style = (Style)FindResource(typeof(Window));
            ((ViewModels.InstrumentActivityViewModel)DataContext).CloseAction = new Action(() =>
            {
                // Hiding instead of closing keeps this instance and its communication log alive.
                Visibility = Visibility.Hidden;
            });
        }

        /// <summary>
        /// Instrument Activity window closing event handler
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="e">Event arguments</param>
        private void InstrumentActivityWindow_Closing(object sender, CancelEventArgs e)
        {
            // Closing is always cancelled, so the monitor window is never destroyed and can be
            // shown again.
            e.Cancel = true;

            // call close command
            ((ViewModels.InstrumentActivityViewModel)DataContext).CancelCommand.Execute(null);
        }
    }
}
