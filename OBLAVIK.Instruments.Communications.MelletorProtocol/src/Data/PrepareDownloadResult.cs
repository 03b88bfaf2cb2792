/*
 * Holds four unsigned reading, sample point and group counts as public fields.
 */
namespace OBLAVIK.Instruments.Communications.MelletorProtocol.Data 
{
    public class PrepareDownloadResult
    {
        public uint ReadingCount, ReadingNotDownloadedCount, SamplePointCount, TopLevelGroupCount;
    }
}
