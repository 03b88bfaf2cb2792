/*
 * Carries only a nullable parent Tlgid and has no Id property.
 */
#nullable disable

namespace OBLAVIK.Instruments.Melletor.Models
{
    public class ReferencedTlgs
    {
        public long? ParentTlgid { get; set; }
    }
}
