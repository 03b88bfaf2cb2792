/*
 * Lookup of data types for sample point properties, holding a description, an IsGeneric flag and
 * the property types that use each data type.
 */
using System.Collections.Generic;

namespace OBLAVIK.Melletor.GasAnalyserManager.DataAccess
{
    public class SamplePointPropertyDataTypes
    {
        public SamplePointPropertyDataTypes()
        {
            // Starts empty so a data type can exist before any property type uses it.
            SamplePointPropertyTypes = new HashSet<SamplePointPropertyTypes>();
        }

        public int Id { get; set; }
        public string Description { get; set; }
        public bool IsGeneric { get; set; }

        public virtual ICollection<SamplePointPropertyTypes> SamplePointPropertyTypes { get; set; }
    }
}
