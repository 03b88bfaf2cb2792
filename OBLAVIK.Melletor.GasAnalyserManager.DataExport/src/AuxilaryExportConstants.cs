namespace OBLAVIK.Melletor.GasAnalyserManager.DataExport
{
    public static class AuxilaryExportConstants
    {
        /// <summary>
        /// Seperator for semi-colon delimited lists of email addresses.
        /// </summary>
        public const char EmailSeparator = ';';
    }
}
