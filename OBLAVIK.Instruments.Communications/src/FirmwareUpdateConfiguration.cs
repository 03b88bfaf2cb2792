using System;

namespace OBLAVIK.Instruments.Communications
{
    /// <summary>
    /// Options for a firmware update, handed to IInstrument.PrepareForFirmwareUpdateAsync.
    /// </summary>
    public class FirmwareUpdateConfiguration
    {
        public UpdateModes UpdateMode { get; set; }

        /// <summary>
        /// Flags byte sent with the start-update command.
        /// </summary>
        public byte UpdateFlags { get; set; }

        /// <summary>
        /// Upload the files but leave out the files that start the installation.
        /// </summary>
        public bool DoNotWriteTriggerFiles { get; set; }

        public bool DoNotWriteAnyFiles { get; set; }
    }

    /// <summary>
    /// Raised through IFirmwareUpdate.Completed when the update stops.
    /// </summary>
    public class FirmwareUpdateCompletionEventArgs : EventArgs
    {
        public FirmwareUpdateReasons Reason { get; }
        public string Message { get; }
        public object Tag { get; set; }

        public FirmwareUpdateCompletionEventArgs(FirmwareUpdateReasons reason, string message = null)
        {
            Reason = reason;
            Message = message;
        }
    }

    /// <summary>
    /// Raised through IFirmwareUpdate.ProgressReport.
    /// </summary>
    public class FirmwareUpdateProgressEventArgs : EventArgs
    {
        public FirmwareUpdateStatuses Status { get; set; }
        public string Message { get; set; }
        public int Percentage { get; set; }
    }

    /// <summary>
    /// Passed to IInstrument.Removed when an instrument is lost.
    /// </summary>
    public class InstrumentRemovedEventArgs : EventArgs
    {
        public IInstrument Instrument { get; set; }
        public string DevicePath { get; set; }
        public string SerialNumber { get; set; }
    }
}
