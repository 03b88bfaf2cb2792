using System;

namespace OBLAVIK.Instruments.Communications.Data
{
    /// <summary>
    /// Enum of possible Digital Outputs that can be controlled externally.
    /// </summary>
    public enum DigitalOutputs
    {
        /// <summary>
        /// The pump control
        /// </summary>
        Pump,
        /// <summary>
        /// The solenoid control number one
        /// </summary>
        Solenoid1,
        /// <summary>
        /// The solenoid control for number two
        /// </summary>
        Solenoid2,
    }
}
