/*
 * Maps one published build's JSON description: type, compatible model codes, CPU, version string,
 * executable and zip names, and the minimum version it works with.
 */
using Newtonsoft.Json;

namespace OBLAVIK.Software.Update.Data
{
    public class ApplicationVersion : ApplicationInfo
    {
        [JsonProperty("description")]
        public string Description { get; set; }
        [JsonProperty("type")]
        public ApplicationTypes ApplicationType { get; set; }
        [JsonProperty("modelcodes")]
        public int[] ModelCodes { get; set; }
        [JsonProperty("cpu")]
        public string CPU { get; set; }
        /// <summary>
        /// Kept as text; ApplicationUpdateInfo.CompareTo parses it into System.Version only when
        /// comparing.
        /// </summary>
        [JsonProperty("version")]
        public string Version { get; set; }
        [JsonProperty("executable")]
        public string ExecutableFile { get; set; }
        [JsonProperty("zip")]
        public string CompressedZipFile { get; set; }
        [JsonProperty("minversion")]
        public string MinimumCompatibleVersion { get; set; }
    }
}
