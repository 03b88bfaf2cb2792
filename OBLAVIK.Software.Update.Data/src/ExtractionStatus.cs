/*
 * Reports an extraction's stage and message, with the resulting folder and executable paths.
 */
namespace OBLAVIK.Software.Update.Data
{
    public class ExtractionStatus
    {
        public AppStatuses Status { get; set; }
        public string Message { get; set; }
        public string ExtractedFolder { get; set; }
        public string ExecutableFile { get; set; }
    }
}
