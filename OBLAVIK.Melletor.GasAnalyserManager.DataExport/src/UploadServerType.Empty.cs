/*
 * Declares UploadServerType with no members, so only its default zero value exists.
 */
namespace OBLAVIK.Melletor.GasAnalyserManager.DataExport
{
    public enum UploadServerType
    {
    }
}
