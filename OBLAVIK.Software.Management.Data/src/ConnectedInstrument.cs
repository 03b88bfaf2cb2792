/*
 * Describes one connected instrument by installation id and serial number, with counts, a status
 * code and lists of module and firmware changes.
 */
using System;
using System.Collections.Generic;

namespace OBLAVIK.Software.Management.Data
{
    public class ConnectedInstrument
    {
        public Guid InstallationId { get; set; }
        public string SerialNumber { get; set; }
        public DateTime TimeConnected { get; set; }
        public int ReadingCount { get; set; }
        public int IDCount { get; set; }
        public int LastPOSTStatus { get; set; }
       
        /// <summary>
        /// These lists are null until assigned.
        /// </summary>
        public List<ModuleChange> ModuleChanges { get; set; }
        public List<FirmwareChange> FirmwareChanges { get; set; }

    }
}
