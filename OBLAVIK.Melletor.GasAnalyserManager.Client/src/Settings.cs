/*
 * Stores user preferences as JSON in a per-user file. Load reads the file named by SettingsFile
 * with Newtonsoft.Json and falls back to a fresh instance when reading fails. Save writes the
 * current instance back, creating the folder first. Both expand the environment variable in
 * SettingsFile on each call, so changing that static path moves both reads and writes.
 */
using Newtonsoft.Json;
using System;
using System.IO;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client
{
    public class Settings
    {
        /// <summary>
        /// The %APPDATA% token stays unexpanded here; Load and Save expand it before touching the
        /// disk.
        /// </summary>
        public static string SettingsFile = "%APPDATA%/OBLAVIK/GAM2/Settings.json";

        [JsonProperty]
        public string ServerUrl { get; set; }
        [JsonProperty]
        public string Tkn { get; set; }
        [JsonProperty]
        public string Username { get; set; }
        [JsonProperty]
        public bool UseWin { get; set; }

        [JsonProperty]
        public bool ShowReadingTypes { get; set; }
        [JsonProperty]
        public bool LSGAMMode { get; set; }
        [JsonProperty]
        public bool OfflineMode { get; set; }
        [JsonProperty]
        public string StorePath { get; set; }
        [JsonProperty]
        public string StoreHash { get; set; }

        [JsonProperty]
        public string DownloadedFirmwareVersion { get; set; }

        [JsonProperty]
        public string DownloadedFirmwareLocation { get; set; }

        public Settings()
        {
        }

        public static Settings Load()
        {
            try
            {
                var serializer = JsonSerializer.CreateDefault();

                using (var reader = new System.IO.StreamReader(Environment.ExpandEnvironmentVariables(Settings.SettingsFile)))
                using (var jsonReader = new JsonTextReader(reader))
                {
                    var settings = (Settings)serializer.Deserialize(jsonReader, typeof(Settings));

                    // A file holding only the JSON literal null deserializes to null and falls
                    // through to the defaults, as does any exception caught below, such as a
                    // missing file or malformed JSON.
                    if(settings != null)
                    {
                        return settings;
                    }
                }
            }
            catch (Exception)
            {
            }

            return new Settings()
            {
                ServerUrl = "https://" + System.Environment.MachineName + ":7064/",
            };
        }

        public void Save()
        {
            var serializer = JsonSerializer.Create();

            // The directory is cut from the unexpanded path and then expanded, so the existence
            // check sees the real folder.
            string directory = Environment.ExpandEnvironmentVariables(Path.GetDirectoryName(Settings.SettingsFile));

            if(!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // StreamWriter overwrites any existing file, so the whole object replaces the previous
            // contents.
            using (var writer = new System.IO.StreamWriter(Environment.ExpandEnvironmentVariables(Settings.SettingsFile)))
            using (var jsonWriter = new JsonTextWriter(writer))
            {
                serializer.Serialize(jsonWriter, this);
                writer.Close();
            }     
        }
    }
}
