/*
 * Per-user display preferences serialized with Json.NET. It holds a unit string for each measured
 * quantity, GPS and reading-channel text, and several on/off options.
 */
using System;
using Newtonsoft.Json;
using OBLAVIK.Melletor.GasAnalyserManager.Data;

namespace OBLAVIK.Melletor.GasAnalyserManager.Data 
{
    public class UserSettings
    {
        /// <summary>
        /// Left out of JSON, so a deserialized instance has Guid.Empty here until code assigns it.
        /// </summary>
        [JsonIgnore]
        public Guid UserId { get; set; }

        public string TemperatureDisplayUnits { get; set; }
        public string PressureDisplayUnits { get; set; }
        public string BarometricDisplayUnits { get; set; }
        public string FlowVelocityDisplayUnits { get; set; }
        public string FlowVolumeDisplayUnits { get; set; }
        public string PowerDisplayUnits { get; set; }
        public String LengthDisplayUnits { get; set; }
        public Boolean TagReadings { get; set; }
        public String UserMail { get; set; }
        public String SelectedReadingChannels { get; set; }
        public Boolean ShowAlarmOnNotProAlert { get; set; }
        public Boolean MinimizeRibbonToolbar { get; set; }
        public String WeightDisplayUnits { get; set; }
        public String GPSLocation { get; set; }
        public String GPSPosition { get; set; }
    }
}
