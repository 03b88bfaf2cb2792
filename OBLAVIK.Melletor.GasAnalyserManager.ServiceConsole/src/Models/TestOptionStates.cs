namespace OBLAVIK.Melletor.GasAnalyserManager.ServiceConsole.Models
{
    /// <summary>
    /// The outcome of a check the user runs with a Test button.
    /// </summary>
    public enum TestOptionStates
    {
        NotTested,
        Passed,
        Failed
    }
}
