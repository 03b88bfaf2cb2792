/*
 * Selects whether values use the metric or the imperial unit system.
 */
namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Models
{
    public enum GeneralUnitOfMeasurements
    {
        Metric,
        Imperial
    }
}
