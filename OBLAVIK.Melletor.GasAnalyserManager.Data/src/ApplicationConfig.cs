/*
 * Carries application settings: connection state, names used for the top and second level groups
 * and their collections, limits on sample point id length and question counts, a profile number,
 * and two GPS distance thresholds in metres.
 */
namespace OBLAVIK.Melletor.GasAnalyserManager.Data
{
    public class ApplicationConfig
    {
        public bool Connected { get; set; }
        public string TopLevelGroupCollectionName { get; set; }
        public string TopLevelGroupName { get; set; }
        public string SecondLevelGroupCollectionName { get; set; }
        public string SecondLevelGroupName { get; set; }
        public int MaxSamplePointIdLength { get; set; }
        public int MaxQtyIdQuestions { get; set; }
        public int MaxQtySiteQuestions { get; set; }
        public int SPProfile { get; set; }
        public double GoodGPSDistanceMetres { get; set; }
        public double OKGPSDistanceMetres { get; set; }
    }
}
