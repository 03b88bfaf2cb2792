/*
 * Loads a list of countries from a JSON file embedded in the assembly and looks countries up by
 * numeric code. The constructor reads the resource into the countryData field. Load builds an
 * instance through that constructor and then deserializes the same resource again into the same
 * field. Country maps the JSON keys onto its properties.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;

namespace OBLAVIK.Melletor.GasAnalyserManager.ServiceConsole
{
    public class CountryData : ICountryData
    {
        //Set countryData field to this by resource loading
        internal List<Country> countryData;

        public CountryData()
        {
            var serializer = new JsonSerializer();
            // The resource name must match the assembly's default namespace plus the folder path
            // of the embedded file; if it does not, GetManifestResourceStream returns null and the
            // StreamReader constructor throws.
            using (var sr = new StreamReader(typeof(CountryData).Module.Assembly
                .GetManifestResourceStream("OBLAVIK.Melletor.GasAnalyserManager.ServiceConsole.Resources.CountryData.json")))
            using (var reader = new JsonTextReader(sr))
            {
                this.countryData = serializer.Deserialize<List<Country>>(reader);
            }
        }

        public List<Country> AllCountries { get => countryData; }

        public static CountryData Load()
        {
            var result = new CountryData();
            var serializer = new JsonSerializer();
            using (var sr = new StreamReader(Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("OBLAVIK.Melletor.GasAnalyserManager.ServiceConsole.Resources.CountryData.json")))
            using (var reader = new JsonTextReader(sr))
            {
                result.countryData = serializer.Deserialize<List<Country>>(reader);

                return result;
            }
        }

        public Country FindCountry(int countryCode)
        {
            // Returns null when no country has this code, and the first match if the code is
            // repeated.
            return countryData.FirstOrDefault(c => c.Code == countryCode);
        }
    }

    public class Country
    {
        /// <summary>
        /// The JSON uses the keys Numeric, English, French, TwoLetter, ThreeLetter and Region, so
        /// these attributes must keep matching them.
        /// </summary>
        [JsonProperty(PropertyName = "Numeric")]
        public int Code { get; set; }

        [JsonProperty(PropertyName = "English")]
        public string EnglishName { get; set; }

        [JsonProperty(PropertyName = "French")]
        public string FrenchName { get; set; }

        [JsonProperty(PropertyName = "TwoLetter")]
        public string TwoLetterCode { get; set; }

        [JsonProperty(PropertyName = "ThreeLetter")]
        public string ThreeLetterCode { get; set; }

        [JsonProperty(PropertyName = "Region")]
        public string Region { get; set; }
    }
}
