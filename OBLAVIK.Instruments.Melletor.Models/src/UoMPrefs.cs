/*
 * Maps a display category id to a preferred unit-of-measure id, one row per Id.
 */
using OBLAVIK.Instruments.Melletor.Models;

namespace OBLAVIK.Instruments.Melletor.Models
{
    public partial class UoMPrefs
    {
        public long Id { get; set; }
        public long DispCat { get; set; }
        public long PrefUoM { get; set; }
    }
}
