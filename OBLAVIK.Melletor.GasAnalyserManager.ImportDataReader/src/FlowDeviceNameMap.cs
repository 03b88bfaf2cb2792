/*
 * Links one flow device type to the texts that may name it in an import file, together with a flag
 * saying whether system pressure should be read.
 */
using OBLAVIK.Melletor.GasAnalyserManager.ImportDataReader.Helpers;

namespace OBLAVIK.Melletor.GasAnalyserManager.ImportDataReader
{
    class FlowDeviceNameMap
    {
        public FlowDeviceTypes FlowDeviceType { get; set; }

        public string[] Names { get; set; }

        public bool ReadSystemPressure { get; set; }

        internal FlowDeviceNameMap(FlowDeviceTypes type, string[] names, bool readSystemPressure)
        {
            FlowDeviceType = type;
            Names = names;
            ReadSystemPressure = readSystemPressure;
        }
    }
}
