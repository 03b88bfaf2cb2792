/*
 * Defines a calibration gas mix, keyed by GasMixId, with its components and the calibration runs
 * that used it.
 */
using System.Collections.Generic;

#nullable disable

namespace OBLAVIK.Instruments.Melletor.Models
{
    public class GasMixes
    {
        /// <summary>
        /// Both collections start empty, so components and runs can be added to a new mix straight
        /// away.
        /// </summary>
        public GasMixes()
        {
            CalHistory = new HashSet<CalHistory>();
            GasMixesComponents = new HashSet<GasMixesComponents>();
        }

        public long GasMixId { get; set; }
        public long? ManagedId { get; set; }
        public long CanEditDelete { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// The expiry date is held in two columns: the low part is required and the high part may
        /// be null.
        /// </summary>
        public long ExpiryDateLow32 { get; set; }
        public long? ExpiryDateHigh32 { get; set; }
        public long RunPump { get; set; }
        public string SerialNumber { get; set; }
        public string SamplePoint { get; set; }
        public long? IsDeleted { get; set; }

        public virtual ICollection<CalHistory> CalHistory { get; set; }
        public virtual ICollection<GasMixesComponents> GasMixesComponents { get; set; }
    }
}
