/*
 * ConnectedMelletor hosts a MelletorInstrument in a fresh temporary folder, starts it, and
 * connects a MelletorProtocolInstrument to its port over loopback TCP. StoreReading writes
 * database rows the way a field reading would, and Dispose tears everything down in reverse order.
 * The tests call single protocol methods: clock, reconnect, information, configuration, channel
 * readings, status, file read and SQL query. They compare the results with the values the
 * instrument serves or with files on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging.Abstractions;
using OBLAVIK.Instruments.Communications.Data;
using OBLAVIK.Instruments.Communications.MelletorProtocol;
using OBLAVIK.Instruments.Communications.MelletorProtocol.Data;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using Xunit;
using Models = OBLAVIK.Instruments.Melletor.Models;

namespace Instruments.Tests
{
    /// <summary>
    /// An instrument (stubs/MelletorInstrument) in a folder of its own, reached by
    /// MelletorProtocolInstrument over a loopback TCP connection.
    /// </summary>
    internal sealed class ConnectedMelletor : IDisposable
    {
        public MelletorInstrument.MelletorInstrument Device { get; }
        public MelletorProtocolInstrument Instrument { get; }

        public ConnectedMelletor()
        {
            // A GUID-named folder per instance, so tests running in parallel never share a
            // database.
            Device = new MelletorInstrument.MelletorInstrument(Path.Combine(Path.GetTempPath(), "melletor-" + Guid.NewGuid().ToString("N")));
            // The device starts before the connect, which uses Device.Port.
            Device.Start();
            var client = new TcpClient();
            client.Connect(IPAddress.Loopback, Device.Port);
            // The protocol instrument takes a client that is already connected.
            Instrument = new MelletorProtocolInstrument(client, NullLoggerFactory.Instance);
        }

        /// <summary>
        /// Stores a reading as the instrument takes one in the field: at sample point BH01 (101) of
        /// site 1, by technician AB (7), with its CH4 value.
        /// </summary>
        public void StoreReading(long id, DateTime time, double ch4)
        {
            using var db = Device.Open();
            // Only the first call seeds the site, group, sample point, technician and channel.
            // Later calls add just the reading, so the fixed keys never collide.
            if (!db.SamplePoints.Any())
            {
                db.TopLevelGroup.Add(new Models.TopLevelGroup { Tlgid = 1, Name = "North" });
                db.SecondLevelGroup.Add(new Models.SecondLevelGroup { Slgid = 1, ParentId = 1, Name = "Wells" });
                // The row key is 1 and the client id is 101. Readings refer to the row key.
                db.SamplePoints.Add(new Models.SamplePoints { Id = 1, SamplePointId = 101, Label = "BH01", Description = "Borehole 1", ParentTlgid = 1, ParentSlgid = 1, RequireSystemPressure = 0, RequireH2s = 0 });
                db.Technicians.Add(new Models.Technicians { Id = 2, TechnicianId = 7, ShortName = "AB", TechnicianName = "Ann Brown", PinCode = "1234", Language = "en" });
                db.ReadingChannels.Add(new Models.ReadingChannels { Id = 1, ChnType = (long)ChannelTypes.CH4, ChnUoM = 3 });
            }
            // The timestamp is whole seconds since the Unix epoch, with fractions dropped by the
            // cast. The technician is referenced by TechnicianId 7, not by its row Id 2.
            db.ReadingMaster.Add(new Models.ReadingMaster { Id = id, TimeStampLow32 = (long)(time - DateTime.UnixEpoch).TotalSeconds, SamplePointId = 1, TechnicianId = 7, ShortName = "AB", TechnicianName = "Ann Brown" });
            // The detail row reuses the reading id and points at channel row 1, the CH4 channel.
            db.ReadingDetails.Add(new Models.ReadingDetails { Id = id, ReadingMasterId = id, ReadingChannelId = 1, Value = ch4 });
            db.SaveChanges();
        }

        public void Dispose()
        {
            // Disconnect first, then dispose the device; the folder it uses is deleted last.
            Instrument.Disconnect();
            Device.Dispose();
            Directory.Delete(Device.Folder, true);
        }
    }

    /// <summary>
    /// MelletorProtocolInstrument through MelletorProtocolCommands against the stand-in instrument.
    /// </summary>
    public class MelletorProtocolInstrumentTests
    {
        [Fact]
        public async Task SetCurrentTime_sets_the_instrument_clock()
        {
            using var melletor = new ConnectedMelletor();
            var time = new DateTime(2024, 5, 6, 7, 8, 9);

            Assert.True(await melletor.Instrument.SetCurrentTimeAsync(time, CancellationToken.None));

            var clock = await melletor.Instrument.GetCurrentTimeAsync(CancellationToken.None);
            // The clock keeps running between the set and the get, so up to 5 s of drift is
            // allowed.
            Assert.InRange(clock, time, time.AddSeconds(5));
        }

        [Fact]
        public async Task An_instrument_reached_over_an_open_connection_connects_again_after_a_disconnect()
        {
            var folder = Path.Combine(Path.GetTempPath(), "melletor-" + Guid.NewGuid().ToString("N"));
            // This overload fixes the port at 19701 instead of using the default.
            using (var device = new MelletorInstrument.MelletorInstrument(folder, 19701))
            {
                device.Start();
                var client = new TcpClient();
                client.Connect(IPAddress.Loopback, device.Port);
                var instrument = new MelletorProtocolInstrument(client, NullLoggerFactory.Instance);
                // After Disconnect, ConnectAsync on the same object has to open a new connection.
                instrument.Disconnect();

                Assert.True(await instrument.ConnectAsync());
                instrument.Disconnect();
            }
            // The folder is deleted after the using block has disposed the device.
            Directory.Delete(folder, true);
        }

        [Fact]
        public async Task GetInformation_reads_the_base_configuration_and_the_brand()
        {
            using var melletor = new ConnectedMelletor();

            var result = await melletor.Instrument.GetInformationAsync(CancellationToken.None);

            Assert.Equal("GP00001", result.SerialNumber);
            Assert.Equal("1.2.3", result.FirmwareVersion);
            Assert.Equal(IQModel.GEMPRO, result.Model);
            Assert.True(result.IsPro);
            Assert.Equal("Melletor", result.Brand);
        }

        [Fact]
        public async Task A_changed_setting_is_written_once_and_read_back()
        {
            using var melletor = new ConnectedMelletor();
            var configuration = await melletor.Instrument.GetConfigurationAsync(CancellationToken.None);
            // Changes one setting, so the write returns 1 for the one setting written.
            configuration[ConfigurationId.AutoPowerOffDelaysSeconds].UpdateValue(900);

            Assert.Equal(1, await melletor.Instrument.SetConfigurationAsync(configuration, CancellationToken.None));
            // The panel writes its configuration every 3 s: a written setting is not written again.
            Assert.Equal(0, await melletor.Instrument.SetConfigurationAsync(configuration, CancellationToken.None));

            var read = await melletor.Instrument.GetConfigurationAsync(CancellationToken.None);
            Assert.Equal(900, read[ConfigurationId.AutoPowerOffDelaysSeconds].Value);
        }

        [Fact]
        public async Task GetChannelReadings_gives_each_asked_reading_type_of_a_channel_with_its_status()
        {
            using var melletor = new ConnectedMelletor();

            // CH4 is the module's first channel: raw 2000, user calibration slope 0.01.
            var readings = await melletor.Instrument.GetChannelReadingsAsync(new List<int> { (int)ChannelTypes.CH4 }, ChannelReadingTypes.Filtered | ChannelReadingTypes.Raw, CancellationToken.None);

            var reading = Assert.Single(readings);
            Assert.Equal((int)ChannelTypes.CH4, reading.Id);
            // Filtered is raw 2000 × slope 0.01 = 20, compared to 3 decimal places.
            Assert.Equal(20, reading.Values[ChannelReadingTypes.Filtered].Number, 3);
            Assert.Equal(2000, reading.Values[ChannelReadingTypes.Raw].Number);
            Assert.Equal(ReadingStatus.Good, reading.Values[ChannelReadingTypes.Filtered].Status);
        }

        [Fact]
        public async Task GetStatus_counts_the_stored_readings_and_flags_counts_over_the_instrument_limits()
        {
            using var melletor = new ConnectedMelletor();
            melletor.StoreReading(1, new DateTime(2024, 6, 1, 12, 0, 0), 45.5);
            melletor.StoreReading(2, new DateTime(2024, 6, 1, 13, 0, 0), 47.5);
            // Sets the identity limit on stored readings to 1 through the low-level commands, so
            // the two stored readings exceed it.
            await melletor.Instrument.GetCommandsInstance().SetConfigurationParameterAsync((byte)ConfigurationTypes.TYPE_CFG_IDENTITY, (byte)IdentitySettings.IDENTITY_MAXREADINGQTY, 0, (ushort)1);

            var result = await melletor.Instrument.GetStatusAsync(CancellationToken.None);

            Assert.Equal(2, result.QtyOfReadings);
            Assert.Equal(new DateTime(2024, 6, 1, 13, 0, 0), result.TimeOfMostRecentReading);
            Assert.Equal("BGP00001", result.BatterySerial);
            // GetStatus fills StatusErrors. The single sample point stays within its limit, so
            // only the reading count is flagged.
            Assert.Contains(MelletorInstrumentStatusError.ReadingCountOutofBounds, melletor.Instrument.StatusErrors);
            Assert.DoesNotContain(MelletorInstrumentStatusError.SamplePointCountOutofBounds, melletor.Instrument.StatusErrors);
        }

        [Fact]
        public async Task ReadFile_copies_the_remote_file_block_by_block_and_closes_it()
        {
            using var melletor = new ConnectedMelletor();
            // GetTempFileName creates an empty file, which ReadFile then fills.
            var local = Path.GetTempFileName();

            // A result of 0 means success; null is passed for progress.
            Assert.Equal(0, await melletor.Instrument.ReadFileAsync("/som.db", local, null, CancellationToken.None));

            // The copy must match the device database file byte for byte.
            Assert.Equal(File.ReadAllBytes(melletor.Device.DatabasePath), File.ReadAllBytes(local));
            File.Delete(local);
        }

        [Fact]
        public async Task ExecuteCommandSQLQuery_builds_a_table_from_the_record_reply_and_the_records_that_follow()
        {
            using var melletor = new ConnectedMelletor();

            // More rows than one reply holds.
            var result = await melletor.Instrument.ExecuteCommandSQLQuery("with recursive n(x) as (select 1 union all select x + 1 from n where x < 300) select x, 'row ' || x from n");

            Assert.Equal(300, result.Rows.Count);
            // Each row holds three items for the two selected columns, with the numbers as uint;
            // the test fixes that shape.
            Assert.Equal(new object[] { 300u, 300u, "row 300" }, result.Rows[299].ItemArray);
        }
    }
}
