/*
 * Gives byte index values to the instrument's measurement channels, so callers can pick a channel
 * by name instead of by number.
 */
namespace OBLAVIK.Instruments.Communications.G2000Protocol
{
    public static class G2000Channels
    {
        // These are Indexes for use in channels_T
        public static byte InternalFlow = 0;
        /// <summary>
        /// ProbeTemp, InternalFlow and AnemometerPipeDiameter all hold 0, so the byte alone cannot
        /// tell these three names apart.
        /// </summary>
        public static byte ProbeTemp = 0;
        public static byte ExtVolt = 1;
        public static byte ChargerVolts = 2;
        public static byte BatteryVolts = 3;
        public static byte Anemometer = 4;
        public static byte VSupply = 5;
        public static byte BatteryTherm = 6;
        public static byte DisplayTherm = 7;
        /// <summary>
        /// The values jump from 7 to 12, and no name here uses 8 to 11.
        /// </summary>
        public static byte Ref = 12;
        public static byte CO2 = 13;
        public static byte CH4 = 14;
        public static byte BenchTherm = 15;
        public static byte Cell1 = 16;
        public static byte Cell2 = 17;
        public static byte Cell3 = 18;
        public static byte Flow = 19;
        public static byte Diff1PSI = 20;
        public static byte Diff5PSI = 21;
        public static byte Baro = 22;
        public static byte Oxy = 23;
        public static byte OxyHi = 24;
        public static byte GEMFlow = 25;
        public static byte GEMPower = 26;
        /// <summary>
        /// 255 is the largest value a byte can hold, well outside the 0 to 26 range the channel
        /// names use.
        /// </summary>
        public static byte CalReset = 255;
        public static byte AnemometerPipeDiameter = 0;
    }
}
