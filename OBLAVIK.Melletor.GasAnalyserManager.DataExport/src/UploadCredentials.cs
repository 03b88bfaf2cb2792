using System;

namespace OBLAVIK.Melletor.GasAnalyserManager.DataExport
{
    /// <summary>
    /// Data upload settings which specify where reading data is uploaded
    /// </summary>
    public class UploadCredentials
    {
        /// <summary>
        /// Upload target host and login; Type picks the server kind.
        /// </summary>
        public string Host { get; set; }
        public string UserId { get; set; }
        public string Password { get; set; }
        public UploadServerType Type { get; set; }
    }

}
