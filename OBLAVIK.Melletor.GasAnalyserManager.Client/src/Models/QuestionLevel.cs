/*
 * Marks a question as top-level or as belonging to a sample point.
 */
namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Models
{
    public enum QuestionLevel
    {
        TopLevel,
        SamplePoint
    }
}
