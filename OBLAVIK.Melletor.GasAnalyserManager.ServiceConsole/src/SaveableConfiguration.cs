/*
 * Keeps server settings as a string-keyed dictionary stored as JSON under the expanded ProgramData
 * path. The constructor starts with an empty dictionary and replaces it with the file's contents.
 * Any exception, such as a missing file or invalid JSON, is swallowed and leaves the settings
 * empty. Save creates the folder if needed and overwrites the file.
 */
using System;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;
using OBLAVIK.Melletor.GasAnalyserManager.Service.Services;

namespace OBLAVIK.Melletor.GasAnalyserManager.ServiceConsole
{
    public class SaveableConfiguration : ISaveableConfiguration
    {
        private const string SettingsFile = @"%PROGRAMDATA%/OBLAVIK/GAM2/ServerSettings.json";

        /// <summary>
        /// Values read back by Newtonsoft are JSON-typed, so integers come back as long and nested
        /// objects as JObject or JArray, not as the types that were saved.
        /// </summary>
        public Dictionary<string, object> Settings { get; set; }

        public SaveableConfiguration()
        {
          Settings = new Dictionary<string, object>();

          try
          {
           JsonSerializer serializer = JsonSerializer.CreateDefault();
            using (TextReader textReader = new StreamReader(Environment.ExpandEnvironmentVariables(SettingsFile)))
            {
            JsonTextReader reader = new JsonTextReader(textReader);
            this.Settings = (Dictionary<string, object>)serializer.Deserialize(reader, typeof(Dictionary<string, object>));
            textReader.Close();
            }
         }
         catch (Exception)
         {
         }
        }

        public void Save()
        {
            JsonSerializer serializer = JsonSerializer.Create();

            // Ensure the directory exists
            var fileDir = Environment.ExpandEnvironmentVariables(Path.GetDirectoryName(SettingsFile));
            // The directory name is taken before expansion, so the %PROGRAMDATA% token stays in
            // the path until it is expanded.
            if (!Directory.Exists(fileDir))
            {
                Directory.CreateDirectory(fileDir);
            }

            using (TextWriter tWriter = new StreamWriter(Environment.ExpandEnvironmentVariables(SettingsFile)))
            {
                JsonTextWriter writer = new JsonTextWriter(tWriter);
                serializer.Serialize(writer, this.Settings);
                tWriter.Close();
            }
        }
    }
}
