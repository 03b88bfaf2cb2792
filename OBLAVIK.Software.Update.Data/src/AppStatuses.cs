/*
 * Tracks an update's progress: download, extraction and installation each have running, success
 * and failure values.
 */
namespace OBLAVIK.Software.Update.Data
{
    public enum AppStatuses
    {
        NotStarted,
        Downloading,
        DownloadSuccess,
        DownloadFailed,
        Extracting,
        ExtractionSuccess,
        ExtractionFailed,
        Installing,
        InstallationSuccess,
        InstallationFailed,
    }
}
