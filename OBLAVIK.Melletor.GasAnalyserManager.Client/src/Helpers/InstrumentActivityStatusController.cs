using GalaSoft.MvvmLight.Messaging;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Services;
using OBLAVIK.Melletor.GasAnalyserManager.Client.ViewModels;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Views;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers
{
    /// <summary>
    /// Controls the instrument activity status monitor
    /// </summary>
    /// <seealso cref="OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers.IInstrumentActivityStatus" />
    class InstrumentActivityStatusController : IInstrumentActivityStatus
    {
        private InstrumentActivityMonitor monitorDialog = null;
        private InstrumentActivityViewModel model = null;
        private Window parentWindow = null;

        /// <summary>
        /// Initializes a new instance of the <see cref="InstrumentActivityStatusController" /> class.
        /// </summary>
        public InstrumentActivityStatusController()
        {
            // The messenger registration uses this instance as the recipient, so Begin, Update and
            // End messages go to whichever controller was constructed.
            Messenger.Default.Register<BeginInstrumentActivity>(this, (m) => Begin(m));
            Messenger.Default.Register<UpdateInstrumentActivity>(this, (m) => Update(m));
            Messenger.Default.Register<EndInstrumentActivity>(this, (m) => End(m));
        }

        /// <summary>
        /// Begins the an instrument activity.
        /// </summary>
        /// <param name="begin">The begin message.</param>
        public void Begin(BeginInstrumentActivity begin)
        {
            // If the sender is not a Window, the window is null and End does not re-enable any
            // window.
            Begin(begin.Sender as Window, begin.Title, begin.SerialNumber, begin.Stages);
        }

        /// <summary>
        /// Begins the an instrument activity.
        /// </summary>
        /// <param name="window">The window.</param>
        /// <param name="title">The title.</param>
        /// <param name="serialNumber">The serial number.</param>
        /// <param name="stages">The number of stages for this activity.</param>
        public void Begin(Window window, string title, string serialNumber, int stages)
        {
            // All model and dialog access is marshalled to the UI thread, because messages may
            // arrive from background operations.
            System.Windows.Application.Current.Dispatcher.Invoke(
                () =>
                {
                    // One dialog is created and reused for later activities. Its owner is fixed at
                    // creation, preferring the application's main window over the caller's window.
                    if (monitorDialog == null)
                    {
                        monitorDialog = new InstrumentActivityMonitor();

                        var main = Application.Current?.MainWindow;
                        monitorDialog.Owner = main ?? Window.GetWindow(window);
                    }

                    // The model comes from the dialog's DataContext, so the view must set it to an
                    // InstrumentActivityViewModel. Earlier reports are cleared for each new
                    // activity.
                    model = monitorDialog.DataContext as InstrumentActivityViewModel;
                    model.ReportList.Clear();

                    // set up good defaults
                    model.OperationTitle = title;
                    model.StageCount = stages;
                    model.Stage = 0;
                    model.StageDescription = title;
                    model.SerialNumber = serialNumber;
                    model.CanCancel = true;
                    model.OperationIsInProgress = true;

                    // The dialog is only shown if it is not already visible, so a second Begin
                    // while it is open just resets the model.
                    if (monitorDialog.Visibility != Visibility.Visible)
                    {
                        // parentWindow is assumed to be disabled - enable it at the appropriate time to prevent additional calls to Begin
                        parentWindow = window;

                        // ShowDialog blocks until the dialog closes. It is queued from another
                        // task so that this Invoke returns and the caller is not held up.
                        Task.Run(() => System.Windows.Application.Current.Dispatcher.Invoke(() => { monitorDialog.ShowDialog(); }));
                    }
                });
        }

        /// <summary>
        /// Updates the stage and stage progress for this current instrument activity.
        /// </summary>
        /// <param name="m">The message.</param>
        private void Update(UpdateInstrumentActivity m)
        {
            Update(m.CurrentStage, m.StageMessage, m.StagePercentCompleted);
        }

        /// <summary>
        /// Updates the stage and stage progress for this current instrument activity.
        /// </summary>
        /// <param name="currentStage">The current stage.</param>
        /// <param name="stageMessage">The stage message.</param>
        /// <param name="stagePercentCompleted">The stage percent completed.</param>
        public void Update(int currentStage, string stageMessage, int stagePercentCompleted)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(
                () =>
                {
                    // Begin must have run first, otherwise model is null.
                    model.Stage = currentStage;
                    model.StageDescription = stageMessage;
                    model.StepPercent = stagePercentCompleted;

                });
        }

        /// <summary>
        /// Ends the instrument activity.
        /// </summary>
        /// <param name="result">The result.</param>
        public void End(EndInstrumentActivity result)
        {
            End(result.Result);
        }

        /// <summary>
        /// Ends the instrument activity.
        /// </summary>
        /// <param name="result">The result of the activity.</param>
        public void End(ActivityResults result)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(
                () => {
                    // Cancelled activities do not force the report area visible. Every other
                    // result opens it.
                    if (result != ActivityResults.Cancelled)
                    {
                        model.IsVisible = true;
                        model.IsVisibleReport = true;
                    }

                    model.StageDescription = result.ToString();
                    // This re-enables the window that started the activity. It is skipped if Begin
                    // was given no window.
                    if (parentWindow != null)
                        parentWindow.IsEnabled = true;

                    model.OperationIsInProgress = false;
                });

        }

        /// <summary>
        /// Adds a report message to the current instrument activity.
        /// </summary>
        /// <param name="message"></param>
        public void AddReport(ReportMessage message)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(
                () =>
                {
                    // Reports go to the list that Begin cleared, so only the current activity's
                    // messages are shown.
                    model.ReportList.Add(message);
                });
        }
    }
}
