/*
 * Reports a download's stage, a message and a completion percent.
 */
namespace OBLAVIK.Software.Update.Data
{
    public class DownloadProgress
    {
        public AppStatuses Status { get; set; }
        public string Message { get; set; }
        public int Percent { get; set; }
    }
}
