using System.Collections.ObjectModel;
using System;

using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Command;

using System.Windows;
using System.Windows.Threading;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;

using OBLAVIK.Melletor.GasAnalyserManager.Client.Services;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Properties;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.ViewModels
{
    /// <summary>
    /// View model for the instrument progress indicator
    /// </summary>
    public class InstrumentActivityViewModel : ViewModelBase
    {
        private string serialNumber;
        private readonly IMessageBox configurationMessage;
        private string operationTitle;
        private int stageCount;
        private int stage;
        private string stageCountText;
        private String stageDescription;
        private int stepPercent;
        private ObservableCollection <ReportMessage> activityReport = new ObservableCollection<ReportMessage>();
        private bool isVisible;
        private bool canCancel;
        private bool isCancelling;
        private bool isVisibleReport;
        private RelayCommand cancelCommand;
        private bool operationIsInProgress;
        private ConnectedInstrumentsService commsService;


        /// <summary>
        /// Gets and sets the SerialNumber of the instrument being configured
        /// </summary>
        public string SerialNumber
        {
            get => serialNumber;
            set => Set(ref serialNumber, value);
        }

        /// <summary>
        /// Gets and sets the title of the bulk operation being performed, e.g. "Melletor Upload"
        /// </summary>
        public String OperationTitle
        {
            get => operationTitle;
            set => Set(ref operationTitle, value);
        }

        /// <summary>
        /// The number of steps that will be performed in a a bulk operation
        /// </summary>
        public int StageCount
        {
            get => stageCount;
            set => Set(ref stageCount, value);
        }

        /// <summary>
        /// Gets and sets the current stage of the operation
        /// </summary>
        public int Stage
        {
            get => stage;
            set => Set(ref stage, value);
        }
        /// <summary>
        /// Gets and sets the stage indicator text, e.g.  "Operation 3 of 7"
        /// </summary>
        public String StageCountText
        {
            get => stageCountText;
            set => Set(ref stageCountText, value);
        }

        /// <summary>
        /// Gets and sets the stage description text, e.g. "Upload Configuration Items"
        /// </summary>
        public String StageDescription
        {
            get => stageDescription;
            set => Set(ref stageDescription, value);
        }

        /// <summary>
        /// Then percentage complete for the stage, e.g. 100%
        /// </summary>
        public int StepPercent
        {
            get => stepPercent;
            set => Set(ref stepPercent, value);
        }

        /// <summary>
        /// Gets and sets whether the control is visible or not
        /// </summary>
        public bool IsVisible
        {
            get => isVisible;
            set => Set(ref isVisible, value);
        }

        /// <summary>
        /// Gets and sets whether the operation can be cancelled or not
        /// </summary>
        public bool CanCancel
        {
            get => canCancel;
            set
            {
                // Setting CanCancel to true always resets IsCancelling, so a new operation starts
                // with the button showing its normal text.
                Set(ref canCancel, value);
                if (value) IsCancelling = false;
                // Buttons bound to CancelCommand only re-query CanExecute when this is raised, so
                // the enable state follows CanCancel immediately.
                CancelCommand.RaiseCanExecuteChanged();
            }
        }


        /// <summary>
        /// Close the containing window when completed
        /// </summary>
        public Action CloseAction
        {
            get; set;
        }

        /// <summary>
        /// Gets and sets the list of report messages
        /// </summary>
        public ObservableCollection<ReportMessage> ReportList
        {
            get => activityReport;
            set 
            {
                Set(ref activityReport, value);
                
            }
        }
        
        /// <summary>
        /// Gets and sets whether the opartion is in the process of cancelling 
        /// </summary>
        public bool IsCancelling
        {
            get => isCancelling;
            private set 
            {
                // CancelButtonText has no backing field and no change of its own, so both
                // IsCancelling and OperationIsInProgress must raise it by name.
                Set(ref isCancelling, value);
                // make depenedant properties update instantly
                RaisePropertyChanged("CancelButtonText");
            }
        }


        /// <summary>
        /// Gets and sets whether the report is visible or not
        /// </summary>
        public bool IsVisibleReport
        {
            get => isVisibleReport;
            set => Set(ref isVisibleReport, value);
        }

        /// <summary>
        /// Command to cancel the operation
        /// </summary>
        public RelayCommand CancelCommand
        {
            get
            {
                return cancelCommand ?? (cancelCommand = new RelayCommand(() => ExecuteCancel(), () => CanCancel));
            }
        }

        /// <summary>
        /// Returns whether the main operation is in progress
        /// </summary>
        public bool OperationIsInProgress
        {
            get => operationIsInProgress;
            set 
            {
                Set(ref operationIsInProgress, value);
                RaisePropertyChanged("CancelButtonText");
            }
        }

        /// <summary>
        /// The text to show on the cancel/close button
        /// </summary>
        public string CancelButtonText
        {
            // Shows the cancel label while an operation runs and the close label otherwise; the
            // same command does both jobs in ExecuteCancel.
            get => OperationIsInProgress ? Resources.CancelLabel : Resources.CloseLabel;
        }


        /// <summary>
        /// Initializes a new instance of the <see cref="InstrumentActivityViewModel"/> class.
        /// </summary>
        public InstrumentActivityViewModel(ConnectedInstrumentsService ciService)
        {
            // Set before anything else because the CanCancel setter raises CanExecuteChanged on
            // CancelCommand, which creates the command on first access; setting true also clears
            // IsCancelling.
            CanCancel = true;
            // Resolved from the application service provider rather than injected, so the cast
            // throws if IMessageBox is not registered.
            configurationMessage = (IMessageBox)App.GetServiceProvider().GetService(typeof(IMessageBox));
            IsVisible = true;
            commsService = ciService;
            // Overwritten with sample data below when running in the designer.
            SerialNumber = "prod";
            OperationIsInProgress = false;
            if (IsInDesignMode)
            {
                // Code runs in Blend --> create design time data.
                SerialNumber = "GA12345";
                OperationTitle = "Upload Route";
                Stage = 1;
                StageDescription = "Preparing IDs...";
                StageCount = 3;
                StepPercent = 33;
                StageCountText = "2 of 3";
                ReportList = new ObservableCollection<ReportMessage>();
                ReportList.Add(new ReportMessage(ActivityResults.Success, "success thing\nasfds" ));
                ReportList.Add(new ReportMessage(ActivityResults.Info, "info thing\nasfds"));
                ReportList.Add(new ReportMessage(ActivityResults.Failure, "failure thing" ));

            }
        }
        /// <summary>
        /// One command serves as both Close and Cancel: when nothing is running it just closes,
        /// otherwise it asks for confirmation. A second press while already cancelling does
        /// nothing.
        /// </summary>
        private void ExecuteCancel()
        {
            // if the operation has completed or hasn't started
            if (!OperationIsInProgress)
            {
                // Dispatcher.Invoke lets this run from a non-UI thread, since CloseAction and the
                // prompt touch the window.
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    // CloseAction must be assigned by the owner of the window before the command
                    // can run, or this throws.
                    CloseAction();
                    return;
                }));
                

            }
            // OR if the operation is to be cancelled
            else if (!IsCancelling)
            {  
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    if (configurationMessage.Prompt(Resources.CancelConfirmationMessage) == PromptResults.Yes)
                    {
                        // The order matters: the service is told to cancel first, then the state
                        // is flipped so CancelButtonText changes to the close label before the
                        // window closes.
                        commsService.CancelCurrentCommand();
                        StageDescription = "Cancelling, please wait...";
                        IsCancelling = true;
                        OperationIsInProgress = false;
                        CloseAction();
                    }

                        
                    return;
                }));
                

            }
        }
    }
}
