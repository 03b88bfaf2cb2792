namespace OBLAVIK.Instruments.Communications
{
    /// <summary>
    /// What to broadcast to in order to discover instruments
    /// </summary>
    public enum DiscoveryType
    {
        /// <summary>
        /// Local broadcast G2000 to discover G2000 instruments
        /// </summary>
        G2000 = 0,

        /// <summary>
        /// Local broadcast G5000 to discover G5000 instruments
        /// </summary>
        G5000,

        /// <summary>
        /// Local broadcast INCA to discover INCA instruments
        /// </summary>
        INCA,

        /// <summary>
        /// Local broadcast MELLETOR:VIA0 to discover Melletor instruments
        /// </summary>
        MelletorWIFI,

        /// <summary>
        /// Bluetooth Discovery
        /// </summary>
        MelletorBT,
    }
}
