/*
 * Combines an application's identity with one update's state: availability and readiness flags,
 * local download and extraction paths, and the channel and version read from JSON.
 */
using Newtonsoft.Json;
using System;

namespace OBLAVIK.Software.Update.Data
{
    public class ApplicationUpdateInfo : ApplicationInfo
    {
        public bool IsNewerVersionAvailable { get; set; }
        public bool IsNewVersionReadyToInstall { get; set; }

        public string ExtractedFolder { get; set; }
        public string ExecutableFile { get; set; }
        public string DownloadedImageFile { get; set; }

        [JsonProperty("releasechannel")]
        public ReleaseChannels ReleaseChannel { get; set; }
        [JsonProperty("version")]
        public ApplicationVersion AppVersion { get; set; }

        /// <summary>
        /// Compares numerically via System.Version, so "1.10" sorts after "1.9"; throws on null or
        /// malformed version strings.
        /// </summary>
        public int CompareTo(ApplicationUpdateInfo other)
        {
            Version v1 = new Version(AppVersion.Version);
            Version v2 = new Version(other.AppVersion.Version);
            return v1.CompareTo(v2);
        }
    }
}
