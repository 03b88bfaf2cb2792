using System;

namespace OBLAVIK.Instruments.Communications
{
    /// <summary>
    /// Start runs the update in the background. Progress comes through ProgressReport, and the end
    /// comes through Completed together with Status and Reason.
    /// </summary>
    public interface IFirmwareUpdate
    {

        FirmwareUpdateConfiguration Configuration { get; set; }

        /// <summary>
        /// Firmware update process has stopped doing stuff
        /// </summary>
        event EventHandler<FirmwareUpdateCompletionEventArgs> Completed;

        /// <summary>
        /// Firmware update progress message
        /// </summary>
        event EventHandler<FirmwareUpdateProgressEventArgs> ProgressReport;


        /// <summary>
        /// Current status of the update operation
        /// </summary>
        FirmwareUpdateStatuses Status { get; set; }

        /// <summary>
        /// Reason for the current status
        /// </summary>
        FirmwareUpdateReasons Reason { get; set; }

        /// <summary>
        /// Begin the firmware update on a background thread. Poll the "State" and "Reason" variables or register for the "Completed" event to get the status change when it's finished
        /// </summary>
        /// <param name="fileOrFolder"></param>
        void Start(string fileOrFolder);

        /// <summary>
        /// Abort the firmware update, call this if your app crashes or the user wants to abort it
        /// </summary>
        void Abort();
    }

    /// <summary>
    /// Reason for a failure of firmware upgrade process
    /// </summary>
    public enum FirmwareUpdateReasons
    {
        /// <summary>
        /// Occurs if the firmware update completes or is in progress
        /// </summary>
        NoReason = 0,

        /// <summary>
        /// The instrument did not accept the request to change to bootloader communications mode
        /// </summary>
        CommunicationsModeChangeFailed = 1,
        /// <summary>
        /// No firmware update file(s) were found at the supplied location
        /// </summary>
        UpdateNotFound = 2,
        /// <summary>
        /// Firmware update file is corrupt or not a proper firmware update file
        /// </summary>
        ImageIsNotValid = 3,
        /// <summary>
        /// The instrument already has this version
        /// </summary>
        AlreadyHasThisVersion = 4,
        /// <summary>
        /// A firmware update file was not found on the instrument.
        /// </summary>
        NoUpdateImageFound = 5,
        /// <summary>
        /// An exception occured, check the progress messages and application trace log
        /// </summary>
        ExceptionOccurred = 6,
        /// <summary>
        /// The update is not valid for this serial number
        /// </summary>
        UpdateIsNotApplicableToSerialNumber = 7,
        /// <summary>
        /// The update is not valid for this model
        /// </summary>
        UpdateIsNotApplicableToModel = 8,
        /// <summary>
        /// The Instrument did not restart after the update
        /// </summary>
        DidNotRestart = 9,
        /// <summary>
        /// The User cancelled the update process
        /// </summary>
        CancelledByUser = 10,
        /// <summary>
        /// The instrument failed to connected. Check bluetooth is ok, instrument is awake
        /// </summary>
        FailedToConnect = 11,
        /// <summary>
        /// The operation completed successfully
        /// </summary>
        Success = 12,
        /// <summary>
        /// The operation failed
        /// </summary>
        Failure = 13,
    }

    /// <summary>
    /// Status of the ongoing firmware update
    /// </summary>
    public enum FirmwareUpdateStatuses
    {
        /// <summary>
        /// Firmware update cannot start
        /// </summary>
        CannotStart = 0,

        /// <summary>
        /// The operation will continue automatically when the requested instrument is booted in USB or bluetooth
        /// </summary>
        WaitingForAutomaticConnection = 1,

        /// <summary>
        /// Operator is supposed to procure a USB or Bluetooth communications link, the progress messages will inform
        /// </summary>
        Connected = 2,
        /// <summary>
        /// Firmware update file was accepted, ready to begin erasing
        /// </summary>
        PreparingImage = 3,
        /// <summary>
        /// Erasing the flash in instrument
        /// </summary>
        Erasing = 4,
        /// <summary>
        /// All flash has been erased and is ready to be written
        /// </summary>
        Erased = 5,
        /// <summary>
        /// Writing the data to the instrument
        /// </summary>
        Writing = 6,
        /// <summary>
        /// Verifying the written contents match the file exactly
        /// </summary>
        Verifying = 7,
        /// <summary>
        /// Written data matched original file, image is now ready to restart
        /// </summary>
        Verified = 8,
        /// <summary>
        /// Failed to connect to the required bootloader communications bus
        /// </summary>
        FailedToConnect = 9,
        /// <summary>
        /// The instrument is restarting
        /// </summary>
        Restarting = 10,
        /// <summary>
        /// The full update process completed successfully, everything is tickety boo, you can highlight and delete the firmware update file
        /// </summary>
        Restarted = 11,
        /// <summary>
        /// Firmware update finished after a restart
        /// </summary>
        FinishedSuccessfully = 12,
        /// <summary>
        /// Firmware update finished with a failure
        /// </summary>
        FinishedWithFailure = 13,
        /// <summary>
        /// Checking if this updater supports/can be applied to this unit
        /// </summary>
        CheckingApplicability = 14,
        /// <summary>
        /// User prematurely terminated the update
        /// </summary>
        FinishedPrematurely = 15,
        /// <summary>
        /// Written the data to the instrument but not verified
        /// </summary>
        WritingCompleted = 16,
    }
}
