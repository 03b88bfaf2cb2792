/*
 * A lookup row pairing an id with a description.
 */
#nullable disable

namespace OBLAVIK.Instruments.Melletor.Models
{
    public class Grstype
    {
        public long Id { get; set; }
        public string Description { get; set; }
    }
}
