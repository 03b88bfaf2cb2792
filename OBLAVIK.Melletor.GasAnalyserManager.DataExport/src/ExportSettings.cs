/*
 * Defines the column kinds that ExportReading switches on and the bit flags that steer value text
 * and header rows.
 */
namespace OBLAVIK.Melletor.GasAnalyserManager.DataExport
{
    /// <summary>
    /// Kind of data held by an export column
    /// </summary>
    public enum ExportColumnType
    {
        Samplepoint,
        TimeStamp,
        InstrumentSerialNumber,
        InstrumentChannel,
        InstrumentString,
        Reading,
        DataItem,
        BinaryValue
    }

    [System.Flags]
    public enum ExportOptions
    {
        None = 0,
        LSGAMStyleError = 1,
        MonitorProError = 0x02,
        /// <summary>
        /// Is 0x01 | 0x02, so HasFlag with it needs both bits set, and setting it also sets both.
        /// </summary>
        AllSpecialValuesAsHyphens = 0x03,
        GenerateHeaderSerialRow = 0x04,
        GenerateHeaderUOMRow = 0x08,
        GenerateHeaderChannelRow = 0x10
    }
}
