/*
 * Declares two int-backed tokens, TopLevelChanged and SecondLevelChanged, with implicit values 0
 * and 1.
 */
namespace OBLAVIK.Melletor.GasAnalyserManager.Data
{
    public enum DataMessengerTokens : int
    {
        TopLevelChanged,
        SecondLevelChanged
    }
}
