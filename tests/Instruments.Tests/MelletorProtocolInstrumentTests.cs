using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging.Abstractions;
using OBLAVIK.Instruments.Communications.MelletorProtocol;
using OBLAVIK.Instruments.Communications.MelletorProtocol.Data;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using Xunit;

namespace Instruments.Tests
{
    /// <summary>
    /// MelletorProtocolInstrument over a loopback TCP connection, through MelletorProtocolCommands,
    /// with the peer speaking the protocol from 005's packet classes.
    /// </summary>
    public class MelletorProtocolInstrumentTests
    {
        private static MelletorPropertyValue V(MelletorDataTypes type, object value) => new MelletorPropertyValue(type, value);

        [Fact]
        public async Task SetCurrentTime_puts_a_SET_TIME_frame_on_the_transport_and_takes_the_reply_status()
        {
            using var peer = await MelletorPeer.StartAsync();
            var instrument = new MelletorProtocolInstrument(peer.Client, NullLoggerFactory.Instance);

            var set = instrument.SetCurrentTimeAsync(new DateTime(2024, 5, 6, 7, 8, 9), CancellationToken.None);
            var command = await peer.ReadCommandAsync();

            Assert.Equal(new byte[]
            {
                0x1A, 21, 0, 7,                          // SET_TIME, 21 bytes follow, 7 properties
                0x00, 0x03,                              // U8 flags: date and time
                0x10, 0xE8, 0x07, 5, 6, 7, 8, 9,         // DateTime 2024-05-06 07:08:09
                0x00, 0, 0x00, 0, 0x00, 0, 0x00, 0, 0x00, 0
            }, command.Raw);

            peer.Reply(command.Id, MelletorReplyStatues.COMMAND_OK);
            Assert.True(await set);
        }

        [Fact]
        public async Task GetInformation_reads_the_base_configuration_and_the_brand()
        {
            using var peer = await MelletorPeer.StartAsync();
            var instrument = new MelletorProtocolInstrument(peer.Client, NullLoggerFactory.Instance);

            var information = instrument.GetInformationAsync(CancellationToken.None);
            var command = await peer.ReadCommandAsync();
            Assert.Equal(MelletorCommandIds.GET_BASE_CONFIGURATION, command.Id);
            peer.Reply(command.Id, 0,
                V(MelletorDataTypes.U16, (ushort)IQModel.GEMPRO), V(MelletorDataTypes.LengthPrefixedString, "Melletor Pro"),
                V(MelletorDataTypes.U16, (ushort)1), V(MelletorDataTypes.U16, (ushort)2), V(MelletorDataTypes.U16, (ushort)3),
                V(MelletorDataTypes.LengthPrefixedString, "GP01234"), V(MelletorDataTypes.U8, (byte)1), V(MelletorDataTypes.Boolean, true));
            command = await peer.ReadCommandAsync();
            Assert.Equal(new object[] { (byte)ConfigurationTypes.TYPE_CFG_IDENTITY, (byte)IdentitySettings.IDENTITY_BRANDINGNAME, (byte)0 }, command.Properties.Select(p => p.Value));
            peer.Reply(command.Id, 0, V(MelletorDataTypes.LengthPrefixedString, "Melletor"));

            var result = await information;
            Assert.Equal("GP01234", result.SerialNumber);
            Assert.Equal("1.2.3", result.FirmwareVersion);
            Assert.Equal(IQModel.GEMPRO, result.Model);
            Assert.True(result.IsPro);
            Assert.Equal("Melletor", result.Brand);
        }

        [Fact]
        public async Task GetChannelReadings_gives_each_asked_reading_type_of_a_channel_with_its_status()
        {
            using var peer = await MelletorPeer.StartAsync();
            var instrument = new MelletorProtocolInstrument(peer.Client, NullLoggerFactory.Instance);

            var readings = instrument.GetChannelReadingsAsync(new List<int> { 1 }, ChannelReadingTypes.Filtered | ChannelReadingTypes.Raw, CancellationToken.None);
            var command = await peer.ReadCommandAsync();
            Assert.Equal(MelletorCommandIds.GET_LIVE_READINGS, command.Id);
            Assert.Equal((byte)24, command.Properties[0].Value);
            Assert.Equal(new ushort[] { 1 }, command.Properties[1].Value);
            peer.Reply(command.Id, 0, Rows(new[] { V(MelletorDataTypes.U16, (ushort)1), V(MelletorDataTypes.U8, (byte)0x06), V(MelletorDataTypes.U8, (byte)0),
                V(MelletorDataTypes.U8, (byte)0), V(MelletorDataTypes.Single, 812f), V(MelletorDataTypes.Single, 42.5f) }));

            // The channel list: an input channel (direction 0), code 1 (CH4), in % (unit 3).
            command = await peer.ReadCommandAsync();
            Assert.Equal(MelletorCommandIds.GET_CHANNELS, command.Id);
            peer.Reply(command.Id, 0, Rows(new[] { V(MelletorDataTypes.U8, (byte)0), V(MelletorDataTypes.U16, (ushort)ChannelTypes.CH4),
                V(MelletorDataTypes.U8, (byte)0), V(MelletorDataTypes.U8, (byte)1), V(MelletorDataTypes.U8, (byte)0), V(MelletorDataTypes.U8, (byte)3),
                V(MelletorDataTypes.U8, (byte)3), V(MelletorDataTypes.U8, (byte)1), V(MelletorDataTypes.U8, (byte)0),
                V(MelletorDataTypes.Single, -1f), V(MelletorDataTypes.Single, 0f), V(MelletorDataTypes.Single, 100f), V(MelletorDataTypes.Single, 101f) }));

            var reading = Assert.Single(await readings);
            Assert.Equal(1, reading.Id);
            Assert.Equal(42.5, reading.Values[ChannelReadingTypes.Filtered].Number);
            Assert.Equal(812, reading.Values[ChannelReadingTypes.Raw].Number);
            Assert.Equal(ReadingStatus.OverRange, reading.Values[ChannelReadingTypes.Filtered].Status);
        }

        private static MelletorMultiplePropertyArray Rows(params MelletorPropertyValue[][] rows)
        {
            return new MelletorMultiplePropertyArray { Rows = rows.Select(r => r.ToList()).ToList() };
        }

        [Fact]
        public async Task GetStatus_reads_the_status_reply_and_flags_counts_over_the_instrument_limits()
        {
            using var peer = await MelletorPeer.StartAsync();
            var instrument = new MelletorProtocolInstrument(peer.Client, NullLoggerFactory.Instance);

            var status = instrument.GetStatusAsync(CancellationToken.None);
            var command = await peer.ReadCommandAsync();
            Assert.Equal(MelletorCommandIds.GET_STATUS, command.Id);
            peer.Reply(command.Id, 0,
                V(MelletorDataTypes.U8, (byte)0xD0), V(MelletorDataTypes.LengthPrefixedString, "en-GB"), V(MelletorDataTypes.U8, (byte)30),
                V(MelletorDataTypes.Date, new DateTime(2024, 1, 1)), V(MelletorDataTypes.Date, new DateTime(2025, 1, 1)),
                V(MelletorDataTypes.U16, (ushort)120), V(MelletorDataTypes.U16, (ushort)5), V(MelletorDataTypes.DateTime, new DateTime(2024, 6, 1, 12, 0, 0)),
                V(MelletorDataTypes.U8, (byte)GpsMode.GNSSSTATE_3DFIX), V(MelletorDataTypes.U8, (byte)1), V(MelletorDataTypes.U8, (byte)WifiMode.WIFI_CONNECTED),
                V(MelletorDataTypes.Single, 3.7f), V(MelletorDataTypes.U8, (byte)0), V(MelletorDataTypes.LengthPrefixedString, "BAT1"));

            // Then the sample point and reading limits, identity settings 4 and 3.
            foreach (var (id, limit) in new[] { (IdentitySettings.IDENTITY_MAXSAMPLEPOINTQTY, (ushort)10), (IdentitySettings.IDENTITY_MAXREADINGQTY, (ushort)100) })
            {
                command = await peer.ReadCommandAsync();
                Assert.Equal(MelletorCommandIds.GET_CONFIGURATION_PARAMETER, command.Id);
                Assert.Equal(new object[] { (byte)ConfigurationTypes.TYPE_CFG_IDENTITY, (byte)id, (byte)0 }, command.Properties.Select(p => p.Value));
                peer.Reply(command.Id, 0, V(MelletorDataTypes.U16, limit));
            }

            var result = await status;
            Assert.Equal(80, result.BatteryPercentage);
            Assert.Equal(70, result.AvailableMemoryPercentage);
            Assert.Equal(120, result.QtyOfReadings);
            Assert.Equal("BAT1", result.BatterySerial);
            Assert.Contains(MelletorInstrumentStatusError.ReadingCountOutofBounds, instrument.StatusErrors);
            Assert.DoesNotContain(MelletorInstrumentStatusError.SamplePointCountOutofBounds, instrument.StatusErrors);
        }

        [Fact]
        public async Task ReadFile_copies_the_remote_file_block_by_block_and_closes_it()
        {
            using var peer = await MelletorPeer.StartAsync();
            var instrument = new MelletorProtocolInstrument(peer.Client, NullLoggerFactory.Instance);
            var content = Enumerable.Range(0, 2000).Select(i => (byte)(i * 7)).ToArray();
            var local = Path.GetTempFileName();

            var read = instrument.ReadFileAsync("/som.db", local, null, CancellationToken.None);

            var open = await peer.ReadCommandAsync();
            Assert.Equal(MelletorCommandIds.OPEN_FILE, open.Id);
            Assert.Equal("/som.db", open.Properties[0].Value);
            Assert.Equal((byte)FileOpenModes.READ, open.Properties[1].Value);
            peer.Reply(open.Id, 0, V(MelletorDataTypes.U32, (uint)content.Length));
            int offset = 0;
            while (true)
            {
                var block = await peer.ReadCommandAsync();
                if (block.Id == MelletorCommandIds.CLOSE_FILE)
                {
                    peer.Reply(block.Id, 0);
                    break;
                }
                Assert.Equal(MelletorCommandIds.READ_FILE, block.Id);
                var bytes = content.Skip(offset).Take((ushort)block.Properties[0].Value).ToArray();
                offset += bytes.Length;
                peer.Reply(block.Id, 0, V(MelletorDataTypes.Array, bytes));
            }

            Assert.Equal(0, await read);
            Assert.Equal(content, File.ReadAllBytes(local));
            File.Delete(local);
        }

        [Fact]
        public async Task ExecuteCommandSQLQuery_builds_a_table_from_the_record_reply()
        {
            using var peer = await MelletorPeer.StartAsync();
            var instrument = new MelletorProtocolInstrument(peer.Client, NullLoggerFactory.Instance);

            var query = instrument.ExecuteCommandSQLQuery("select Id, Value from readings");

            var command = await peer.ReadCommandAsync();
            Assert.Equal(MelletorCommandIds.EXECUTE_SQL, command.Id);
            Assert.Equal("select Id, Value from readings", command.Properties[2].Value);
            var table = new MelletorTableValue
            {
                QueryIdentifier = 4711,
                Properties = new[] { new MelletorPropertyType(MelletorDataTypes.U32, "Id"), new MelletorPropertyType(MelletorDataTypes.Double, "Value") },
                TotalRecordsExpected = 2
            };
            table.Rows.Add(new() { 1u, 2.5 });
            table.Rows.Add(new() { 2u, 3.5 });
            table.CalculateRecordSize();
            peer.Reply(command.Id, 0, V(MelletorDataTypes.Record, table));

            command = await peer.ReadCommandAsync();
            Assert.Equal(MelletorCommandIds.EXECUTE_SQL_GET_NEXT_RECORD, command.Id);
            Assert.Equal(4711, command.Properties[2].Value);
            peer.Reply(command.Id, MelletorReplyStatues.COMMAND_END_OF_RECORDS);

            command = await peer.ReadCommandAsync();
            Assert.Equal((ushort)SQLFlags.Close, command.Properties[0].Value);
            peer.Reply(command.Id, 0);

            var result = await query;
            Assert.Equal(new[] { "Id", "Value" }, result.Columns.Cast<System.Data.DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(new object[] { 2u, 3.5 }, result.Rows[1].ItemArray);
        }
    }
}
