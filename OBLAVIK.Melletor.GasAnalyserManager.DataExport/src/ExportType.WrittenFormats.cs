namespace OBLAVIK.Melletor.GasAnalyserManager.DataExport
{
    /// <summary>
    /// Config for exporting readings to files
    /// </summary>
    public enum ExportType
    {
        // Delimited values file consisting of the downloaded readings with unit of measurements
        CSV,

        // JSON file of the downloaded readings
        JSON,

        // Delimited values in the LSGAM software export style
        LSGAMCSV,

        // Quoted comma seperated values, one line per reading variable
        MPR,

        // Delimited values file in the same layout as CSV
        RunGas,

        // LSGAM style file, RSA encrypted line by line and written as base64
        SCS
    }
}
