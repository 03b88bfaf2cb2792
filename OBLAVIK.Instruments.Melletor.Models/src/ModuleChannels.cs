/*
 * Maps a channel id onto a module, with a serial number and a PostFiltMax value, linked back to
 * its Modules row.
 */
#nullable disable

namespace OBLAVIK.Instruments.Melletor.Models
{
    public class ModuleChannels
    {
        public long Id { get; set; }
        public long ChannelId { get; set; }
        public long ModuleId { get; set; }
        public string SerialNumber { get; set; }
        public double PostFiltMax { get; set; }

        public virtual Modules Module { get; set; }
    }
}
