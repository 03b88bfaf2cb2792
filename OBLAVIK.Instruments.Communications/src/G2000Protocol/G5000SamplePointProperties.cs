/*
 * Declares a Translate callback that takes question choices, property sources, a sample point and
 * an instance number and returns a boxed value, plus fixed integer IDs for sample point property
 * types.
 */
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using System.Collections.Generic;
using System.Runtime.InteropServices.ComTypes;

namespace OBLAVIK.Instruments.Communications.G2000Protocol
{
    /// <summary>
    /// Any method with exactly this parameter list and an object return fits; value-type results
    /// come back boxed, so the caller must cast them.
    /// </summary>
    public delegate object Translate(List<string> questionChoices, int[] dbPropertySources, SamplePoint samplePoint, int instance);
    
    /// <summary>
    /// IDs run from 1 to 18 with no gaps, and none is 0.
    /// </summary>
    public static class G5000Known_PropertyTypeIds
    {
        public const int PumpRunTime = 1;
        public const int SamplePointType = 2;
        public const int DescriptionPhraseId = 3;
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
