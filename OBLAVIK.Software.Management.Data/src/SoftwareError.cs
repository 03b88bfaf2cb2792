/*
 * Pairs an Exception object with two installation ids and a timestamp, each freely settable.
 */
using System;

namespace OBLAVIK.Software.Management.Data
{
    public class SoftwareError
    {
        public Guid InstallationID { get; set; }
        public Guid ServiceInstallationID { get; set; }
        public DateTime TimeStamp { get; set; }
        public Exception Exception { get; set; }
    }
}
