/*
 * Places one sample point at a Sequence position within a route, with a ReadingsStored value,
 * linked to both the route and the sample point.
 */
#nullable disable

namespace OBLAVIK.Instruments.Melletor.Models
{
    public class RouteItems
    {
        public long Id { get; set; }
        public long RouteId { get; set; }
        public long Sequence { get; set; }
        public long SamplePointId { get; set; }
        public long ReadingsStored { get; set; }

        public virtual Routes Route { get; set; }
        public virtual SamplePoints SamplePoint { get; set; }
    }
}
