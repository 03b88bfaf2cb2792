/*
 * Holds server settings in a string-to-object dictionary. The dictionary is read from a JSON file
 * under the ProgramData folder on construction and written back by Save. Other services here cast
 * Settings["GAMDBContext"] to string and use it as their database connection string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace OBLAVIK.Melletor.GasAnalyserManager.Service.Services
{
    public class SaveableConfiguration : ISaveableConfiguration
    {
        private const string SettingsFile = "%PROGRAMDATA%/OBLAVIK/GAM2/ServerSettings.json";

        public Dictionary<string, Object> Settings { get; set; }
        public SaveableConfiguration()
        {
            this.Settings = new Dictionary<string, object>();
            // Any failure to read or parse the file, including a missing file, is swallowed.
            // Settings then stays as the empty dictionary created above.
            try
            {
                var serializer = JsonSerializer.CreateDefault();
                using (TextReader reader = new StreamReader(Environment.ExpandEnvironmentVariables(SettingsFile)))
                {
                    var jsonReader = new JsonTextReader(reader);
                    this.Settings = (Dictionary<string, object>)serializer.Deserialize(jsonReader, typeof(Dictionary<string, object>));
                    reader.Close();
                }
            }
            catch (Exception)
            {
            }
        }

        public void Save()
        {
            var serializer = JsonSerializer.Create();
            // The directory part is taken before expansion. The environment variable sits in the
            // first path segment, so expanding afterwards still gives the right folder.
            var dir = Environment.ExpandEnvironmentVariables(Path.GetDirectoryName(SettingsFile));
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            // StreamWriter overwrites any existing file, so the saved file holds only the current
            // dictionary.
            using (TextWriter textWriter = new StreamWriter(Environment.ExpandEnvironmentVariables(SettingsFile)))
            {
                var jsonWriter = new JsonTextWriter(textWriter);
                serializer.Serialize(jsonWriter, this.Settings);
                textWriter.Close();
            }
        }
    }
}
