namespace OBLAVIK.Instruments.Communications
{
    using System;

    /// <summary>
    /// Position and fix data for an instrument; every property is a plain setter, so nothing here
    /// checks ranges or consistency between fields.
    /// </summary>
    public class LocationInformation
    {
        /// <summary>
        /// Read this before trusting the values below, since the other properties carry no validity
        /// marker of their own.
        /// </summary>
        public ValidityFlags ValidityStatus { get; set; }
        public Double Latitude { get; set; }
        public Double Longitude { get; set; }
        public Single SpeedOverGround { get; set; }
        public Single Course { get; set; }
        public Single PDOP { get; set; }
        public Single VDOP { get; set; }
        public Single HDOP { get; set; }
        public Single Accuracy { get; set; }
        public Byte SatelliteUsedCount { get; set; }
        /// <summary>
        /// Indexed by talker id
        /// </summary>
        public Byte[] SatellitesInViewCount { get; set; }
        public Double Altitude { get; set; }
        public FixTypes FixType { get; set; }
        /// <summary>
        /// Nullable, so a missing time stays distinguishable from a real timestamp.
        /// </summary>
        public DateTime? UTC { get; set; }
        public FixQuality FixQuality { get; set; }
        /// <summary>
        /// A mode indicating manual input, unique to gas analysers
        /// </summary>
        public FixMode Mode { get; set; }
        /// <summary>
        /// talker id of the latest valid fix SV's constellation
        /// </summary>
        public Byte ConstellationId { get; set; }
        /// <summary>
        /// Bitmask indicating the constellations enabled by current configuration
        /// </summary>
        public UInt32 ConstellationAllowedMask { get; set; }
        /// <summary>
        /// Bitmask indicating the constellations ever seen by the gps receiver, 0 otherwise.
        /// </summary>
        public UInt32 ConstellationSeenMask { get; set; }
    }
}
