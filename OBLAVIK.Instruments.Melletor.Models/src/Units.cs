/*
 * The constructor starts both related collections as empty HashSets, so a new unit's collections
 * are non-null until reassigned.
 */
using System.Collections.Generic;
using OBLAVIK.Instruments.Melletor.Models;

namespace OBLAVIK.Instruments.Melletor.Models
{
    public partial class Units
    {
        public Units()
        {
            PossibleVirtualChannels = new HashSet<PossibleVirtualChannels>();
            ReadingChannels = new HashSet<ReadingChannels>();
        }
    }
}
