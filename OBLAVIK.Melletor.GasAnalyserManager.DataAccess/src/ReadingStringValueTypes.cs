/*
 * Lookup of text value kinds. Each row has a byte Type and a Name and lists the ReadingStrings
 * entries that use it.
 */
using System.Collections.Generic;

namespace OBLAVIK.Melletor.GasAnalyserManager.DataAccess
{
    public class ReadingStringValueTypes
    {
        public ReadingStringValueTypes()
        {
            // Starts empty so a lookup row can exist before any strings refer to it.
            ReadingStrings = new HashSet<ReadingStrings>();
        }

        public int Id { get; set; }
        public byte Type { get; set; }
        public string Name { get; set; }

        public virtual ICollection<ReadingStrings> ReadingStrings { get; set; }
    }
}
