/*
 * Checks the MonitorPro CSV text produced for one reading: a header row, then one quoted row per
 * variable.
 */
using System;
using System.Collections.Generic;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using OBLAVIK.Melletor.GasAnalyserManager.ImportDataReader;
using Xunit;

namespace Import.Tests
{
    public class MonitorProConverterTests
    {
        [Fact]
        public void WritesOneRowPerKnownChannelWithHeaderColumns()
        {
            // Channel 1 is known to the exporter and channel 999 is not, so only the first yields
            // a gas row.
            var reading = new Reading
            {
                SiteLabel = "SiteA", SamplePointLabel = "BH1", TimeStamp = new DateTime(2024, 5, 3, 14, 5, 9),
                DownloadSession = new ReadingDownloadActivity { InstrumentSerialNumber = "G50123" },
                Values = new List<ReadingValue>
                {
                    new ReadingValue { Value = 2.5, Property = new ReadingProperty { ChannelId = 1 } },
                    new ReadingValue { Value = 7, Property = new ReadingProperty { ChannelId = 999 } },
                },
            };

            // With true as the first argument the output starts with the header row, and empty
            // lines are dropped before comparing.
            var lines = MonitorProConverter.ExportToMonitorProString(true, new List<Reading> { reading })
                .Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);

            // Every row repeats the timestamp as day/month/year, the site, the point and the
            // instrument serial as Source. The ID and DATE rows come before the channel row, which
            // names channel 1 as CH4 (%).
            Assert.Equal(new[]
            {
                "\"Date\",\"Site\",\"SamplePoint\",\"Variable\",\"Source\",\"Value\",\"Comment\",\"Sample Ref\"",
                "\"03/05/2024 14:05:09\",\"SiteA\",\"BH1\",\"ID\",\"G50123\",\"BH1\",\"\",\"\"",
                "\"03/05/2024 14:05:09\",\"SiteA\",\"BH1\",\"DATE\",\"G50123\",\"03/05/2024 14:05:09\",\"\",\"\"",
                "\"03/05/2024 14:05:09\",\"SiteA\",\"BH1\",\"CH4 (%)\",\"G50123\",\"2.5\",\"\",\"\"",
            }, lines);
        }
    }
}
