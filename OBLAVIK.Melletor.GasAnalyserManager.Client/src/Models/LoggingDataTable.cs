/*
 * Rows of timestamped named values collected into an observable table that can be written out as
 * delimited text, using the current culture's list separator.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;


namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Models
{
    public class LoggingDataTableRow
    {
        public DateTime TimeStamp { get; set; }

        public Dictionary<string, double> LogValues { get; set; }

        public LoggingDataTableRow(DateTime t)
        {
            TimeStamp = t;
            LogValues = new Dictionary<string, double>();
        }

        public void AddValues(Dictionary<string, double> values)
        {
            // Builds a new dictionary from both sets. A key already in the row makes ToDictionary
            // throw, so each name can be added only once per row.
            LogValues = LogValues.Concat(values).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
        }
    }
    public class LoggingDataTable : ObservableCollection<LoggingDataTableRow>
    {

        public string ExportToCsv(List<string> columns)
        {
            var delim = CultureInfo.CurrentCulture.TextInfo.ListSeparator;
            var output = new StringBuilder();
            //build the Titles first
            output.Append("Timestamp" + delim);
            foreach (var item in columns)
            {
                output.Append(item + delim);
            }
            // Drops the last character, which is the trailing separator when it is one character
            // long. For example, columns CH4 and CO2 with "," give "Timestamp,CH4,CO2".
            output.Remove(output.Length - 1, 1);
            output.AppendLine();


            // Rows are written oldest first, and a row missing any requested column throws
            // KeyNotFoundException.
            foreach (var item in this.OrderBy(x=>x.TimeStamp))
            {
                output.Append(string.Format("{0}{1}", item.TimeStamp, delim));
                foreach (var col in columns)
                {
                    output.Append(string.Format("{0}{1}", item.LogValues[col], delim));
                }
                output.Remove(output.Length - 1, 1);
                output.AppendLine();
            }
            return output.ToString();
        }
    }
}
