/*
 * Turns a list of Reading objects into a CSV-style text in which every field is wrapped in double
 * quotes. The text starts with a header line. Each reading then adds an ID row, a DATE row and one
 * row for each of its values whose channel id is a key of ValueTypes. WriteMPRLine builds every
 * data row, and the whole output is built up by repeated string concatenation.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using OBLAVIK.Melletor.GasAnalyserManager.Data;

namespace OBLAVIK.Melletor.GasAnalyserManager.ImportDataReader
{
    public static class MonitorProConverter
    {
        /// <summary>
        /// Maps a channel id to the label written in the Variable column. A value whose channel id
        /// is not a key produces no row. Some labels repeat under different ids, for example "H2"
        /// at 10 and 13 and "Flow" at 21 and 68.
        /// </summary>
        public static readonly Dictionary<int, string> ValueTypes = new Dictionary<int, string>()
        {
            {1, "CH4 (%)"},
            {2, "CO2 (%)"},
            {3, "O2"},
            {4, "CO"},
            {5, "H2S (ppm)"},
            {6, "CL2"},
            {7, "N2O"},
            {8, "NO2"},
            {9, "NH3"},
            {10, "H2"},
            {11, "HCN"},
            {12, "SO2"},
            {13, "H2"},
            {14, "PID"},
            {15, "PEAKCH4 (%)"},
            {16, "PEAKCO2 (%)"},
            {17, "MIN O2 (%)"},
            {18, "TP1"},
            {19, "TP2"},
            {20, "TEMPP"},
            {21, "Flow"},
            {22, "ANEMOMETER.FLOW (m3/h)"},
            {23, "100mB"},
            {24, "500mB"},
            {25, "1Bar"},
            {26, "BARO (mb)"},
            {27, "RH"},
            {28, "pH"},
            {29, "TEMPB"},
            {30, "VBAT"},
            {31, "VCHRG"},
            {32, "Ref"},
            {33, "LAT"},
            {34, "LONG"},
            {35, "ALTITUDE"},
            {36, "SATSUSED"},
            {37, "HERROR"},
            {38, "VERROR"},
            {39, "HDOP"},
            {40, "GPSSTAT"},
            {41, "Distance"},
            {42, "DipDepth"},
            {43, "SYS-P (mb)"},
            {44, "INIT-SP"},
            {45, "INIT-DP"},
            {46, "INIT-TEMP"},
            {47, "INIT-PWR"},
            {48, "INIT-FLOW"},
            {49, "ADJ-SP"},
            {50, "ADJ-DP"},
            {51, "ADJ-TEMP"},
            {52, "ADJ-PWR"},
            {53, "ADJ-FLOW"},
            {54, "ANE-VEL"},
            {55, "REL.PRESSURE (mb)"},
            {56, "RelPress2"},
            {57, "GM Flow"},
            {58, "DIFFERENTIAL PRESSURE (mb)"},
            {59, "Temp"},
            {60, "STATIC PRESSURE (mb)"},
            {61, "BALANCE (%)"},
            {62, "ResN2"},
            {63, "BalA"},
            {64, "T1MT2"},
            {65, "TWA Person"},
            {66, "TWA Room"},
            {67, "N2O Leak"},
            {68, "Flow"},
            {69, "Power"}
        };

        /// <summary>
        /// When includeserial is true, the header gains a Source column and every row carries the
        /// instrument serial from the reading's download session.
        /// </summary>
        public static string ExportToMonitorProString(bool includeserial, List<Reading> readings)
        {
            string mpr = "";            
            string header = "\"Date\",\"Site\",\"SamplePoint\",\"Variable\"";
            header += includeserial ? ",\"Source\"" : "";
            header += ",\"Value\",\"Comment\",\"Sample Ref\"";
            mpr += header;
            mpr += Environment.NewLine;            
            foreach (Reading r in readings)
            {
                // An empty serial is skipped by WriteMPRLine, so no Source field is written for
                // any row.
                string serial = includeserial ? r.DownloadSession.InstrumentSerialNumber : "";
                mpr += WriteMPRLine(r.TimeStamp, r.SiteLabel, r.SamplePointLabel, "ID", serial, r.SamplePointLabel);
                mpr += Environment.NewLine;
                mpr += WriteMPRLine(r.TimeStamp, r.SiteLabel, r.SamplePointLabel, "DATE", serial, r.TimeStamp.ToString("dd/MM/yyyy HH:mm:ss"));
                mpr += Environment.NewLine;
                foreach(ReadingValue rv in r.Values)
                {
                    // A null value becomes an empty string, and WriteMPRLine then leaves out the
                    // value field.
                    string val = rv.Value != null ? rv.Value.ToString() : "";
                    // A null ChannelId becomes 0, which is not a key, so that value is skipped.
                    int channelId = rv.Property.ChannelId.GetValueOrDefault();
                    if(ValueTypes.ContainsKey(channelId)){
                        mpr += WriteMPRLine(r.TimeStamp, r.SiteLabel, r.SamplePointLabel, ValueTypes[channelId], serial, val);
                        mpr += Environment.NewLine;
                    }
                }                               
            }                        
            return mpr;
        }

        /// <summary>
        /// Builds one quoted row and always ends it with two empty fields. For example, with source
        /// "S" and value "5" the row ends in "var","S","5","","", which is 8 fields and matches the
        /// header that includes Source. A blank source or value is left out entirely rather than
        /// written as an empty field.
        /// </summary>
        private static string WriteMPRLine(DateTime date, string site, string sp, string var, string source, string value)
        {
            string mpr = "\"" + date.ToString("dd/MM/yyyy HH:mm:ss") + "\",\"" + site + "\",\"" + sp + "\",\"" + var + "\",\"";
            if (!string.IsNullOrWhiteSpace(source))
            {
                mpr = mpr + source + "\",\"";
            }
            if (!string.IsNullOrWhiteSpace(value))
            {
                mpr = mpr + value + "\",\"";
            }
            mpr += "\",\"\"";
            return mpr;
        }

    }
}
