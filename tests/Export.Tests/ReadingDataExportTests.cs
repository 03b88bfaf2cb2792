/*
 * Tests the reading exports: CSV, LSGAM CSV, MPR, JSON and SCS files, the MPR report string, and
 * sending a file by e-mail. Readings builds one reading with a good CH4 value of 2.5, a CO2
 * channel with no data and a text property TECH.ID set to "JS", under five columns, and a test can
 * append further columns. Export writes the file through GenerateExportFile with version settings
 * and returns its lines. The tests set the invariant culture because the dates and numbers they
 * expect are culture-dependent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using netDumbster.smtp;
using Newtonsoft.Json.Linq;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using OBLAVIK.Melletor.GasAnalyserManager.DataExport;
using Xunit;

namespace Export.Tests
{
    public class ReadingDataExportTests
    {
        static ExportReadings Readings(params ExportColumn[] more)
        {
            // Reading 42 at sample point BH1 on site SiteA, taken at 14:05:09 on 3 May 2024 by
            // instrument G50123.
            var reading = new Reading
            {
                Id = 42, SiteLabel = "SiteA", SamplePointLabel = "BH1", TimeStamp = new DateTime(2024, 5, 3, 14, 5, 9),
                DownloadSession = new ReadingDownloadActivity { InstrumentSerialNumber = "G50123" },
                Values = new List<ReadingValue>
                {
                    new ReadingValue { ChannelId = 1, Value = new ChannelValue { Number = 2.5, Status = ReadingStatus.Good },
                        Property = new ReadingProperty { PropertyType = ReadingPropertyTypes.Channel, Name = "CH4", UoMId = 3 } },
                    new ReadingValue { ChannelId = 2, Value = new ChannelValue { Status = ReadingStatus.NoData },
                        Property = new ReadingProperty { PropertyType = ReadingPropertyTypes.Channel, Name = "CO2", UoMId = 3 } },
                    new ReadingValue { Value = "JS", Property = new ReadingProperty { Id = 1, PropertyType = ReadingPropertyTypes.Text, Name = "TECH.ID" } },
                },
            };
            // The serial column has the alias "Instrument", and the expected CSV heading shows the
            // alias rather than the name.
            var columns = new List<ExportColumn>
            {
                new ExportColumn { Type = ExportColumnType.Samplepoint, Name = "Sample Point" },
                new ExportColumn { Type = ExportColumnType.TimeStamp, Name = "Date" },
                new ExportColumn { Type = ExportColumnType.InstrumentSerialNumber, Name = "Serial", Alias = "Instrument" },
                new ExportColumn { Type = ExportColumnType.InstrumentChannel, Id = 1, Name = "CH4", UoMName = "%" },
                new ExportColumn { Type = ExportColumnType.InstrumentChannel, Id = 2, Name = "CO2", UoMName = "%" },
            };
            columns.AddRange(more);
            return new ExportReadings(new List<Reading> { reading }, columns);
        }

        /// <summary>
        /// IncludeSerialNumber and the model, firmware and software values are written by LSGAM CSV
        /// into its units line.
        /// </summary>
        static string[] Export(ExportType type, params ExportColumn[] more)
        {
            var file = ReadingDataExport.GenerateExportFile(Readings(more),
                new ReadingExportSettings { ExportType = type, IncludeSerialNumber = true, ModelName = "G5000", FirmwareVersion = "1.2", SoftwareVersion = "3.4" });
            return File.ReadAllLines(file);
        }

        public static IEnumerable<object[]> Formats()
        {
            // CSV puts an Id column first even though no column asks for it. The second line holds
            // only the units. The date is month/day/year, and the channel with no data is written
            // as "----".
            var csv = new[] { "Id,Sample Point,Date,Instrument,CH4,CO2", ",,,,%,%", "42,BH1,05/03/2024 14:05:09,G50123,2.5,----" };
            yield return new object[] { ExportType.CSV, csv };
            // LSGAM CSV has no Id column. It writes "[G5000];[1.2];[3.4];" before the units and
            // uses a two-digit year with a 12-hour clock.
            yield return new object[] { ExportType.LSGAMCSV, new[] { "Sample Point,Date,Instrument,CH4,CO2", "[G5000];[1.2];[3.4];,,,%,%,", "BH1,05/03/24 02:05:09 PM,G50123,2.5,----" } };
            // MPR writes one quoted line per variable with a day/month/year date. The ID and DATE
            // lines come first, then a blank line, then each channel named with its unit in
            // parentheses.
            yield return new object[] { ExportType.MPR, new[]
            {
                "\"Date\",\"Site\",\"SamplePoint\",\"Variable\",\"Source\",\"Value\",\"Comment\",\"Sample Ref\"",
                "\"03/05/2024 14:05:09\",\"SiteA\",\"BH1\",\"ID\",\"G50123\",\"BH1\",\"\",\"\"",
                "\"03/05/2024 14:05:09\",\"SiteA\",\"BH1\",\"DATE\",\"G50123\",\"03/05/2024 14:05:09\",\"\",\"\"",
                "",
                "\"03/05/2024 14:05:09\",\"SiteA\",\"BH1\",\"CH4 (%)\",\"G50123\",\"2.5\",\"\",\"\"",
                "\"03/05/2024 14:05:09\",\"SiteA\",\"BH1\",\"CO2 (%)\",\"G50123\",\"----\",\"\",\"\"",
            } };
        }

        [Theory]
        [MemberData(nameof(Formats))]
        public void WritesEachTextFormat(ExportType type, string[] expected)
        {
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            Assert.Equal(expected, Export(type));
        }

        [Fact]
        public void WritesAReadingPropertyUnderItsHeading()
        {
            // The export dialog types a property that is not a channel (here the technician) as a Reading column.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            var tech = new ExportColumn { Type = ExportColumnType.Reading, Id = 1, Name = "TECH.ID" };
            foreach (var type in new[] { ExportType.CSV, ExportType.LSGAMCSV })
            {
                var lines = Export(type, tech).Select(l => l.Split(',')).ToArray();
                // The data row has as many fields as the heading, so the property column is filled
                // rather than dropped.
                Assert.Equal(lines[0].Length, lines[2].Length);
                // The value is found by the position of its heading, since the property column is
                // appended after the channels.
                Assert.Equal("JS", lines[2][Array.IndexOf(lines[0], "TECH.ID")]);
            }

            Assert.Contains("\"03/05/2024 14:05:09\",\"SiteA\",\"BH1\",\"TECH.ID\",\"G50123\",\"JS\",\"\",\"\"", Export(ExportType.MPR, tech));
        }

        [Fact]
        public void TheReportStringNamesAStringColumnByItsName()
        {
            // An instrument string column whose id is also a gas channel's.
            var tech = new ExportColumn { Type = ExportColumnType.InstrumentString, Id = 1, Name = "TECH.ID" };
            // The string column has id 1, which is also CH4's channel id. The test checks that the
            // string's value, wrapped in doubled quotes, is written under its own name and that
            // CH4 is still written just once.
            var lines = ReadingDataExport.SaveToMPRString(true, Readings(tech)).Split(Environment.NewLine);

            Assert.Contains(lines, l => l.Contains("\"TECH.ID\",\"G50123\",\"\"JS\"\""));
            Assert.Single(lines, l => l.Contains("CH4 (%)"));
        }

        [Fact]
        public void WritesJsonAndEncryptedScs()
        {
            var json = JObject.Parse(string.Join("\n", Export(ExportType.JSON)));
            var reading = json["List"][0];
            Assert.Equal(("BH1", "G50123"), ((string)reading["SPLabel"], (string)reading["DeviceSerial"]));
            // JSON keys each value by channel name plus unit, and gives the number as a string.
            Assert.Equal("2.5", (string)reading["Values"]["CH4 (%)"]["Value"]);

            // SCS: each of the 3 LSGAM CSV lines becomes one base64 line of 256-byte RSA blocks; a line under
            // the 214-byte block size takes noBlocks + 1 = 2 blocks.
            Assert.Equal(new[] { 512, 512, 512 }, Export(ExportType.SCS).Select(line => Convert.FromBase64String(line).Length));
        }

        [Fact]
        public void SendsTheFileToEveryRecipientOrReportsTheFailure()
        {
            // Binding to port 0 makes the OS choose a free port. The listener is stopped at once
            // so that the SMTP server can bind to that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var file = Path.GetTempFileName();
            File.WriteAllText(file, "Id,CH4\n42,2.5\n");
            var from = new EmailCredentials { EmailAddress = "gam@site.test", SMTPServer = "127.0.0.1", Port = port, UserId = "u", Password = "p" };

            using (var server = SimpleSmtpServer.Start(port))
            {
                // Recipients are separated by semicolons. The trailing one yields no empty
                // address, and both recipients get a single message.
                Assert.Equal(ExportResult.Success, ReadingDataExport.SendtoEmail(from, "a@site.test;b@site.test;", "export.csv", file, true));
                var mail = Assert.Single(server.ReceivedEmail);
                Assert.Equal(new[] { "a@site.test", "b@site.test" }, mail.ToAddresses.Select(a => a.Address));
                // The subject is "Readings data " followed by the attachment's file name.
                Assert.Equal("Readings data export.csv", mail.Headers["Subject"]);
                Assert.Contains("export.csv", mail.Data);
            }

            // The server has been disposed and nothing listens on the port, so the send is
            // reported as ErrorExportingToEmail rather than thrown.
            Assert.Equal(ExportResult.ErrorExportingToEmail, ReadingDataExport.SendtoEmail(from, "a@site.test", "export.csv", file, true));
        }
    }
}
