/*
 * Integer codes that identify kinds of property, numbered 1 through 18 with no zero.
 */
namespace OBLAVIK.Melletor.GasAnalyserManager.ImportDataReader.Helpers
{
    public static class PropertyTypes
    {
        public const int PumpRunTime = 1;
        public const int SamplePointType = 2;
        public const int Description = 3;
        /// <summary>
        /// This code is 4 here but 7 as a PropertyDataTypes code, so the two sets of constants must
        /// not be mixed when comparing values.
        /// </summary>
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
