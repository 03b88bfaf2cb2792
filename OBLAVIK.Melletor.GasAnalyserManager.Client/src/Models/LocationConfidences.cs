/*
 * Grades location confidence, from unknown states through good, OK and poor to invalid.
 */
namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Models
{
    public enum LocationConfidences
    {
        MasterUnknown,
        ReadingUnknown,
        Good,
        OK,
        Poor,
        Invalid
    }
}
