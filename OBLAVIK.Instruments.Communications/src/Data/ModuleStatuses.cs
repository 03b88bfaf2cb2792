namespace OBLAVIK.Instruments.Communications.Data
{
    /// <summary>
    /// Enumerations of the possible module statuses.
    /// </summary>
    public enum ModuleStatuses
    {
        /// <summary>
        /// NotPresent is 0, so a default value reads as absent.
        /// </summary>
        NotPresent,
        Working,
        RequiresAttention,
        Faulty,
    }
}
