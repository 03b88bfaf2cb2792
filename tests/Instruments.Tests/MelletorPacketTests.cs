/*
 * Checks the wire framing of MelletorCommand and MelletorReply in memory, along with property-list
 * round trips for readings, locations and status, SQL column type mapping, and the update
 * checksum. Replies are written to a MemoryStream with WriteToStream, rewound, and parsed again
 * with CreateFromStreamAsync.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using OBLAVIK.Instruments.Communications.MelletorProtocol;
using OBLAVIK.Instruments.Communications.MelletorProtocol.Data;
using Xunit;

namespace Instruments.Tests
{
    /// <summary>The framing of 005's commands and replies, and the update files' checksum.</summary>
    public class MelletorPacketTests
    {
        [Fact]
        public void A_command_without_properties_still_counts_its_zero_property_count_in_the_length()
        {
            // Even with no properties, GET_STATUS serialises to four bytes; the test fixes those
            // exact bytes.
            Assert.Equal(new byte[] { 0x01, 0x01, 0x00, 0x00 }, new MelletorCommand(MelletorCommandIds.GET_STATUS).ToBytes());
        }

        [Fact]
        public async Task A_reply_written_to_a_stream_reads_back_with_its_properties()
        {
            var stream = new MemoryStream();
            var reply = new MelletorReply(0x05, 0x00);
            // The three properties cover a U16 array holding a value with its top bit set, a
            // length-prefixed string, and a null nullable single.
            reply.Properties.Add(new MelletorPropertyValue(MelletorDataTypes.U16 | MelletorDataTypes.Array, new ushort[] { 1, 2, 0x8000 }));
            reply.Properties.Add(new MelletorPropertyValue(MelletorDataTypes.LengthPrefixedString, "CH4"));
            reply.Properties.Add(new MelletorPropertyValue(MelletorDataTypes.Nullable | MelletorDataTypes.Single, (object)null));
            reply.WriteToStream(stream);
            // The stream is rewound, or parsing would start at its end.
            stream.Position = 0;

            var read = await MelletorReply.CreateFromStreamAsync(stream);

            // DataLength counts every byte of the stream after the first four.
            Assert.Equal(stream.Length - 4, read.DataLength);
            Assert.Equal(new ushort[] { 1, 2, 0x8000 }, read.Properties[0].Value);
            Assert.Equal("CH4", read.Properties[1].Value);
            Assert.Null(read.Properties[2].Value);
        }

        [Fact]
        public async Task A_stream_that_ends_before_a_reply_header_is_a_timeout()
        {
            // Two bytes are too short for a header, and the parser reports this as a
            // TimeoutException.
            await Assert.ThrowsAsync<TimeoutException>(() => MelletorReply.CreateFromStreamAsync(new MemoryStream(new byte[] { 0x01, 0x00 })));
        }

        [Fact]
        public void A_reading_written_with_only_its_minimum_or_only_its_maximum_reads_back_that_value()
        {
            var reading = new MelletorReading { Minimum = 1f, Maximum = 9f };

            // The seven flags choose which fields go into the list: here only the minimum, or only
            // the maximum, each parsed with the matching reading type.
            var minimum = new MelletorReading(1, MelletorReadingTypes.Minimum, reading.ToPropertyList(false, false, false, false, false, true, false));
            var maximum = new MelletorReading(1, MelletorReadingTypes.Maximum, reading.ToPropertyList(false, false, false, false, false, false, true));

            Assert.Equal((1f, 9f), (minimum.Minimum, maximum.Maximum));
        }

        [Fact]
        public void A_location_without_satellites_reports_none_in_the_solution()
        {
            // Property 11 of the location list carries the satellite count, byte 0 when there are
            // none.
            Assert.Equal((byte)0, new LocationInformation { SatelliteCount = 0 }.ToPropertyList()[11].Value);
        }

        [Fact]
        public async Task A_status_cell_voltage_is_sent_as_a_single()
        {
            var stream = new MemoryStream();
            var reply = new MelletorReply(0x05, 0x00);
            // Property 11 of the status list is the cell voltage, which reads back as the float
            // 3.5.
            reply.Properties.Add(new MelletorStatus { CellVoltage = 3.5f }.ToPropertyList()[11]);
            reply.WriteToStream(stream);
            stream.Position = 0;

            Assert.Equal(3.5f, (await MelletorReply.CreateFromStreamAsync(stream)).Properties[0].Value);
        }

        [Fact]
        public void A_real_column_of_four_bytes_is_a_single()
        {
            // real(4) maps to Single of size 4, and bare real maps to Double of size 8.
            Assert.Equal(MelletorDataTypes.Single, MelletorDataTypeInfo.FromSQLType("real(4)", out int single));
            Assert.Equal(MelletorDataTypes.Double, MelletorDataTypeInfo.FromSQLType("real", out int real));
            Assert.Equal((4, 8), (single, real));
        }

        [Fact]
        public void The_update_checksum_is_CRC_CCITT_in_its_low_16_bits_or_a_byte_sum()
        {
            var data = System.Text.Encoding.ASCII.GetBytes("123456789");
            var ccitt = new MelletorCRC32();
            // With 1 as the second argument the test checks the low 16 bits against 0x29B1, the
            // CRC-CCITT of "123456789".
            ccitt.CalcCRC(data, 1, data.Length);
            Assert.Equal(0x29B1u, ccitt.crcvalue & 0xFFFF);

            var sum = new MelletorCRC32();
            // With 0 as the second argument the whole 32-bit value is checked.
            sum.CalcCRC(new byte[] { 0x01, 0x02 }, 0, 2);
            Assert.Equal(0x10002u, sum.crcvalue);
        }
    }
}
