namespace OBLAVIK.Melletor.GasAnalyserManager.Service.Client
{
    /// <summary>
    /// Progress of an offline store operation (download, upload), sent to the screens by message.
    /// </summary>
    public class StorageProgressArgs
    {
        public StorageProgressArgs(bool opRunning, string message, int percentage = 0, int percentageMax = 0)
        {
            this.OpRunning = opRunning;
            this.Message = message;
            this.Percentage = percentage;
            this.PercentageMax = percentageMax;
        }

        /// <summary>Gets a value indicating whether the operation is still running.</summary>
        public bool OpRunning { get; }

        /// <summary>Gets the text of the current step.</summary>
        public string Message { get; }

        /// <summary>Gets the number of the current step.</summary>
        public int Percentage { get; }

        /// <summary>Gets the number of steps.</summary>
        public int PercentageMax { get; }
    }
}
