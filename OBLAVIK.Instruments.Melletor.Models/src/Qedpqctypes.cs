/*
 * A sorted lookup of types, each with a description, a colour and a required orifice diameter.
 */
#nullable disable

namespace OBLAVIK.Instruments.Melletor.Models
{
    public class Qedpqctypes
    {
        public long Id { get; set; }
        public string Description { get; set; }
        public string Colour { get; set; }
        public long? SortOrder { get; set; }
        public double OrificeDiameter { get; set; }
    }
}
