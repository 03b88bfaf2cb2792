namespace OBLAVIK.Instruments.Communications
{
    /// <summary>
    /// Digital input states
    /// </summary>
    public enum DigitalStates
    {
        /// <summary>
        /// Undefined
        /// </summary>
        Unknown = 0,
        /// <summary>
        /// Error
        /// </summary>
        Error = 1,
        /// <summary>
        /// Off
        /// </summary>
        Off = 2,
        /// <summary>
        /// On
        /// </summary>
        On = 3,
    };
}
