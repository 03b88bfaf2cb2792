/*
 * Gives each property type a fixed integer id, numbered 1 to 18 with no gaps or repeats.
 */
namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Models
{
    /// <summary>
    /// The members are const ints, so they work as switch labels. Their values are also compiled
    /// into any assembly that uses them, so that assembly must be rebuilt after a number changes.
    /// </summary>
    public static class PropertyTypeIds
    {
        public const int PumpRunTime = 1;
        public const int SamplePointType = 2;
        public const int Description = 3;
        public const int FlowDeviceType = 4;
        public const int Latitude = 5;
        public const int Longitude = 6;
        public const int PipeDiameter = 7;
        public const int OrificeDiameter = 8;
        public const int ReadFlow = 9;
        public const int ReadRelativePressure = 10;
        public const int ReadSystemPressureFirst = 11;
        public const int ReadSystemPressureLast = 12;
        public const int SupportsAlarms = 13;
        public const int SupportsTargets = 14;
        public const int Questions = 15;
        public const int Read2ndRelativePressure = 16;
        public const int COWithHighH2S = 17;
        public const int ReadFlowLast = 18;
    }
}
