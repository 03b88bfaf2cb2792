/*
 * Closes the options window on a bool message sent with its close token, and runs every close
 * through the view model's closing command before the view model's event subscriptions are
 * dropped.
 */
using OBLAVIK.Melletor.GasAnalyserManager.Client.ViewModels;
using System.Windows;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Views
{
    /// <summary>
    /// Interaction logic for OptionsDialog.xaml
    /// </summary>
    public partial class OptionsDialog : Window
    {
        public OptionsDialog()
        {
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Register<bool>(this, Helpers.MessengerTokens.CloseOptionsDialog, i =>
            {
                this.OnCloseOptionsDialog(i);
            });
            InitializeComponent();

            this.Style = (Style)this.FindResource(typeof(Window));
        }

        private void OnCloseOptionsDialog(bool i)
        {
            if (this.DialogResult == null)
            {
                DialogResult = i;
                Close();
            }
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);
            // Unsaved changes are asked about first; a close the user declines stays open.
            ((OptionsDialogViewModel)this.DataContext).Closing.Execute(e);
            // Unsubscribing only when the close goes ahead keeps a cancelled close from leaving an
            // open dialog whose view model no longer receives events.
            if (!e.Cancel) ((OptionsDialogViewModel)this.DataContext).UnsubscribeEvents();
        }
    }
}
