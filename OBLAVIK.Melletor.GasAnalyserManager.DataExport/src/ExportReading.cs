/*
 * Turns domain readings into flat export rows. ExportReadings builds one ExportReading per Reading
 * over a shared column list, and each ExportReading fills a dictionary that maps each column to an
 * ExportReadingValue. ExportColumnType decides where each value comes from: channel columns go
 * through ToLocalUnitsString with the export options, string properties are quoted, and the
 * timestamp stays a DateTime. Each Reading's DownloadSession must be set, because the serial
 * number is read from it for every row.
 */
namespace OBLAVIK.Melletor.GasAnalyserManager.DataExport
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using OBLAVIK.Melletor.GasAnalyserManager.Data;

    public class ExportReadings
    {
        public List<ExportColumn> Columns { get; set; }

        public List<ExportReading> List { get; set; }

        public ExportReadings()
        {
        }

        /// <summary>
        /// Passes the same columns list and options to every row, so each row's Values can be
        /// looked up with the entries of Columns.
        /// </summary>
        public ExportReadings(List<Reading> readings, List<ExportColumn> columns, ExportOptions options = ExportOptions.None)
        {
            this.Columns = columns;
            this.List = new List<ExportReading>();
            foreach (var reading in readings)
            {
                this.List.Add(new ExportReading(reading, columns, options));
            }
        }
    }

    /// <summary>
    /// Export reading DTO
    /// </summary>
    public class ExportReading
    {
        public long Id { get; set; }

        public string SiteLabel { get; set; }

        public string SPLabel { get; set; }

        public DateTime TimeStamp { get; set; }

        public string DeviceSerial { get; set; }

        public Dictionary<ExportColumn, ExportReadingValue> Values { get; set; }

        public ExportReading()
        {
            this.Values = new Dictionary<ExportColumn, ExportReadingValue>();
        }

        /// <summary>
        /// Copies the identifying fields from the Reading, then fills Values one column at a time
        /// in list order.
        /// </summary>
        public ExportReading(Reading reading, List<ExportColumn> columns, ExportOptions options = ExportOptions.None)
        {
            this.Id = reading.Id;
            this.SiteLabel = reading.SiteLabel;
            this.SPLabel = reading.SamplePointLabel;
            this.TimeStamp = reading.TimeStamp;
            this.DeviceSerial = reading.DownloadSession.InstrumentSerialNumber;

            this.Values = new Dictionary<ExportColumn, ExportReadingValue>();

            foreach (var column in columns)
            {
                // Every column gets an entry even when nothing matches it: a null Id becomes
                // channel 0, and DataItem, BinaryValue or an unmatched InstrumentString leave
                // Value null.
                ExportReadingValue eValue = new ExportReadingValue { ChannelId = column.Id.GetValueOrDefault(), Name = column.Name, Type = column.Type, UoM = column.UoMName };
                switch (column.Type)
                {
                    case ExportColumnType.Samplepoint:
                        eValue.Value = reading.SamplePointLabel;

                        break;

                    case ExportColumnType.InstrumentSerialNumber:
                        eValue.Value = reading.DownloadSession.InstrumentSerialNumber;

                        break;

                    case ExportColumnType.InstrumentChannel:
                        // Picks the first reading value whose ChannelId equals the column's Id; a
                        // column with a null Id matches nothing.
                        var cValue = reading.Values.Where(x => x.ChannelId == column.Id).FirstOrDefault();

                        // Has the possibility to be null, handle this case so there's no
                        if (cValue != null)
                        {
                            eValue.Value = cValue.ToLocalUnitsString(options);
                        }
                        else
                        {
                            eValue.Value = null;
                        }

                        break;

                    case ExportColumnType.InstrumentString:
                        var iValue = reading.Values.Where(x => x.Property.Name == column.Name).FirstOrDefault();

                        // Has the possibility to be null, handle this case so there's no
                        if (iValue != null)
                        {
                            // A list of strings is joined with commas inside one pair of quotes,
                            // so items a and b become "a,b" including the quotes.
                            if (iValue.Value.GetType() == typeof(List<string>))
                            {
                                var valuesList = iValue.Value as List<string>;
                                var sb = new System.Text.StringBuilder();
                                var first = true;
                                sb.Append("\"");
                                foreach (var item in valuesList)
                                {
                                    if (!first)
                                    {
                                        sb.Append(",");
                                    }

                                    sb.Append(item);
                                    first = false;
                                }

                                sb.Append("\"");
                                eValue.Value = sb.ToString();
                            }
                            else
                            {
                                // Any other value is trimmed and wrapped in double quotes, so "
                                // CO2 " becomes "CO2" with quotes.
                                eValue.Value = "\"" + iValue.Value.ToString().Trim() + "\"";
                            }
                        }

                        break;

                    case ExportColumnType.Reading:
                        // A reading property that is not a channel (TECH.ID, an answer) matches on
                        // its name, as the export dialog names the column; its text is kept as is.
                        eValue.Value = reading.Values.Where(x => x.Property.Name == column.Name).FirstOrDefault()?.Value;

                        break;

                    case ExportColumnType.TimeStamp:
                        // Stored as a DateTime rather than text, so formatting is left to whatever
                        // writes the row.
                        eValue.Value = reading.TimeStamp;

                        break;
                }

                // The indexer replaces rather than throws, so a column instance listed twice keeps
                // its last value; keys compare by reference because ExportColumn does not override
                // Equals.
                this.Values[column] = eValue;
            }
        }
    }

    /// <summary>
    /// Values for an export reading
    /// </summary>
    public class ExportReadingValue
    {
        public int ChannelId { get; set; }

        public string Name { get; set; }

        public object Value { get; set; }

        public string UoM { get; set; }

        public ExportColumnType Type { get; set; }
    }
}
