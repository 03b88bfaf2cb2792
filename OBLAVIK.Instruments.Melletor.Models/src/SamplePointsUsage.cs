/*
 * Pairs an id with an IsMeasured flag stored as a long.
 */
#nullable disable

namespace OBLAVIK.Instruments.Melletor.Models
{
    public class SamplePointsUsage
    {
        public long Id { get; set; }
        public long IsMeasured { get; set; }
    }
}
