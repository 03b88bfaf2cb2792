/*
 * Tests one exchange for each of three instrument families, with the test acting as the
 * instrument's side. For the G2000 on a serial transport and the INCA on a HID transport, a
 * PtyPair gives the transport its host end. The test reads the exact bytes the instrument code
 * sends and writes the replies back. Each instrument call is started before the test plays its
 * part, because the call waits for a reply that only the test will write. The G5000 is driven over
 * HTTP against an HttpListener on loopback that answers a few paths and records every request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Microsoft.Extensions.Logging.Abstractions;
using OBLAVIK.Instruments.Communications;
using OBLAVIK.Instruments.Communications.Data;
using OBLAVIK.Instruments.Communications.G2000Protocol;
using OBLAVIK.Instruments.Communications.G5000RNDISProtocol;
using OBLAVIK.Instruments.Communications.G5000RNDISProtocol.Data;
using OBLAVIK.Instruments.Communications.IncaProtocol;
using Xunit;

namespace Instruments.Tests
{
    /// <summary>
    /// One job of each of the other instrument families: the G2000 on a serial port and the INCA on
    /// a HID device (each a pty pair), the G5000 over HTTP (a loopback listener).
    /// </summary>
    public class FamilyTests
    {
        [Fact]
        public async Task G2000_GetCurrentTime_sends_the_t_command_and_reads_the_time_reply()
        {
            // The transport opens the host end of the pair, and the test reads and writes the
            // other end.
            using var pty = new PtyPair();
            var transport = new SerialTransport(pty.Host);
            transport.Open();
            var instrument = new G2000ProtocolInstrument(transport, NullLoggerFactory.Instance);

            // The task is not awaited yet: the command is written and the task then waits for the
            // reply written below.
            var time = instrument.GetCurrentTimeAsync(CancellationToken.None);
            // The command is '<' and 't', followed by a checksum that is the byte sum of those
            // two.
            Assert.Equal(new byte[] { (byte)'<', (byte)'t', (byte)('<' + 't') }, pty.Read(3));
            // Hour, minute, second, day, month, year after 2000; the time reply's checksum leaves
            // out the start byte.
            var data = new byte[] { 7, 8, 9, 6, 5, 24 };
            // The checksum here is 7 + 8 + 9 + 6 + 5 + 24 = 59, the sum of the data bytes only.
            pty.Write(new[] { (byte)'>' }.Concat(data).Append((byte)data.Sum(b => b)).ToArray());

            // The year byte 24 becomes 2024, with day 6 and month 5 taken from the fourth and
            // fifth data bytes.
            Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9), await time);
            transport.Close();
        }

        /// <summary>
        /// The three replies are '%%' (command not supported), a correct start with a wrong
        /// checksum byte 0x55, and an unexpected start byte '?'. Each is expected to map to its own
        /// error code.
        /// </summary>
        [Theory]
        [InlineData(new byte[] { (byte)'%', (byte)'%' }, G2000SerialProtocol.ExceptionCommandNotSupported)]
        [InlineData(new byte[] { (byte)'>', 0x55 }, G2000SerialProtocol.ExceptionChecksumError)]
        [InlineData(new byte[] { (byte)'?', 0 }, G2000SerialProtocol.ExceptionExpectedReplyStart)]
        public async Task G2000_a_bad_reply_throws_with_its_error_code(byte[] reply, int errorCode)
        {
            using var pty = new PtyPair();
            var transport = new SerialTransport(pty.Host);
            transport.Open();
            var instrument = new G2000ProtocolInstrument(transport, NullLoggerFactory.Instance);

            var set = instrument.SetCurrentTimeAsync(new DateTime(2024, 5, 6, 7, 8, 0), CancellationToken.None);
            // '<' 'T', hour, minute, day, month, year after 2000, checksum.
            Assert.Equal(new byte[] { 0x3C, 0x54, 7, 8, 6, 5, 24, (byte)(0x3C + 0x54 + 7 + 8 + 6 + 5 + 24) }, pty.Read(8));
            pty.Write(reply);

            // The bad reply faults the pending task with InstrumentCommunicationsException,
            // carrying the code that the test case pairs with it.
            var error = await Assert.ThrowsAsync<InstrumentCommunicationsException>(() => set);
            Assert.Equal(errorCode, error.ErrorCode);
            transport.Close();
        }

        [Fact]
        public async Task G2000_a_refused_EEPROM_read_does_not_block_the_next_command()
        {
            using var pty = new PtyPair();
            var transport = new SerialTransport(pty.Host);
            transport.Open();
            var instrument = new G2000ProtocolInstrument(transport, NullLoggerFactory.Instance);

            // Reading ModelCode is synchronous and issues an EEPROM read, so it runs on another
            // task while the test answers it.
            var refused = Task.Run(() => instrument.ModelCode);
            // '<' 'R', address, length, checksum.
            pty.Read(7);
            // The '%%' reply refuses the read, and the property read fails with the not-supported
            // code.
            pty.Write(new[] { (byte)'%', (byte)'%' });
            Assert.Equal(G2000SerialProtocol.ExceptionCommandNotSupported, (await Assert.ThrowsAsync<InstrumentCommunicationsException>(() => refused)).ErrorCode);

            // On a thread of its own, as a lock still held would block the caller.
            var time = Task.Run(() => instrument.GetCurrentTimeAsync(CancellationToken.None));
            // The next command still reaches the port after the refused read.
            Assert.Equal(new byte[] { (byte)'<', (byte)'t', (byte)('<' + 't') }, pty.Read(3));
            var data = new byte[] { 7, 8, 9, 6, 5, 24 };
            pty.Write(new[] { (byte)'>' }.Concat(data).Append((byte)data.Sum(b => b)).ToArray());
            Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9), await time);
            transport.Close();
        }

        /// <summary>
        /// A G2000's side of the EEPROM read ('R') and write ('E') commands and the supported
        /// features (15), until the port closes.
        /// </summary>
        private static void G2000Eeprom(PtyPair pty, byte[] eeprom, byte[] features)
        {
            // Unlike the time reply, this checksum also counts the '>' start byte, truncated to a
            // byte.
            static byte[] Reply(params byte[] data) => new[] { (byte)'>' }.Concat(data).Append((byte)(data.Sum(b => b) + '>')).ToArray();
            try
            {
                // The loop ends only when a pty read or write throws after the port closes, and
                // the empty catch below turns that into a quiet return.
                while (true)
                {
                    // The first byte is the start marker and is not checked. The second byte
                    // selects the command.
                    var command = pty.Read(2)[1];
                    if (command == (byte)'R')
                    {
                        // The 'R' command has a big-endian address, a big-endian length and a
                        // checksum: five bytes.
                        var args = pty.Read(5);
                        int address = args[0] << 8 | args[1], length = args[2] << 8 | args[3];
                        // A range that runs past the array's end gives a shorter reply rather than
                        // an error.
                        pty.Write(Reply(eeprom.Skip(address).Take(length).ToArray()));
                    }
                    else if (command == (byte)'E')
                    {
                        // The 'E' command has a big-endian address and byte count, followed by
                        // that many data bytes and a checksum.
                        var args = pty.Read(4);
                        int address = args[0] << 8 | args[1], count = args[2] << 8 | args[3];
                        // The written bytes go into the array, so the test can check what the
                        // instrument stored.
                        pty.Read(count + 1).Take(count).ToArray().CopyTo(eeprom, address);
                        pty.Write(Reply());
                    }
                    else if (command == 15)
                    {
                        // Only a checksum follows this command. The reply is the features' length,
                        // a zero byte, then the features.
                        pty.Read(1);
                        pty.Write(Reply(new[] { (byte)features.Length, (byte)0 }.Concat(features).ToArray()));
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        [Fact]
        public async Task G2000_configuration_comes_from_the_EEPROM_and_a_changed_flow_fail_point_is_written_back()
        {
            using var pty = new PtyPair();
            var eeprom = new byte[256];
            // The value is 0x0028 = 40, with byte 15 left at zero.
            eeprom[16] = 40;   // flow fail point (big-endian at 15)
            eeprom[142] = 1;   // technician login installed
            // Flags, then capacities: 2000 readings, 500 sample points.
            var features = new byte[] { 0x01, 0, 0, 0, 0x07, 0xD0, 0x01, 0xF4, 0, 16, 0, 3, 0, 0, 0, 0, 0, 0, 0, 0 };
            var peer = Task.Run(() => G2000Eeprom(pty, eeprom, features));
            var transport = new SerialTransport(pty.Host);
            transport.Open();
            var instrument = new G2000ProtocolInstrument(transport, NullLoggerFactory.Instance);

            // The instrument builds the configuration from 'R' reads and the features command,
            // both served by G2000Eeprom.
            var configuration = await instrument.GetConfigurationAsync(CancellationToken.None);
            Assert.Equal((short)40, configuration[ConfigurationId.FlowFailPoint].Value);
            Assert.Equal(true, configuration[ConfigurationId.TechnicianLoginInstalled].Value);
            Assert.Equal(false, configuration[ConfigurationId.TechnicianLoginEnabled].Value);
            Assert.Equal(2000, configuration[ConfigurationId.MaximumReadingCount].Value);
            Assert.Equal(500, configuration[ConfigurationId.MaximumSamplePointCount].Value);

            // The value 300 = 0x012C is expected big-endian at bytes 15 and 16.
            configuration[ConfigurationId.FlowFailPoint].UpdateValue((short)300);
            configuration[ConfigurationId.TechnicianLoginInstalled].UpdateValue(false);
            // The call reports 1. Byte 142 stays 1 even though TechnicianLoginInstalled was set to
            // false, so that change is not written to the EEPROM.
            Assert.Equal(1, await instrument.SetConfigurationAsync(configuration, CancellationToken.None));
            Assert.Equal(new byte[] { 0x01, 0x2C }, eeprom.Skip(15).Take(2));
            Assert.Equal(1, eeprom[142]);
            transport.Close();
        }

        /// <summary>
        /// Builds one HID report: the packet's bytes are copied into a zeroed array of the report
        /// length. The end marker is EOT unless one is given.
        /// </summary>
        private static byte[] Report(CommandCode code, byte[] payload = null, Packet.PacketMarker end = Packet.PacketMarker.EOT)
        {
            var packet = new Packet { CommandCode = code, EOPMarker = end };
            if (payload != null)
                packet.Payload = payload;
            var report = new byte[HIDTransport.ReportLength];
            packet.ToArray().CopyTo(report, 0);
            return report;
        }

        [Fact]
        public void G2000_a_text_question_is_written_as_its_type_then_its_prompt()
        {
            // An empty list is passed as the second argument. The expected bytes are a type byte
            // of 0, the prompt in UTF-8 and a terminating zero.
            var bytes = new OBLAVIK.Melletor.GasAnalyserManager.Data.AlphanumericQuestion { Prompt = "Weather" }.ToG2000ProtocolFormat(new List<string>());

            Assert.Equal(new byte[] { 0x00 }.Concat(System.Text.Encoding.UTF8.GetBytes("Weather")).Append((byte)0).ToArray(), bytes);
        }

        [Fact]
        public void Inca_an_enum_list_entry_with_a_non_numeric_left_side_is_skipped_and_the_next_one_still_read()
        {
            // A leading byte of 3 is followed by three NUL-terminated "id=label" entries. The
            // middle entry's id is not a number.
            var bytes = new byte[] { 3 }.Concat(System.Text.Encoding.ASCII.GetBytes("1=On\0" + "x=Skip\0" + "2=Off\0")).ToArray();

            var list = new EnumLabelList(bytes, bytes.Length);

            // The entry with the non-numeric id is dropped, and the entries on either side keep
            // their ids and labels.
            Assert.Equal(new[] { (1, "On"), (2, "Off") }, list.Select(e => (e.ID, e.Label)));
        }

        [Fact]
        public void G5000_an_event_read_by_the_xml_serializer_keeps_its_time_stamp()
        {
            // The TimeStamp of 3600 is read as seconds after 1970-01-01.
            var xml = "<EventItem><ID>1</ID><TimeStamp>3600</TimeStamp><EventID>2</EventID><Data>0A</Data></EventItem>";

            var item = (OBLAVIK.Instruments.Communications.G5000RNDISProtocol.Data.EventItem)new XmlSerializer(typeof(OBLAVIK.Instruments.Communications.G5000RNDISProtocol.Data.EventItem)).Deserialize(new StringReader(xml));

            // 3600 seconds after the epoch is 01:00:00 on 1 January 1970.
            Assert.Equal(new DateTime(1970, 1, 1, 1, 0, 0), item.Time);
        }

        [Fact]
        public async Task Inca_GetCurrentTime_sends_one_report_and_acknowledges_the_time_reply()
        {
            using var pty = new PtyPair();
            var transport = new HIDTransport(pty.Host);
            transport.Open();
            var instrument = new IncaProtocolInstrument(transport);

            var time = instrument.GetCurrentTimeAsync(CancellationToken.None);
            // The request is a single report holding GetCurrentTimeDate with the default EOT end.
            Assert.Equal(Report(CommandCode.GetCurrentTimeDate), pty.Read(HIDTransport.ReportLength));
            pty.Write(Report(CommandCode.CurrentTimeDate, new IncaDateTime(new DateTime(2024, 5, 6, 7, 8, 9)).ToArray()));
            // The instrument acknowledges the time reply with an ACK marked ETX. The test's own
            // ACK then lets the call return.
            Assert.Equal(Report(CommandCode.ACK, end: Packet.PacketMarker.ETX), pty.Read(HIDTransport.ReportLength));
            pty.Write(Report(CommandCode.ACK));

            Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9), await time);
            transport.Close();
        }

        [Fact]
        public async Task Inca_GetConfiguration_gives_the_capacities_of_the_capabilities_reply()
        {
            using var pty = new PtyPair();
            var transport = new HIDTransport(pty.Host);
            transport.Open();
            var instrument = new IncaProtocolInstrument(transport);

            var configuration = instrument.GetConfigurationAsync(CancellationToken.None);
            Assert.Equal(Report(CommandCode.GetCapabilities), pty.Read(HIDTransport.ReportLength));
            // 271 events, 500 readings, no feature flags, 200 ids (title and index channels 1, 2),
            // in two packets as a packet holds 11 bytes.
            pty.Write(Report(CommandCode.RSP_Capabilities, new byte[] { 0x0F, 0x01, 0xF4, 0x01, 0, 0, 0, 0, 200, 0, 1 }, Packet.PacketMarker.ETX));
            // This report is the instrument's answer to the first packet. It is read and not
            // checked.
            pty.Read(HIDTransport.ReportLength);
            pty.Write(Report(CommandCode.RSP_Capabilities, new byte[] { 2 }));
            // This answer to the last packet is read and not checked either.
            pty.Read(HIDTransport.ReportLength);

            var result = await configuration;
            Assert.Equal(500, result[ConfigurationId.MaximumReadingCount].Value);
            Assert.Equal(200, result[ConfigurationId.MaximumSamplePointCount].Value);
            transport.Close();
        }

        [Fact]
        public async Task Inca_a_reply_with_a_bad_checksum_throws()
        {
            using var pty = new PtyPair();
            var transport = new HIDTransport(pty.Host);
            transport.Open();
            var instrument = new IncaProtocolInstrument(transport);

            var time = instrument.GetCurrentTimeAsync(CancellationToken.None);
            pty.Read(HIDTransport.ReportLength);
            // The payload holds six bytes: 7, 8, 9, 6, 5 and 24.
            var reply = Report(CommandCode.CurrentTimeDate, new byte[] { 7, 8, 9, 6, 5, 24 });
            // Changes the byte at offset 3 + 6, just past the six payload bytes, so the reply
            // fails its checksum check.
            reply[3 + 6]++;
            pty.Write(reply);

            var error = await Assert.ThrowsAsync<IncaCommunicationsException>(() => time);
            Assert.Equal("Checksum error", error.Message);
            transport.Close();
        }

        [Fact]
        public async Task G5000_connects_over_http_switches_the_pump_and_deletes_readings()
        {
            // Port 0 makes the OS choose a free port. It is released so that the HttpListener can
            // use it.
            var listenerPort = new TcpListener(IPAddress.Loopback, 0);
            listenerPort.Start();
            var port = ((IPEndPoint)listenerPort.LocalEndpoint).Port;
            listenerPort.Stop();
            using var http = new HttpListener();
            // The prefix must match the base URL that the instrument is given below.
            http.Prefixes.Add($"http://127.0.0.1:{port}/ga5k/");
            http.Start();
            var requests = new List<string>();
            // Each request is recorded as method, path and any body. Status and Branding are
            // answered with XML, other requests that are not POSTs get 404, and POSTs get an empty
            // 200. Stopping the listener makes GetContextAsync throw, which ends the loop.
            var serving = Task.Run(async () =>
            {
                while (http.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await http.GetContextAsync(); } catch (Exception) { return; }
                    var path = context.Request.Url.PathAndQuery;
                    var body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    // The list is locked because the test thread reads it while this task adds to
                    // it.
                    lock (requests) requests.Add(context.Request.HttpMethod + " " + path + (body == "" ? "" : " " + body));
                    if (path == "/ga5k/sys/status")
                        new XmlSerializer(typeof(Status)).Serialize(context.Response.OutputStream,
                            new Status { SerialNumber = "G500123", ModelCode = "65", ModelName = "G5000", Version = "2.1.0" });
                    else if (path == "/ga5k/config/System/Branding?detail=1")
                        new XmlSerializer(typeof(DeviceSettings)).Serialize(context.Response.OutputStream,
                            new DeviceSettings { new DeviceSetting { Category = "System", Name = "Branding", StringValue = "Melletor" } });
                    else if (context.Request.HttpMethod != "POST")
                        context.Response.StatusCode = 404;
                    context.Response.Close();
                }
            });
            var instrument = new G5000ProtocolInstrument($"http://127.0.0.1:{port}/ga5k/", NullLoggerFactory.Instance);

            // Connecting fetches the status and the branding setting, which fill Information.
            Assert.True(await instrument.ConnectAsync());
            Assert.Equal("G500123", instrument.Information.SerialNumber);
            Assert.Equal("Melletor", instrument.Information.Brand);
            Assert.True(await instrument.TurnOnOffPump(DigitalOutputs.Pump, DigitalStates.On, CancellationToken.None));

            // Switching the pump on is a POST to hw/pump/1 with no body.
            Assert.Equal("POST /ga5k/hw/pump/1", requests.Last());
            // Passing null to DeleteReadings gives a result of 1 here.
            Assert.Equal(1, await instrument.DeleteReadings(null, CancellationToken.None));

            // The listener is stopped before the last request is read, so no further request can
            // be recorded after it.
            http.Stop();
            var delete = requests.Last();
            // Deleting the readings posts an XML file operation to the files path, naming
            // "readings" with the Delete operation.
            Assert.StartsWith("POST /ga5k/files ", delete);
            Assert.Contains("<FileName>readings</FileName>", delete);
            Assert.Contains("<FileOp>Delete</FileOp>", delete);
        }
    }
}
