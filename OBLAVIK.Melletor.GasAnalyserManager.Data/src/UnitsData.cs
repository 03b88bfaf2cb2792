/*
 * Defines the unit model that UnitsOfMeasurement loads from XML: prefixes with factors, units with
 * conversions to other units, and per-unit rules for how many decimal places to show. A Unit finds
 * a conversion by target name or target id and applies it through UnitConversion.Convert. It also
 * turns its FormatRules into custom numeric format strings. Prefix, SourceUnit and TargetUnit are
 * filled in by UnitsOfMeasurement.ResolveReferences after loading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace OBLAVIK.Melletor.GasAnalyserManager.Data 
{
    [XmlRoot]
    public class UnitPrefix
    {
        /// <summary>
        /// Name and Factor are read as XML attributes, PrintSymbol as a child element.
        /// </summary>
        [XmlAttribute]
        public string Name { get; set; }
        public string PrintSymbol { get; set; }
        [XmlAttribute]
        public Double Factor { get; set; }
    }

    [XmlRoot]
    public class UnitPrefixes : List<UnitPrefix>
    { }

    public class Unit
    {
        /// <summary>
        /// This is our own ID
        /// </summary>
        [XmlAttribute]
        public int Id { get; set; }

        /// <summary>
        /// This is the Device ID
        /// </summary>
        [XmlIgnore]
        public int? DeviceId { get; set; }

        /// <summary>
        /// Code, PrintSymbol, Convertors, BaseType and FormatRules are child elements, while Id,
        /// Name, Property and prefix are attributes.
        /// </summary>
        public string Code { get; set; }
        public string PrintSymbol { get; set; }
        [XmlAttribute]
        public string Name { get; set; }
        [XmlAttribute]
        public string Property { get; set; }
        public List<UnitConversion> Convertors { get; set; }
        public Unit BaseType { get; set; }

        /// <summary>
        /// Only the prefix name is stored in XML; UnitsOfMeasurement.ResolveReferences looks it up
        /// by Name and sets Prefix.
        /// </summary>
        [XmlAttribute(AttributeName = "prefix")]
        public string PrefixName { get; set; }

        [XmlIgnore]
        public UnitPrefix Prefix { get; set; }

        [XmlArrayItem("PrintSymbol")]
        public List<string> AlternativeSymbols { get; set; }

        public List<FormatRule> FormatRules { get; set; }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            // Prefix symbol, then unit symbol: "k" and "Pa" give "kPa"; without a prefix only
            // PrintSymbol is shown.
            if (Prefix != null)
            {
                sb.Append(Prefix.PrintSymbol);
            }
            sb.Append(PrintSymbol);

            return sb.ToString();
        }

        public Double ConvertTo(Double source, string name)
        {
            var conversion = GetConvertor(name);
            return conversion.Convert(source);
        }

        public UnitConversion GetConvertor(string name)
        {
            // First throws InvalidOperationException when no convertor has this To name; the
            // string indexer and ConvertTo pass that on.
            return Convertors.First(u => u.To == name);
        }

        public UnitConversion GetConversion(int targetId)
        {
            // Relies on TargetUnit, which XML loading leaves unset until
            // UnitsOfMeasurement.ResolveReferences fills it; a unit with no conversion to targetId
            // makes First throw.
            return Convertors.First(u => u.TargetUnit.Id == targetId);
        }

        public UnitConversion this[string name]
        {
            get
            {
                return GetConvertor(name);
            }
        }

        /// <summary>
        /// Gets the number of decimal places that the value passed in should be rounded to
        /// </summary>
        public int GetDecimalPlacesForValue(Double value)
        {
            Double absValue = Math.Abs(value);
            // Rules are checked in list order and the first whose UptoValue is at least the
            // absolute value wins. Example: rules (10, 2 dp) and (100, 1 dp) give 2 for -5.3 and 1
            // for 50, while 500 falls through to the last rule and gives 1.
            foreach (FormatRule formatRule in FormatRules)
            {
                if (absValue <= formatRule.UptoValue)
                    return formatRule.DecimalPlaces;
            }

            // FormatRules must be non-empty, and Load's SetDefaultDecimalPlaces gives every loaded
            // unit at least one rule.
            return FormatRules.Last().DecimalPlaces;
        }
    
        /// <summary>
        /// Gets a string at the appropriate format for the value.
        /// Pass the return value to string.Format
        /// </summary>
        public string GetStringFormatForValue(Double value)
        {
            int decimalPlaces = GetDecimalPlacesForValue(value);
            StringBuilder sb = new StringBuilder();
            // Builds a custom numeric format: "0." followed by one 0 per decimal place, so 2
            // places give "0.00".
            sb.Append("0.");
            while (decimalPlaces-- > 0)
            {
                sb.Append('0');
            }
            return sb.ToString();
        }

        public string GetDefaultStringFormat()
        {
            FormatRule defaultFormatRule;
            // With one rule, that rule is the default whether or not IsDefault is set; with
            // several, one must be marked IsDefault, because FirstOrDefault otherwise gives null
            // and reading DecimalPlaces throws.
            if (FormatRules.Count == 1)
            {
                defaultFormatRule = FormatRules.First();
            }
            else
            {
                defaultFormatRule = FormatRules.FirstOrDefault(r => r.IsDefault);
            }

            StringBuilder sb = new StringBuilder();
            sb.Append("0.");
            int decimalPlaces = defaultFormatRule.DecimalPlaces;
            while (decimalPlaces-- > 0)
            {
                sb.Append('0');
            }
            return sb.ToString();
        }

        public String GetFormattedString(double value)
        {
            // Wraps the format in a composite item such as "{0:0.00}", so 3.14159 becomes "3.14"
            // with the current culture's decimal separator.
            return String.Format("{0:" + GetStringFormatForValue(value) + "}", value);
        }
    }

    /// <summary>
    /// Defines a conversion between two units.
    /// </summary>
    public class UnitConversion
    {
        public Unit SourceUnit { get; set; }

        /// <summary>
        /// Not serialized; ResolveReferences finds it by matching To against each unit's Name.
        /// </summary>
        [XmlIgnore]
        public Unit TargetUnit { get; set; }

        /// <summary>
        /// Targeted Unit Name in the form: "kPa", "Pa", "bar", "psi", "htTorr"
        /// </summary>
        [XmlAttribute]
        public string To { get; set; }
        [XmlAttribute]
        public Boolean OffsetFirst { get; set; }

        [XmlAttribute]
        public double Offset { get; set; }

        [XmlAttribute]
        public double Scale { get; set; }

        /// <summary>
        /// OffsetFirst true computes (source + Offset) * Scale, and false computes source * Scale +
        /// Offset. Example: Scale 1.8, Offset 32 and OffsetFirst false turn 100 into 212; Scale
        /// 5/9, Offset -32 and OffsetFirst true turn 212 into 100.
        /// </summary>
        public double Convert(double source)
        {
            double result = OffsetFirst ? source + Offset : source;
            result *= Scale;
            result += OffsetFirst ? 0 : Offset;
            return result;
        }
    }

    public class FormatRule
    {
        /// <summary>
        /// XML attributes Upto, DP and IsDefault; UptoValue is an inclusive upper bound on the
        /// absolute value being formatted.
        /// </summary>
        [XmlAttribute("Upto")]
        public double UptoValue { get; set; }

        [XmlAttribute("DP")]
        public int DecimalPlaces { get; set; }

        [XmlAttribute("IsDefault")]
        public Boolean IsDefault { get; set; }
    }
}
