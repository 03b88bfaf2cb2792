/*
 * Selects one of three import modes: GAMV1, LSGAM or DataField.
 */
namespace OBLAVIK.Melletor.GasAnalyserManager.Client.ViewModels
{
    public enum ImportMode
    {
        GAMV1,
        LSGAM,
        DataField
    }
}
