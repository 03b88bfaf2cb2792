using System;

namespace OBLAVIK.Instruments.Communications.Data
{
    /// <summary>
    /// Information on files that exist on the instrument
    /// </summary>
    public class FileInformation
    {
        /// <summary>
        /// The name of the file
        /// </summary>
        public string Filename { get; set; }
        /// <summary>
        /// Created time of the file on the instrument
        /// </summary>
        public DateTime? CreatedTime { get; set; }
        /// <summary>
        /// Last modified time of the file on the instrument
        /// </summary>
        public DateTime? ModifiedTime { get; set; }
        /// <summary>
        /// Attributes of the file on the instrument. 0x01 = Directory, 0x02 = Archived, 0x04 = Hidden, 0x08 = Locked
        /// </summary>
        public byte Attributes { get; set; }
        /// <summary>
        /// The size of the file in bytes
        /// </summary>
        public uint FileSize { get; set; }
    }
}
