/*
 * Named tokens for search, import readiness, start and progress, tab change and close events.
 */
namespace OBLAVIK.Melletor.GasAnalyserManager.ImportDataReader.Helpers
{
    internal enum UCMessengerTokens
    {
        FileSearch,
        FolderSearch,
        FileFolderSearchComplete,
        CheckReadyToImport,
        StartToImport,
        ImportProgressUpdate,
        ChangeTab,
        Close,
    }
}
