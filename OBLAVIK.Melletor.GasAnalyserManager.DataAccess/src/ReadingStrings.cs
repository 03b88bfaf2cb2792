/*
 * One text entry on a reading, keyed by StringId. ReadingId and ReadingValueTypeId are held beside
 * the Reading and ReadingValueType navigation properties.
 */
namespace OBLAVIK.Melletor.GasAnalyserManager.DataAccess
{
    public class ReadingStrings
    {
        public long StringId { get; set; }
        public long ReadingId { get; set; }
        public int ReadingValueTypeId { get; set; }
        public string Text { get; set; }

        public virtual ReadingMaster Reading { get; set; }
        public virtual ReadingStringValueTypes ReadingValueType { get; set; }
    }
}
