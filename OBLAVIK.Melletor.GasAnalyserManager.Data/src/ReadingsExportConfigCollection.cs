/*
 * Named list type for ReadingsExportConfig objects; it adds no members of its own.
 */
using System.Collections.Generic;

namespace OBLAVIK.Melletor.GasAnalyserManager.Data
{
    public class ReadingsExportConfigCollection : List<ReadingsExportConfig>
    {
    
    }
}
