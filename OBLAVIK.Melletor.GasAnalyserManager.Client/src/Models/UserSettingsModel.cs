/*
 * Holds a UserSettings object and keeps it in step with bindable properties: each setter stores
 * its value through Set, then writes the matching string form into that object, so GetSettings
 * returns the live, already-updated instance. The constructor fills defaults; LoadSettings swaps
 * in a loaded object, re-applies its values through the same setters, and only then starts marking
 * the model dirty on later changes.
 */
using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;
using OBLAVIK.Melletor.GasAnalyserManager.Data;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Models
{
    public class UserSettingsModel : ModelBase
    {
        private const string MetricTempereture = "celcius";
        private const string ImperialTempereture = "degF";

        private UserSettings CurrentSettings;

        public UserSettingsModel()
        {
            //Default settings
            CurrentSettings = new UserSettings();
            UnitsOfMeasurement = GeneralUnitOfMeasurements.Metric;
            GPSLocation = GPSLocation.Manual;
            GPSPosition = 5;
        }

        private GeneralUnitOfMeasurements unitsOfMeasurement;
        public GeneralUnitOfMeasurements UnitsOfMeasurement
        {
            get { return unitsOfMeasurement; }
            set
            {
                Set(ref unitsOfMeasurement, value);

                // One choice rewrites all eight unit strings together, so a loaded object with,
                // say, TemperatureDisplayUnits "degF" ends up with every unit set to its imperial
                // value, whatever the other fields held.
                CurrentSettings.TemperatureDisplayUnits = value == GeneralUnitOfMeasurements.Metric ? MetricTempereture : ImperialTempereture;
				CurrentSettings.BarometricDisplayUnits = value == GeneralUnitOfMeasurements.Metric ? "mbar" : "in_i'Hg";
                CurrentSettings.PressureDisplayUnits = value == GeneralUnitOfMeasurements.Metric ? "mbar" : "in_i'H2O";
                CurrentSettings.LengthDisplayUnits = value == GeneralUnitOfMeasurements.Metric ? "millimeter" : "inch";
                CurrentSettings.PowerDisplayUnits = value == GeneralUnitOfMeasurements.Metric ? "KW" : "e3BTU/h";
                CurrentSettings.FlowVolumeDisplayUnits = value == GeneralUnitOfMeasurements.Metric ? "m3/h" : "scfm";
				CurrentSettings.FlowVelocityDisplayUnits = value == GeneralUnitOfMeasurements.Metric ? "metrespersecond" : "feetpersecond";
				CurrentSettings.WeightDisplayUnits = value == GeneralUnitOfMeasurements.Metric ? "g" : "ounces";
			}
        }

        private GPSLocation gPSLocation;
        public GPSLocation GPSLocation
        {
            get { return gPSLocation; }
            set
            {
                Set(ref gPSLocation, value);

                // Any value other than All or Manual is stored as "Off".
                CurrentSettings.GPSLocation = value == GPSLocation.All ? "All" : value == GPSLocation.Manual ? "Manual" : "Off";
            }
        }

        private int gPSPosition;
        public int GPSPosition
        {
            get { return gPSPosition; }
            set
            {
                Set(ref gPSPosition, value);
                CurrentSettings.GPSPosition = gPSPosition.ToString();
            }
        }

        private bool tagReadings;
        public bool TagReadings
        {
            get
            {
                return tagReadings;
            }

            set
            {
                Set(ref tagReadings, value);
                CurrentSettings.TagReadings = value;
            }
        }

		private bool isDirty;
		public bool IsDirty
		{
			get { return isDirty; }
			set
			{
				// Only stores the flag; it raises no change notification itself.
				if (isDirty != value)
				{
					isDirty = value;
				}
			}
		}

		public void LoadSettings(UserSettings s)
        {
            CurrentSettings = s;

            // Any temperature unit other than exactly "celcius" gives Imperial, which then
            // overwrites the other unit fields.
            UnitsOfMeasurement = DetectUnitsOfMeasurement(s.TemperatureDisplayUnits);//set the units of measurment based on TemperatureUnit

			// A missing value falls back to Manual, while an unrecognised string maps to Off.
			if (s.GPSLocation == null)
                GPSLocation = GPSLocation.Manual;
            else
                GPSLocation = s.GPSLocation == "All" ? GPSLocation.All : s.GPSLocation == "Manual" ? GPSLocation.Manual : GPSLocation.Off;

            // An empty value falls back to 5; a non-numeric one makes int.Parse throw
            // FormatException.
            GPSPosition = !string.IsNullOrEmpty(s.GPSPosition) ? int.Parse(s.GPSPosition) : 5;

            TagReadings = s.TagReadings;

            //This is to detect is the user has modified settings in the ui.. we don't want to worry about this happening during initialisation...
            PropertyChanged += (sender, e) => {
				if(e.PropertyName != "IsDirty")
					this.IsDirty = true;
			};
        }

        public static GeneralUnitOfMeasurements DetectUnitsOfMeasurement(string temperatureDisplayUnits)
        {
            return temperatureDisplayUnits == MetricTempereture ? GeneralUnitOfMeasurements.Metric : GeneralUnitOfMeasurements.Imperial;
        }

        public void SaveChannelFilters(string filters)
        {
            // Written straight into the settings object without a property change, so it does not
            // set IsDirty.
            CurrentSettings.SelectedReadingChannels = filters;
        }

        public UserSettings GetSettings()
        {
            return CurrentSettings;
        }
    }
}
