namespace OBLAVIK.Melletor.GasAnalyserManager.DataExport
{
    /// <summary>
    /// A data item to be uploaded
    /// </summary>
    public class UploadFileData
    {
        /// <summary>
        /// A single file to upload, with its content held as text in memory.
        /// </summary>
        public string FileFolder { get; set; }
        public string FileContent { get; set; }
        public string FileName { get; set; }
    }
}
