/*
 * Tests UpdaterClient against a LoopbackServer that answers with a set Body and Status and records
 * the last request's path and body. These tests show how arguments become the URL and query
 * string, how JSON replies become results, and how HTTP failures become UpdateStatuses values.
 */
using System.Net;
using System.Threading.Tasks;
using OBLAVIK.Software.Update.Client;
using Semver;
using Xunit;

namespace Data.Tests
{
    // The local updater service is a loopback server here; UpdaterClient is pointed at it by URL.
    public class UpdaterClientTests
    {
        [Fact]
        public async Task CheckForUpdateAsksForTheModelAndInstalledVersion()
        {
            // The reply carries the version nested under "version", which the client exposes as
            // AppVersion.Version.
            using var server = new LoopbackServer { Body = "{\"id\":\"corefw\",\"IsNewerVersionAvailable\":true,\"version\":{\"version\":\"2.10.0\"}}" };
            var client = new UpdaterClient(server.Url + "api");

            var info = await client.CheckForUpdateAsync("corefw", 7, SemVersion.Parse("2.9.0"));

            // The client adds the base URL's "api" segment, then puts the model code and the
            // version into the query, in that order.
            Assert.Equal("/api/Application/corefw/Info?modelCode=7&version=2.9.0", server.LastPath);
            Assert.True(info.IsNewerVersionAvailable);
            Assert.Equal("2.10.0", info.AppVersion.Version);

            // A null model code leaves the modelCode parameter out entirely.
            await client.CheckForUpdateAsync("corefw", null, SemVersion.Parse("1.0.0"));
            Assert.Equal("/api/Application/corefw/Info?version=1.0.0", server.LastPath);
        }

        [Fact]
        public async Task TheServiceIsSentTheConfigurationGiven()
        {
            using var server = new LoopbackServer { Body = "0" };
            var client = new UpdaterClient(server.Url + "api");

            // The body "0" is read back as the call's integer result.
            Assert.Equal(0, await client.ConfigureServiceAsync(new OBLAVIK.Software.Update.Data.ServiceConfiguration { IsAutomatedDownloadEnabled = true }));

            Assert.Equal("/api/Service/Configuration", server.LastPath);
            Assert.Contains("\"IsAutomatedDownloadEnabled\":true", server.LastBody);
        }

        [Fact]
        public async Task NoUpdateInformationWhenTheServiceRefuses()
        {
            // A 404 makes CheckForUpdateAsync return null and makes the service status
            // ServiceNotFound. The 500 that follows maps to ServiceCommsError.
            using var server = new LoopbackServer { Status = HttpStatusCode.NotFound };
            var client = new UpdaterClient(server.Url + "api");

            Assert.Null(await client.CheckForUpdateAsync("corefw", null, null));
            // With no version given, the request has no query string at all.
            Assert.Equal("/api/Application/corefw/Info", server.LastPath);
            Assert.Equal(UpdateStatuses.ServiceNotFound, await client.CheckServiceStatusAsync());
            server.Status = HttpStatusCode.InternalServerError;
            Assert.Equal(UpdateStatuses.ServiceCommsError, await client.RegisterAsync("corefw"));
        }
    }
}
