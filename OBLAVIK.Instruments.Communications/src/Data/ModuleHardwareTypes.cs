namespace OBLAVIK.Instruments.Communications.Data
{
    /// <summary>
    /// Enumeration of module sensor types. 
    /// </summary>
    public enum ModuleHardwareTypes
    {
    /// <summary>
        /// When module hardware cannot be determined
        /// </summary>
        Unknown,
    /// <summary>
        /// when the module is an electrochemical cell based instrument
        /// </summary>
        Electrochemical,
        /// <summary>
        /// when the module is an infrared gas analyser
        /// </summary>
        Infrared,
        /// <summary>
        /// When the module is a laser
        /// </summary>
        Laser,
        /// <summary>
        /// When the module is pressure or flow sensor
        /// </summary>
        Pressure,
        /// <summary>
        /// When the module is a control module - e.g. a pump or valve.
        /// </summary>
        Control,
    }
}
