/*
 * Bundles a list of readings with a list of reading properties.
 */
using System.Collections.Generic;

namespace OBLAVIK.Melletor.GasAnalyserManager.Data
{
    public class ReadingSet
    {
        public List<ReadingProperty> PropertyList { get; set; }
        public List<Reading> Readings { get; set; }
    }
}
