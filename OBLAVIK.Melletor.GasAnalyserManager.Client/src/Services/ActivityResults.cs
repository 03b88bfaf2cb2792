/*
 * Outcome values that End reports when an instrument activity finishes.
 */
namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Services
{
    public enum ActivityResults
    {
        Success,
        Warnings,
        Failure,
        Cancelled,
        Info,
    }
}
