namespace OBLAVIK.Melletor.GasAnalyserManager.Service.Controllers
{
    /// <summary>
    /// The ErrorCode that a failed group create reports in its problem details.
    /// </summary>
    public enum CreateGroupErrors
    {
        NoCreateParameterError = 1,
        DuplicateGroup = 2
    }
}
