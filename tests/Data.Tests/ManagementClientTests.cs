/*
 * Runs the management client against LoopbackServer. A BadRequest answer gives Value -1 with the
 * quoted body as Message, and a closed server gives Value -2. ReportChanges sends the instrument
 * to a path built from its serial number and returns the server's boolean answer.
 * LocalRegistration writes a JSON file, named after its application id under common application
 * data, and reads it back. It rejects information for any other application.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using OBLAVIK.Software.Management.Client;
using OBLAVIK.Software.Management.Data;
using Xunit;

namespace Data.Tests
{
    public class ManagementClientTests
    {
        private static OBLAVIKSoftwareManagementClient NewClient(string url)
        {
            // Every test calls InitialiseHttp before it sends any request.
            var client = new OBLAVIKSoftwareManagementClient(url, null);
            client.InitialiseHttp();
            return client;
        }

        [Fact]
        public async Task RequestsThatFailOnTheServerOrOnTheWayGiveMinusOneAndMinusTwo()
        {
            // The body is a JSON string whose inner quotes the client is expected to drop, which
            // gives the Message "not known".
            using var server = new LoopbackServer { Status = HttpStatusCode.BadRequest, Body = "\"not \"known\"\"" };
            var refused = await NewClient(server.Url).RegisterUserAsync(new RegisteredUser());
            Assert.Equal(-1, refused.Value);
            Assert.Equal("not known", refused.Message);
            Assert.Equal("<FUNCTION_KEY>", server.LastFunctionKey);

            // After Dispose nothing listens on that Url, so the second request fails in transit
            // and yields -2.
            server.Dispose();
            var unreachable = await NewClient(server.Url).ReportErrorAsync(Guid.NewGuid(), Guid.NewGuid(), new Exception("x"));
            Assert.Equal(-2, unreachable.Value);
        }

        [Fact]
        public async Task InstrumentChangesAreReportedUnderTheSerialNumber()
        {
            using var server = new LoopbackServer { Body = "true" };
            var instrument = new ConnectedInstrument { SerialNumber = "G123", FirmwareChanges = new() { new FirmwareChange { FirmwareVersion = "2.1" } } };

            Assert.True(await NewClient(server.Url).ReportChanges(instrument));
            // The serial number G123 becomes a segment of the request path.
            Assert.Equal("/api/Instrument/G123/Changes", server.LastPath);
            Assert.Equal("2.1", (string)JObject.Parse(server.LastBody)["FirmwareChanges"][0]["FirmwareVersion"]);

            // The server and the instrument stay the same and only the answer changes, so a false
            // result comes from the server's reply.
            server.Body = "false";
            Assert.False(await NewClient(server.Url).ReportChanges(instrument));
        }

        [Fact]
        public async Task LocalRegistrationIsWrittenAndReadBackForItsOwnApplicationOnly()
        {
            var appId = "TEST_" + Guid.NewGuid().ToString("N");
            var local = new LocalRegistration(appId);
            // The file the test expects LocalRegistration to write. It is deleted in finally, so
            // it goes even if an assertion fails.
            var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "OBLAVIK", "SoftwareManagement", appId + ".json");
            try
            {
                var id = Guid.NewGuid();
                await local.WriteAsync(new RegistrationInformation { ApplicationId = appId, InstallationId = id, User = new RegisteredUser { LastName = "Lee" } });
                var read = await local.ReadAsync();
                Assert.Equal(id, read.InstallationId);
                Assert.Equal("Lee", read.User.LastName);

                // The ApplicationId differs from the one this LocalRegistration was made with, so
                // the write is rejected.
                await Assert.ThrowsAsync<ArgumentException>(() => local.WriteAsync(new RegistrationInformation { ApplicationId = "OTHER" }));
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
