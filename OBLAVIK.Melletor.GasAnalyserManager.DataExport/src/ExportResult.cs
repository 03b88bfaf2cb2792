/*
 * Lists the outcomes a data export can report: one success value and several specific failure
 * causes.
 */
namespace OBLAVIK.Melletor.GasAnalyserManager.DataExport
{
    public enum ExportResult
    {
        /// <summary>
        /// Success has value zero, so a default or uninitialised ExportResult reads as Success.
        /// </summary>
        Success,
		Error,
		FilenameTemplateIsEmpty,
		SaveLocationNotSpecified,
		NoColumnsSelected,
		ErrorWritingToFile,
		ErrorExportingToFTP,
		ErrorExportingToEmail,
		UnsupportedFileType,
		CouldNotWriteToFolder,
		NoSMTPServerSet,
    }
}
