/*
 * Checks six unit names. For each, UnitMappings must give a metric and imperial pair that contains
 * the name, and both units must share one Property in UnitsOfMeasurement. "kw" must have no pair.
 */
using OBLAVIK.Melletor.GasAnalyserManager.Common;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using Xunit;

namespace Data.Tests
{
    public class CommonTests
    {
        [Fact]
        public void EitherSideOfAUnitPairGivesThePairAndItsUnitsExist()
        {
            var units = UnitsOfMeasurement.Load();
            foreach (var name in new[] { "millimeter", "inch", "celcius", "degF", "m3/h", "scfm" })
            {
                var (metric, imperial) = UnitMappings.Mappings[name];
                Assert.Contains(name, new[] { metric, imperial });
                Assert.Equal(units[metric].Property, units[imperial].Property);
            }
            Assert.False(UnitMappings.Mappings.ContainsKey("kw"));
        }
    }
}
