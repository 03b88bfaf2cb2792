/*
 * Holds one SchemaVersion number in a partial class named System.
 */
using OBLAVIK.Instruments.Melletor.Models;

namespace OBLAVIK.Instruments.Melletor.Models
{
    public partial class System
    {
        public long SchemaVersion { get; set; }
    }
}
