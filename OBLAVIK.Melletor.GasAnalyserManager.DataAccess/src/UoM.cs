/*
 * Unit of measure lookup with a short id and a name, listing the channels and created channels
 * that use it.
 */
using System.Collections.Generic;

namespace OBLAVIK.Melletor.GasAnalyserManager.DataAccess
{
    public class UoM
    {
        public UoM()
        {
            // Both collections start empty so channels can be attached right after construction.
            Channels = new HashSet<Channels>();
            CreatedChannels = new HashSet<CreatedChannels>();
        }

        /// <summary>
        /// Id is a short, while the UoMid members on SamplePointPropertyTypes and TagTypes are
        /// ints.
        /// </summary>
        public short Id { get; set; }
        public string Name { get; set; }

        public virtual ICollection<Channels> Channels { get; set; }
        public virtual ICollection<CreatedChannels> CreatedChannels { get; set; }
    }
}
