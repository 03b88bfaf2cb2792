namespace OBLAVIK.Instruments.Communications
{
    /// <summary>
    /// Interface for UDP listeners like UPnP and mDNS
    /// </summary>
    internal interface IDiscovery
    {
        /// <summary>
        /// Trigger UDP discovery of instruments
        /// </summary>
        /// <param name="type">G2000 or G5000</param>
        void BeginSearch( DiscoveryType type );

        /// <summary>
        /// Close listening ports
        /// </summary>
        void EndSearch();
    }
}
