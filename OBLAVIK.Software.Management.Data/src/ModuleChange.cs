/*
 * Records one module change: UTC timestamp, module serial, integer action code.
 */
using System;

namespace OBLAVIK.Software.Management.Data
{
    public class ModuleChange
    {
        public DateTime TimeStampUTC { get; set; }
        public string ModuleSerialNumber { get; set; }
        public int Action { get; set; }
    }
}
