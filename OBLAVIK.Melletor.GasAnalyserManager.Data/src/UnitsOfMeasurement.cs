/*
 * Loads the unit catalogue from an XML file or from an embedded resource, then links each unit to
 * its prefix and conversion targets. It also gives units without format rules a one-decimal rule.
 * Both public Load overloads pass their reader to the private overload, which deserializes and
 * then runs both steps, so the object they return is ready for lookups by id, name, device id or
 * symbol.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;

namespace OBLAVIK.Melletor.GasAnalyserManager.Data 
{
    public class UnitsOfMeasurement
    {
        /// <summary>
        /// Public fields, so XmlSerializer reads them as Prefixes and UnitsList elements; the
        /// constructor gives empty lists for objects built in code.
        /// </summary>
        public UnitPrefixes Prefixes;
        public List<Unit> UnitsList;
    
        public UnitsOfMeasurement()
        {
            Prefixes = new UnitPrefixes();
            UnitsList = new List<Unit>();
        }

        public static UnitsOfMeasurement Load(string filename)
        {
            using (StreamReader input = new StreamReader(filename))
            {
                return Load(input);
            }
        }

        public static UnitsOfMeasurement Load()
        {
            using (StreamReader input = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("OBLAVIK.Melletor.GasAnalyserManager.Data.Data.UnitsOfMeasurement.xml")))
            {
                return Load(input);
            }
        }

        private static UnitsOfMeasurement Load(StreamReader streamReader)
        {
            XmlSerializer s = new XmlSerializer(typeof(UnitsOfMeasurement));
            UnitsOfMeasurement uom = s.Deserialize(streamReader) as UnitsOfMeasurement;

            uom.ResolveReferences();
            uom.SetDefaultDecimalPlaces();

            return uom;
        }

        internal void SetDefaultDecimalPlaces()
        {
            foreach (Unit unit in UnitsList)
            {
                //If and unit file entries doesn't have any formatting rules then give it a default
                if (unit.FormatRules == null || unit.FormatRules.Count == 0)
                {
                    unit.FormatRules = new List<FormatRule>();
                    // The default rule covers every value, UptoValue double.MaxValue with 1
                    // decimal place, so 12.34 formats as "12.3".
                    unit.FormatRules.Add(new FormatRule { DecimalPlaces = 1, UptoValue = double.MaxValue});
                }
            }
        }

        internal void ResolveReferences()
        {
            foreach (Unit unit in UnitsList)
            {
                if (unit.Prefix == null && unit.PrefixName != null)
                {
                    // Prefixes are matched by exact Name, and First throws if the named prefix is
                    // missing, which stops the whole load.
                    unit.Prefix = Prefixes.Where(prefix => prefix.Name == unit.PrefixName).First();
                }
                // Convertors must be non-null on every unit; each conversion's target is matched
                // by unit Name against To, and a missing target throws.
                foreach (UnitConversion converter in unit.Convertors)
                {
                    converter.SourceUnit = unit;
                    converter.TargetUnit = UnitsList.Where(u => u.Name == converter.To).First();
                }
            }
        }

        public Unit this[int id]
        {
            get
            {
                // First throws InvalidOperationException when nothing matches, unlike
                // FindBySymbol, which returns null.
                return UnitsList.Where(u => u.Id == id).First();
            }
        }


        public Unit this[string name]
        {
            get
            {
                return UnitsList.Where(u => u.Name == name).First();
            }
        }

        public Unit GetByDeviceId(int deviceId)
        {
            // DeviceId is excluded from XML, so after Load it is null on every unit and nothing
            // matches until code sets it; First then throws.
            return UnitsList.Where(u => u.DeviceId == deviceId).First();
        }

        public Unit FindBySymbol(string symbol)
        {
            // Case-insensitive match on PrintSymbol alone, without the prefix that ToString adds;
            // only when that fails are AlternativeSymbols searched, with a case-sensitive
            // Contains.
            var ret = UnitsList.FirstOrDefault(u => String.Compare(u.PrintSymbol, symbol, true) == 0);
            if (ret == null)
            {
                ret = UnitsList.FirstOrDefault(u => u.AlternativeSymbols != null && u.AlternativeSymbols.Contains(symbol) );
            }
            return ret;
        }
    }
}
