/*
 * Lookup of data types for tag types, with a description, an IsGeneric flag and the tag types that
 * use each data type.
 */
using System.Collections.Generic;

namespace OBLAVIK.Melletor.GasAnalyserManager.DataAccess
{
    public class TagDataTypes
    {
        public TagDataTypes()
        {
            // Starts empty so a data type can exist before any tag type uses it.
            TagTypes = new HashSet<TagTypes>();
        }

        public int Id { get; set; }
        public string Description { get; set; }
        public bool IsGeneric { get; set; }

        public virtual ICollection<TagTypes> TagTypes { get; set; }
    }
}
