/*
 * Holds one byte-array Count property on a partial class.
 */
using OBLAVIK.Instruments.Melletor.Models;

namespace OBLAVIK.Instruments.Melletor.Models
{
    public partial class SpCounts
    {
        public byte[] Count { get; set; }
    }
}
