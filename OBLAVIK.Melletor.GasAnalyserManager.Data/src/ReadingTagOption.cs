/*
 * One selectable tag value; ToString shows only the Value text.
 */
namespace OBLAVIK.Melletor.GasAnalyserManager.Data
{
    public class ReadingTagOption
    {
        public int Id { get; set; }
        public string Value { get; set; }

        public override string ToString()
        {
            return Value;
        }
    }
}
