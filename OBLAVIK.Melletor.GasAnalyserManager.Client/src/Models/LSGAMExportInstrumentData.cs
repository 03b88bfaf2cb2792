/*
 * Holds an instrument's id, model, serial, firmware and software version for export, with ToString
 * giving "model serial".
 */
using System.Text.Json;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Models
{
    public class LSGAMExportInstrumentData
    {
        public int Id { get; set; }
        public string SerialNumber { get; set; }
        public string ModelName { get; set; }
        public string FirmwareVersion { get; set; }
        public string SoftwareVersion { get; set; }

        public LSGAMExportInstrumentData(int id, string model, string serial, string firmware, string software)
        {
            Id = id;
            ModelName = model;
            SerialNumber = serial;
            FirmwareVersion = firmware;
            SoftwareVersion = software;
        }
        /// <summary>
        /// Used when only the software version is known. Id is -1 and the other fields read "N/A",
        /// so ToString gives "N/A N/A".
        /// </summary>
        public LSGAMExportInstrumentData(string software)
        {
            Id = -1;
            ModelName = "N/A";
            SerialNumber = "N/A";
            FirmwareVersion = "N/A";
            SoftwareVersion = software;
        }
        public override string ToString()
        {
            return ModelName + " " + SerialNumber;
        }
    }
}
