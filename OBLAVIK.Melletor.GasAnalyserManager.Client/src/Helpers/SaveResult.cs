/*
 * Tracks a save through its states: in progress, succeeded or failed.
 */
namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers
{
    public enum SaveResult
    {
        Saving,
        SavedOK,
        SaveFailed
    }
}
