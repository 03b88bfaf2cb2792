/*
 * Describes how instrument fields, each named and optionally numbered, relate to lists of source
 * database property ids; each entry may carry a Translator, and new entries start with IsSimple
 * true.
 */
using System.Collections.Generic;

namespace OBLAVIK.Instruments.Communications.G2000Protocol
{
    public class PropertyMapTable : List<PropertyMapEntry>
    {
        public PropertyMapTable()
        {
        }
    }

    public class PropertyMapEntry
    {
        public PropertyMapEntry()
        {
            IsSimple = true;
        }

        public List<int> SourceDatabasePropertyList;
        public string InstrumentFieldName { get; set; }
        public int? InstrumentFieldId { get; set; }
        public bool IsSimple { get; set; }
        public Translate Translator { get; set; }
    }
}
