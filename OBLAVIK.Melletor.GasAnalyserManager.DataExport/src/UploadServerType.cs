/*
 * Server kinds for data upload: FTP, SFTP, or Unsupported.
 */
namespace OBLAVIK.Melletor.GasAnalyserManager.DataExport
{
    public enum UploadServerType
    {
        FTP,
        SFTP,
        Unsupported,
    }
}
