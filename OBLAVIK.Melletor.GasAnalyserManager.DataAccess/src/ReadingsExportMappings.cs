/*
 * Stores one export mapping: its name, a file name template, a save location and a column mapping
 * string. It also has flags for default, shared and serial inclusion, int codes for file type and
 * export target, and an optional user id.
 */
using System;

namespace OBLAVIK.Melletor.GasAnalyserManager.DataAccess
{
    public class ReadingsExportMappings
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string FileNameTemplate { get; set; }
        public string SaveLocation { get; set; }
        public string MapColumns { get; set; }
        public bool IsDefault { get; set; }
        public bool IsShared { get; set; }
        public bool IncludeSerial { get; set; }
        public int FileType { get; set; }
        public int ExportTo { get; set; }
        /// <summary>
        /// User is a bare nullable Guid with no navigation property, unlike the UserId members on
        /// other classes.
        /// </summary>
        public Guid? User { get; set; }
    }
}
