using GalaSoft.MvvmLight.Messaging;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;
using System.Windows;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Views
{
    /// <summary>
    /// Exception popup for unhandled exceptions
    /// </summary>
    public partial class ExceptionDialog : Window
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ExceptionDialog"/> class.
        /// </summary>
        public ExceptionDialog()
        {
            // Registering before InitializeComponent means a close request sent while the window
            // is still being built is already handled. The registration is removed once the
            // window has closed.
            Messenger.Default.Register<NotificationMessage<bool>>(
                this,
                MessengerTokens.CloseExceptionDialog,
                i => OnCloseExceptionDialog(i));
            Closed += (s, e) => Messenger.Default.Unregister(this);

            InitializeComponent();
            Style = (Style)FindResource(typeof(Window));
        }

        /// <summary>
        /// Called when the close exception dialog is notificated.
        /// </summary>
        /// <param name="i">The i.</param>
        private void OnCloseExceptionDialog(NotificationMessage<bool> i)
        {
            // The bool content becomes the dialog result.
            DialogResult = i.Content;
            Close();
        }
    }
}
