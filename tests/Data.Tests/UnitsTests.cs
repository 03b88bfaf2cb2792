using System;
using System.Linq;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using Xunit;

namespace Data.Tests
{
    public class UnitsTests
    {
        [Fact]
        public void LoadReadsTheEmbeddedUnitsThatTheInstrumentsLookUp()
        {
            var units = UnitsOfMeasurement.Load();

            // Names and symbols as 004's instruments and 010's dummy instrument look them up.
            foreach (var name in new[] { "N/A", "Raw", "ppb", "kelvin", "inch", "feet", "seconds", "megawatt", "in_i'H2O", "in_i'Hg",
                "celcius", "degF", "mlperhour", "scfm", "m3/h", "kilowatt", "e3BTU/h", "kpa", "metrespersecond", "litresperhour",
                "volt", "LMH", "deg", "meter", "millimeter", "ppata", "atm", "fsw", "msw", "PSI", "ft3persecond", "mbar_baro", "in_i'Hg_baro" })
                Assert.Equal(name, units[name].Name);
            Assert.Equal((int)UoM.Pct, units.FindBySymbol("%").Id);
            Assert.Equal((int)UoM.ppm, units.FindBySymbol("ppm").Id);
            // The main symbol is matched whatever its case, and the first unit with it wins.
            Assert.Equal("mbar", units.FindBySymbol("mBar").Name);
        }

        [Fact]
        public void EveryUoMNumberHasAUnit()
        {
            var units = UnitsOfMeasurement.Load();
            foreach (UoM uom in Enum.GetValues(typeof(UoM)))
                Assert.Single(units.UnitsList, u => u.Id == (int)uom);
        }

        [Fact]
        public void ConvertersResolveToUnitsOfTheFile()
        {
            var units = UnitsOfMeasurement.Load();
            var mm = units["millimeter"];
            Assert.Same(units["inch"], mm.GetConvertor("inch").TargetUnit);
            Assert.Same(mm, mm.GetConvertor("inch").SourceUnit);
            Assert.Equal(25.4, units["inch"].ConvertTo(1, "millimeter"), 6);
            Assert.Throws<InvalidOperationException>(() => mm.GetConvertor("ppm"));
        }

        [Fact]
        public void DecimalPlacesFollowTheFirstRuleThatHoldsTheValue()
        {
            var unit = new Unit { FormatRules = new[] { new FormatRule { UptoValue = 10, DecimalPlaces = 2 }, new FormatRule { UptoValue = 100, DecimalPlaces = 1, IsDefault = true } }.ToList() };
            Assert.Equal(2, unit.GetDecimalPlacesForValue(-9.5));
            Assert.Equal(1, unit.GetDecimalPlacesForValue(50));
            // Past every limit the last rule applies.
            Assert.Equal(1, unit.GetDecimalPlacesForValue(1000));
            Assert.Equal("0.0", unit.GetDefaultStringFormat());
        }
    }
}
