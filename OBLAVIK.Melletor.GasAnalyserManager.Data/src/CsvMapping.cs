/*
 * Describes a saved CSV layout: the column list held as one string, the delimiter, whether a
 * header row is present, and whether it may be edited.
 */
namespace OBLAVIK.Melletor.GasAnalyserManager.Data
{
    public class CsvMapping
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Columns { get; set; }
        public string Delimiter { get; set; }
        public bool HasHeaders { get; set; }
        public bool CanEdit { get; set; }
    }
}
