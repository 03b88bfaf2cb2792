/*
 * Pairs every unit name with its metric and imperial form, so looking up either side of a pair
 * returns both units.
 */
using System.Collections.Generic;

namespace OBLAVIK.Melletor.GasAnalyserManager.Common
{
    public static class UnitMappings
    {
        /// <summary>
        /// Each unit in a pair is its own key with the same value, e.g. "inch" and "millimeter"
        /// both give ("millimeter", "inch"). The default comparer makes lookups case-sensitive, so
        /// "kw" misses "KW".
        /// </summary>
        public static readonly Dictionary<string, (string Metric, string Imperial)> Mappings = new Dictionary<string, (string Metric, string Imperial)>
        {{ "celcius", ("celcius", "degF") }, { "degF", ("celcius", "degF") },
         { "millimeter", ("millimeter", "inch") }, { "inch", ("millimeter", "inch") },
         { "KW", ("KW", "e3BTU/h") }, { "e3BTU/h", ("KW", "e3BTU/h") },
         { "m3/h", ("m3/h", "scfm") }, { "scfm", ("m3/h", "scfm") },
         { "metrespersecond", ("metrespersecond", "feetpersecond") }, { "feetpersecond", ("metrespersecond", "feetpersecond") },
         { "g", ("g", "ounces") }, { "ounces", ("g", "ounces") } };
    }
}
