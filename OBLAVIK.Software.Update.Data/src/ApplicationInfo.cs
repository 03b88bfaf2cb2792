/*
 * Holds an application's identifier and name, mapped to the JSON keys id and name.
 */
using Newtonsoft.Json;

namespace OBLAVIK.Software.Update.Data
{
    public class ApplicationInfo
    {
        [JsonProperty("id")]
        public string Id { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
    }
}
