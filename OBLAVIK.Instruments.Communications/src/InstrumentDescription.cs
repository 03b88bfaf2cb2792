using System;
using System.Diagnostics.CodeAnalysis;

namespace OBLAVIK.Instruments.Communications
{
    /// <summary>
    /// NMEA GNSS constellation masks to controll GNSS usage
    /// </summary>
    public static class GNSSConstellationMasks
    {
        /// <summary>
        /// GPS,Galileo and Beidou
        /// </summary>
        public const UInt32 Any = 0x1;
        /// <summary>
        /// Galileo
        /// </summary>
        public const UInt32 Galileo = 0x2;
        /// <summary>
        /// Beidou
        /// </summary>
        public const UInt32 Beidou = 0x4;
        /// <summary>
        /// Glonass
        /// </summary>
        public const UInt32 Glonass = 0x8;
        /// <summary>
        /// GPS
        /// </summary>
        public const UInt32 GPS = 0x10;
    }

    /// <summary>
    /// Fix mode. Comparable to the NMEA fix mode parameter.
    /// </summary>
    public enum FixQuality : byte
    {
        /// <summary>
        /// Fix not supported or not recognized
        /// </summary>
        [SuppressMessage( "StyleCop.CSharp.OrderingRules", "SA1602:EnumerationItemsMustBeDocumented", Justification = "OK to omit sensible names" )]
        Invalid = 0,
        /// <summary>
        /// These values follow the NMEA GGA fix quality indicator, 0 to 8.
        /// </summary>
        GPS = 1,
        DGPS = 2,
        PPS = 3,
        RTK = 4,
        FloatRTK = 5,
        Estimated = 6,
        Manual = 7,
        Simulated = 8,
    }

    /// <summary>
    /// Type of the fix. Comparable to the NMEA fix type parameter.
    /// </summary>
    public enum FixTypes : byte
    {
        /// <summary>
        /// No Fix (i.e. not determined, 0, or invalid)
        /// </summary>
        None = 0,

        /// <summary>
        /// 2D fix (2 dimensions of position)
        /// </summary>
        TwoD = 1,

        /// <summary>
        /// 3D fix (3 dimensions of positon)
        /// </summary>
        ThreeD = 2,
    }

    // Maps to data sent in the instrument .
    [SuppressMessage( "StyleCop.CSharp.OrderingRules", "SA1601:EnumerationItemsMustBeDocumented", Justification = "Values are self-explanatory" )]
    public enum FixMode : byte
    {
        /// <summary>
        /// This has the same numbering as FixQuality, with different names for values 3 and 6.
        /// </summary>
        Invalid = 0x0,
        GPS = 0x1,
        DGPS = 0x2,
        PPX = 0x3,
        RTK = 0x4,
        FloatRTK = 0x5,
        DeadReckoning = 0x6,
        Manual = 0x7,
        Simulated = 0x8,
    }

    /// <summary>
    /// Event severities
    /// </summary>
    public enum EventSeverities
    {
        Unknown = 0,
        Error = 1,
        Warning = 2,
        Information = 3,
        Verbose = 4,
        Debug = 5,
    };
}
