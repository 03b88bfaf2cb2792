using System;
using System.Collections.Generic;

namespace OBLAVIK.Instruments.Communications.Data
{
    /// <summary>
    /// Describes a module fitted in the G5000, InTouch and G3000
    /// </summary>
    public class Module
    {
        /// <summary>
        /// Get the Module Id. Don't do silly stuff and set it!
        /// </summary>
        public byte ModuleId
        {
            get; internal set;
        }

        /// <summary>
        /// Get the Module Internal Address. Don't do silly stuff and set it!
        /// </summary>
        public UInt16 InternalAddress
        {
            get; internal set;
        }

        /// <summary>
        /// Hardware description for this module
        /// </summary>
        public ModuleHardwareTypes HardwareType { get; set; }

        /// <summary>
        /// Software type of this Module
        /// </summary>
        public int ModuleType { get; set; }
        
        /// <summary>
        /// Serial number for this module
        /// </summary>
        public string SerialNumber { get; set; }

        /// <summary>
        /// List of parameters on this module
        /// </summary>
        public List<ModuleParameter> Parameters { get; set; }

        /// <summary>
        /// Status of this module
        /// </summary>
        public ModuleStatuses Status { get; set; }

        /// <summary>
        /// Firmware version, e.g 0.01, this is the full parent version number
        /// </summary>
        public Version FirmwareVersion { get; set; }

        /// <summary>
        /// The time that this module was fitted to the MC
        /// </summary>
        public DateTime? TimeFitted { get; set; }

        /// <summary>
        /// The date of the most recent user calibration, or null if no user calbiration exists
        /// </summary>
        public DateTime? LastUserCalibrationDate { get; set; }

        /// <summary>
        /// The date of the most recent factory calibration, or null if no factory calbiration exists
        /// </summary>
        public DateTime? LastFactoryCalibrationDate { get; set; }

        /// <summary>
        /// The time that this module will be due for analyser service. Null if the module does not perform this function
        /// </summary>
        public DateTime? NextServiceDueDate { get; set; }

        /// <summary>
        /// The zero based position that this module is located within the G5000
        /// </summary>
        public byte Position { get; set; }

        /// <summary>
        /// Indicates if this module can be user swapped
        /// </summary>
        public bool CanUserSwap { get; set; }
    }

    /// <summary>
    /// Describes a parameter monitored by a module
    /// </summary>
    public class ModuleParameter
    {
        /// <summary>
        /// Measured/Derived Parameter that the module measures, e.g O2 or CH4
        /// </summary>
        public string Name { get; set; }
    }

    /// <summary>
    /// Describes a monitored gas parameter
    /// </summary>
    public class ModuleGasParameter : ModuleParameter
    {
        /// <summary>
        /// Index of this gas within its module (originally 1 based) but now zero based.
        /// </summary>
        public int Index { get; set; }

        /// <summary>
        /// Minimum recorded value for this gas
        /// </summary>
        public double Minimum { get; set; }

        /// <summary>
        /// Maximum recorded value for this gas
        /// </summary>
        public double Maximum { get; set; }

        /// <summary>
        /// Unit of measurement for "Minimum" and "Maximum". E.g %volume, ppm, %LEL.
        /// </summary>
        public string UoMName { get; set; }

        /// <summary>
        /// Gives output such as "100%LEL CH4". Minimum is not part of the text.
        /// </summary>
        public override string ToString()
        {
            return $"{Maximum}{UoMName} {Name}";
        }
    }

    /// <summary>
    /// Describes a list of modules, only created for strong typing
    /// </summary>
    public class ModulesList : List<Module>// just needed for strong typing!
    {

    }
}
