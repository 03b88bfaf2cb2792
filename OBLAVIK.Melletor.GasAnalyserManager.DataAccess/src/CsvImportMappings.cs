/*
 * Holds a named CSV import mapping as plain properties: its Columns text, its Delimiter and
 * whether files have headers.
 */
using System;

namespace OBLAVIK.Melletor.GasAnalyserManager.DataAccess
{
    public class CsvImportMappings
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Columns { get; set; }
        public string Delimiter { get; set; }
        public bool HasHeaders { get; set; }
    }
}
