/*
 * Describes one module in a bay with its type, input and output channel counts, serial number,
 * revision and a Present flag, along with the channels mapped onto it.
 */
using System;
using System.Collections.Generic;

#nullable disable

namespace OBLAVIK.Instruments.Melletor.Models
{
    public class Modules
    {
        /// <summary>
        /// ModuleChannels starts as an empty set, so channels can be attached to a new module.
        /// </summary>
        public Modules()
        {
            ModuleChannels = new HashSet<ModuleChannels>();
        }

        public long Id { get; set; }
        public long Type { get; set; }
        public long NumberInChan { get; set; }
        public long NumberOuChan { get; set; }
        public string SerialNumber { get; set; }
        public long Revision { get; set; }
        public long BayNumber { get; set; }
        public long Present { get; set; }

        public virtual ICollection<ModuleChannels> ModuleChannels { get; set; }
    }
}
