/*
 * Gives the ppm of one channel within a gas mix, and stores the channel's name, unit, min and max
 * on the row so they can be read without a channel lookup.
 */
#nullable disable

namespace OBLAVIK.Instruments.Melletor.Models
{
    public class GasMixesComponents
    {
        public long Id { get; set; }
        public long GasMixId { get; set; }
        public long ChannelId { get; set; }
        public double Ppm { get; set; }
        public string CachedChName { get; set; }
        public long CachedChUoM { get; set; }
        public double CachedChMin { get; set; }
        public double CachedChMax { get; set; }

        public virtual GasMixes GasMix { get; set; }
    }
}
