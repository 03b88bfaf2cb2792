using System;

namespace OBLAVIK.Software.Management.Data
{
    /// <summary>
    /// One firmware change of a connected instrument, reported beside its ModuleChanges.
    /// </summary>
    public class FirmwareChange
    {
        public DateTime TimeStampUTC { get; set; }
        public string FirmwareVersion { get; set; }
    }
}
