/*
 * Carries only a nullable technician id and has no Id property.
 */
#nullable disable

namespace OBLAVIK.Instruments.Melletor.Models
{
    public class ReferencedTechnicians
    {
        public long? TechnicianId { get; set; }
    }
}
