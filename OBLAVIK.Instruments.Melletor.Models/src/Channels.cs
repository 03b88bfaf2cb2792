/*
 * Describes a channel by short and long name, an optional category and a required unit code.
 */
#nullable disable

namespace OBLAVIK.Instruments.Melletor.Models
{
    public class Channels
    {
        public long Id { get; set; }
        public string ShortName { get; set; }
        public string LongName { get; set; }
        public long? Category { get; set; }
        public long UoM { get; set; }
    }
}
