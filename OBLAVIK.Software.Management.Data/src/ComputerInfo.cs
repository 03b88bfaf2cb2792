/*
 * Holds a computer's OS, version and name as three settable strings.
 */
using System;

namespace OBLAVIK.Software.Management.Data
{
    public class ComputerInfo
    {
        public string OS { get; set; }
        public string Version { get; set; }
        public string ComputerName { get; set; }
    }
}
