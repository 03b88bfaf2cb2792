namespace OBLAVIK.Melletor.GasAnalyserManager.DataExport
{
    /// <summary>
    /// Email data upload settings which specify where reading data is uploaded via email
    /// </summary>
    public class EmailCredentials
    {
        /// <summary>
        /// Sender address and the mail server account used by SendtoEmail; a blank UserId or
        /// Password falls back to default network credentials.
        /// </summary>
        public string EmailAddress { get; set; }
        public string SMTPServer { get; set; }
        public string UserId { get; set; }
        public string Password { get; set; }
        public int Port { get; set; }
        public bool UseSSL { get; set; }
    }
}
