/*
 * Adds tracking to an application's id and name: optional last-check time, newest known version,
 * its channel, downloaded flag.
 */
using System;

namespace OBLAVIK.Software.Update.Data
{
    public class ApplicationStatus : ApplicationInfo
    {
        public DateTime? LastCheckForUpdate { get; set; }
        public string MostRecentVersion { get; set; }
        public ReleaseChannels MostRecentReleaseChannel { get; set; }
        public bool IsDownloaded { get; set; }
    }
}
