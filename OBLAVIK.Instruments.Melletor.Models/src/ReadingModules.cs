/*
 * Records a module's serial and part number as they were on a reading, with a CalibrationDue byte
 * array kept unconverted.
 */
#nullable disable

namespace OBLAVIK.Instruments.Melletor.Models
{
    public class ReadingModules
    {
        public long Id { get; set; }
        public long ReadingMasterId { get; set; }
        public string SerialNumber { get; set; }
        public string PartNumber { get; set; }
        public byte[] CalibrationDue { get; set; }

        public virtual ReadingMaster ReadingMaster { get; set; }
    }
}
