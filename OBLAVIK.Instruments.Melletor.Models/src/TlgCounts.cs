/*
 * Holds one byte-array Count property, the same shape as SpCounts.
 */
using OBLAVIK.Instruments.Melletor.Models;

namespace OBLAVIK.Instruments.Melletor.Models
{
    public partial class TlgCounts
    {
        public byte[] Count { get; set; }
    }
}
