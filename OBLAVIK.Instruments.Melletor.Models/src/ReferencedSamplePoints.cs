/*
 * Carries only a nullable sample point id and has no Id property.
 */
#nullable disable

namespace OBLAVIK.Instruments.Melletor.Models
{
    public class ReferencedSamplePoints
    {
        public long? SamplePointId { get; set; }
    }
}
