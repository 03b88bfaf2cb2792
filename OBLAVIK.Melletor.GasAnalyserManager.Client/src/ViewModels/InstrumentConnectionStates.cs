/*
 * Instrument connection states, from never connected through connecting to disconnected or failed.
 */
namespace OBLAVIK.Melletor.GasAnalyserManager.Client.ViewModels
{
    public enum InstrumentConnectionStates
    {
        NeverConnected,
        Visible,
        Connecting,
        Connected,
        Disconnected,
        ConnectionFailed
    }
}
