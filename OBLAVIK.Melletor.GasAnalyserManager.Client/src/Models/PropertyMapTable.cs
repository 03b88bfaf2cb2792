/*
 * Describes how an instrument field is filled from sample point properties. Each entry matches a
 * field by name and lists the candidate property type ids. It then either copies a stored value
 * or, when Translator is set, computes one.
 */
using OBLAVIK.Instruments.Communications.SamplePoints;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using OBLAVIK.Melletor.GasAnalyserManager.DataAccess;
using System.Collections.Generic;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Models
{
    public class PropertyMapTable : List<PropertyMapEntry> { }
    public class PropertyMapEntry
    {
        public string InstrumentFieldName { get; set; }
        public int? InstrumentFieldId { get; set; }
        public List<int> SourceDatabasePropertyList;
        public bool IsSimple { get; set; }
        public PropertyMapEntry() { IsSimple = true; }
        public Translate Translator { get; set; }
    }
}
