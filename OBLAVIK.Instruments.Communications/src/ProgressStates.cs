/// <summary>
/// States of a transfer process
/// </summary>
public enum ProgressStates
{
    /// <summary>
    /// UI is initialising, cannot abort process
    /// </summary>
    Initialising = 0,
    /// <summary>
    /// Process is ready to run (or aborted)
    /// </summary>
    Ready = 1,
    /// <summary>
    /// Process is processing before the transfer
    /// </summary>
    ProcessingBeforeTransfer = 2,
    /// <summary>
    /// Process is transferring data
    /// </summary>
    Transferring = 3,
    /// <summary>
    /// Process is processing after the transfer
    /// </summary>
    ProcessingAfterTransfer = 4,
    /// <summary>
    /// Process has successfully completed with no errors or issues
    /// </summary>
    CompletedOK = 5,
    /// <summary>
    /// Process has completed but there were warning messages that users need to know about. No errors though.
    /// </summary>
    CompletedWithWarnings = 6,
    /// <summary>
    /// Process has completed but with errors messages that users need to know about.
    /// </summary>
    CompletedWithErrors = 7
};
