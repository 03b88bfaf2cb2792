/*
 * A lookup row pairing a sample point type id with its name.
 */
#nullable disable

namespace OBLAVIK.Instruments.Melletor.Models
{
    public class SamplePointType
    {
        public long Id { get; set; }
        public string Name { get; set; }
    }
}
