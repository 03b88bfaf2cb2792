/*
 * Holds update-service settings; the constructor turns automatic update checks on, automated
 * download off, and selects the Default release channel.
 */
namespace OBLAVIK.Software.Update.Data
{
    public class ServiceConfiguration
    {
        public bool IsAutomatedDownloadEnabled { get; set; }
        public bool IsAutomaticUpdateCheckEnabled { get; set; }
        public ReleaseChannels ActiveReleaseChannel { get; set; }

        public ServiceConfiguration()
        {
            IsAutomaticUpdateCheckEnabled = true;
            IsAutomatedDownloadEnabled = false;
            ActiveReleaseChannel = ReleaseChannels.Default;
        }
    }
}
