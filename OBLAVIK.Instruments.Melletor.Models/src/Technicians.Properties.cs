/*
 * Declares the stored fields of a technician record: identity numbers, names, PIN code, edit
 * permissions, language, backlight and prompt settings, notes and a deletion marker, plus
 * collections of related calibration history and reading entries that the constructor in the other
 * partial file fills with empty sets.
 */
using System.Collections.Generic;

namespace OBLAVIK.Instruments.Melletor.Models
{
    public partial class Technicians
    {
        public long Id { get; set; }
        public long TechnicianId { get; set; }
        public string ShortName { get; set; }
        public string TechnicianName { get; set; }
        public string PinCode { get; set; }
        /// <summary>
        /// Both edit-permission fields are unsigned ints, unlike the other numeric fields, which
        /// are longs.
        /// </summary>
        public uint CanEditIds { get; set; }
        public uint CanEditSettings { get; set; }
        public string Language { get; set; }
        public long Backlight { get; set; }
        public long? UserPrompts { get; set; }
        public long? BacklightTimeout { get; set; }
        public long? BacklightMode { get; set; }
        public string Notes { get; set; }
        public long? IsDeleted { get; set; }

        public virtual ICollection<CalHistory> CalHistory { get; set; }
        public virtual ICollection<ReadingMaster> ReadingMaster { get; set; }
    }
}
