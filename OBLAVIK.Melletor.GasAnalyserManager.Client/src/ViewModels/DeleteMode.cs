/*
 * Selects which kind of item a delete targets: TLG, SLG or SP.
 */
namespace OBLAVIK.Melletor.GasAnalyserManager.Client.ViewModels
{
    public enum DeleteMode
    {
        TLG,
        SLG,
        SP
    }
}
