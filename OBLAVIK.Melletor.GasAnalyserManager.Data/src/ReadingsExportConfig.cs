/*
 * Saves an export setup: name, file name template, save location, channel list held as one string,
 * file type and destination codes, an owning user if any, and flags for default, shared, serial
 * inclusion and editing.
 */
using System;

namespace OBLAVIK.Melletor.GasAnalyserManager.Data
{
    public class ReadingsExportConfig
    {
        public int Id { get; set; }

        public bool Default { get; set; }
        public bool Shared { get; set; }
        public bool IncludeSerial { get; set; }
        public string ConfigName { get; set; }
        public string FileNameTemplate { get; set; }
        public string SaveLocation { get; set; }
        public string Channels { get; set; }
        public int FileType { get; set; }
        public int ExportTo { get; set; }
        public Guid? User { get; set; }
        public bool CanEdit { get; set; }
    }
}
