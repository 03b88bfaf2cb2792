/*
 * One tag value within a tagging activity, typed by a ReadingTagType; Value may hold any object.
 */
namespace OBLAVIK.Melletor.GasAnalyserManager.Data
{
    public class ReadingTag
    {
        public int Id { get; set; }
        public int TagActivity { get; set; }
        public ReadingTagType TagType { get; set; }
        public object Value { get; set; }
    }
}
