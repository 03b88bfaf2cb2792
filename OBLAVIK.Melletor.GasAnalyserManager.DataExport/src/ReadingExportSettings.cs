/*
 * Carries the chosen export format, the instrument model, the firmware and software versions, and
 * whether to include the serial number.
 */
namespace OBLAVIK.Melletor.GasAnalyserManager.DataExport
{
    /// <summary>
    /// Config for exporting readings to files
    /// </summary>
    public class ReadingExportSettings
    {
        public ExportType ExportType { get; set; }

        public bool IncludeSerialNumber { get; set; }

        public string ModelName { get; set; }

        public string FirmwareVersion { get; set; }

        public string SoftwareVersion { get; set; }
    }
}
