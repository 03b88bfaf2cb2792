/*
 * Loads and saves a JSON catalogue of configuration categories, each holding a list of parameters
 * with an id, a type name and a default value. Load reads the whole file into the list with
 * default Newtonsoft.Json settings. Save serializes the list and writes it to the file, replacing
 * anything already there.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace OBLAVIK.Instruments.Communications.MelletorProtocol.Data
{
    public class ConfigurationMap : List<ConfigurationMapCategory>
    {
        public static ConfigurationMap Load(string filename)
        {
            using (StreamReader sr = new StreamReader(filename))
            {
                JsonSerializer serializer = new JsonSerializer();
                using (JsonTextReader reader = new JsonTextReader(sr))
                {
                    return serializer.Deserialize<ConfigurationMap>(reader);
                }
            }
        }

        public void Save(string filename)
        {
            string json = JsonConvert.SerializeObject(this);

            using (StreamWriter sw = new StreamWriter(filename))
            {
                sw.Write(json);
                sw.Close();
            }
        }
    }

    public class ConfigurationMapCategory
    {
        /// <summary>
        /// In the JSON file this property is stored under the key Enum, not EnumName.
        /// </summary>
        [JsonProperty("Enum")]
        public string EnumName { get; set; }
        public int Id { get; set; }

        public override string ToString()
        {
            return $"{EnumName}({Id})";
        }

        public List<ConfigurationMapParameter> Parameters { get; set; }
    }

    public class ConfigurationMapParameter
    {
        [JsonProperty("Enum")]
        public string EnumName { get; set; }
        public int Id { get; set; }
        public string Type { get; set; }
        /// <summary>
        /// Newtonsoft.Json fills an object property with Int64, Double, String or a JToken,
        /// depending on the JSON value. Readers therefore cannot rely on the declared Type string
        /// to know the boxed type.
        /// </summary>
        public object Default { get; set; }

        public override string ToString()
        {
            return $"{EnumName}({Id})";
        }
    }
}
