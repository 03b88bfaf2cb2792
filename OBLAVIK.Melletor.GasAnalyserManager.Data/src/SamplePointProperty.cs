/*
 * Describes one sample point property a profile can include: its name, description, type and unit,
 * optional limits, extra data text, whether it is required, and a display width and tooltip. The
 * constants are the fixed property codes that profile Ids and PropertyTypeId values are compared
 * with.
 */
using System;

namespace OBLAVIK.Melletor.GasAnalyserManager.Data
{
    public class SamplePointProperty
    {
        /// <summary>
        /// The codes run from 1 to 17; SamplePoint treats SupportsAlarms (11) and Questions (13)
        /// specially, storing their values as JSON lists.
        /// </summary>
        public const int PumpRunTime = 1;
        public const int SamplePointType = 2;
        public const int DescriptionPhraseId = 3;
        public const int FlowDeviceType = 4;
        public const int Latitude = 5;
        public const int Longitude = 6;
        public const int PipeDiameter = 7;
        public const int OrificeDiameter = 8;
        public const int RelativePressure = 9;
        public const int ReadSystemPressure = 10;
        public const int SupportsAlarms = 11;
        public const int SupportsTargets = 12;
        public const int Questions = 13;
        public const int COwithHighH2S = 14;
        public const int BoreholeFlow = 15;
        public const int GAMode = 16;
        public const int ReadTemp = 17;

        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public int TypeId { get; set; }
        public int UomId { get; set; }
        public float? Minimum { get; set; }
        public float? Max { get; set; }
        public string Data { get; set; }
        public bool Required { get; set; }
        
        public int MaxWidth { get; set; }
        public String Tooltip {get; set;}
        public override string ToString()
        {
            // ToString shows only Description.
            return Description;
        }
    }
}
