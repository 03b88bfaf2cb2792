/*
 * Enumerates the three possible answers to a prompt: yes, no or cancelled.
 */
namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers
{
    public enum PromptResults
    {
        Yes,
        No,
        Cancelled
    }
}
