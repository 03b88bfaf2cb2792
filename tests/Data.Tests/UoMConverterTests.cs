using System.Globalization;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using OBLAVIK.Melletor.MeasurementConversion;
using Xunit;

namespace Data.Tests
{
    // UoMConverter keeps its display settings in static state, so its tests run one after another
    // in this class and each starts from metric settings.
    public class UoMConverterTests
    {
        private const int Celcius = (int)UoM.C_deg, Millimetre = (int)UoM.mm, Inch = (int)UoM.Inches, Ppm = (int)UoM.ppm;

        public UoMConverterTests()
        {
            UoMConverter.ApplySettings(new UserSettings { LengthDisplayUnits = "millimeter", BarometricDisplayUnits = "mbar", TemperatureDisplayUnits = "celcius" });
        }

        [Fact]
        public void LengthIsShownInInchesAndEnteredBackInMillimetres()
        {
            UoMConverter.ApplySettings(new UserSettings { LengthDisplayUnits = "inch" });

            Assert.Equal(10, UoMConverter.ConvertToDisplayUnits(Millimetre, 254), 6);
            Assert.Equal(254f, (float)UoMConverter.ConvertFromCurrentToMillimetre(10));
            Assert.Equal(10f, UoMConverter.ConvertFromMillimetreToCurrent(254));
            Assert.Equal("inch", UoMConverter.GetDisplayUnitsFor(Millimetre).Name);
        }

        [Fact]
        public void MetricSettingsShowStoredValuesUnchanged()
        {
            UoMConverter.ApplySettings(new UserSettings { LengthDisplayUnits = "inch", TemperatureDisplayUnits = "degF" });
            UoMConverter.ApplySettings(new UserSettings { LengthDisplayUnits = "millimeter", TemperatureDisplayUnits = "celcius" });

            Assert.Equal(254, UoMConverter.ConvertToDisplayUnits(Millimetre, 254));
            Assert.Equal(100, UoMConverter.ConvertToDisplayUnits(Celcius, 100));
            Assert.Null(UoMConverter.MillimetreConverter);
            Assert.Equal(254f, (float)UoMConverter.ConvertFromCurrentToMillimetre(254));
            // A unit with no display setting is shown with its own format rule.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            Assert.Equal("12.3", UoMConverter.ConvertToDisplayUnitsFormat(Ppm, 12.345));
        }

        [Fact]
        public void ConverterLookupByUnitNumbers()
        {
            Assert.Equal(7.5, UoMConverter.Convert(Inch, Inch, 7.5));
            Assert.Equal(Inch, UoMConverter.FindConverter(Millimetre, Inch).TargetUnit.Id);
            // Conversions are not chained, and units of different kinds have none.
            Assert.Null(UoMConverter.FindConverter(Millimetre, Ppm));
            Assert.Equal(0.0001, UoMConverter.FindConverter(Ppm, (int)UoM.Pct).Convert(1), 10);
        }
    }
}
