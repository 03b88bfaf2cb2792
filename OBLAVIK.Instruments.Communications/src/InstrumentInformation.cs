namespace OBLAVIK.Instruments.Communications
{
    using System;

    using OBLAVIK.Melletor.GasAnalyserManager.Data;

    /// <summary>
    /// Holds the identity of one instrument; discovery fills only platform, port, model name and
    /// serial number, and leaves the other properties at their defaults.
    /// </summary>
    public class InstrumentInformation
    {
        /// <summary>Gets or sets the Serial Number.</summary>
        public String SerialNumber { get; set; }

        /// <summary>Gets or sets the Model Name.</summary>
        public String ModelName { get; set; }

        /// <summary>Gets or sets the Model Code.</summary>
        public Int32 ModelCode { get; set; }

        /// <summary>Gets or sets a value indicating whether the instrument IS Pro</summary>
        public Boolean IsPro { get; set; }

        /// <summary>Gets or sets the IQ Model.</summary>
        public IQModel Model { get; set; }

        /// <summary>Gets or sets the platform hardware.</summary>
        public HardwarePlatform Platform { get; set; }

        /// <summary>Gets or sets the application firmware version (major/minor).</summary>
        public String FirmwareVersion { get; set; }

        /// <summary>
        /// returns the port name as string to help identify the associated serial port.
        /// </summary>
        public string Port {get;set; }
        /// <summary>
        /// Not set by discovery, so it stays null for instruments found on the network.
        /// </summary>
        public string Brand { get; set; }
    }
}
