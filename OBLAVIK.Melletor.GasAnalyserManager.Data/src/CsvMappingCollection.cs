/*
 * Named list type for CsvMapping objects; it adds no members of its own.
 */
using System.Collections.Generic;

namespace OBLAVIK.Melletor.GasAnalyserManager.Data
{
    public class CsvMappingCollection : List<CsvMapping>
    {
    }
}
