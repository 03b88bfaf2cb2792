using System;
using System.Linq;
using System.Net.Http.Json;
using System.Threading.Tasks;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using OBLAVIK.Software.Management.Client;
using OBLAVIK.Software.Management.Data;
using Xunit;

namespace Service.Tests
{
    /// <summary>Server information and registration (ServerController).</summary>
    [Collection("Service")]
    public class ServerTests
    {
        private readonly ServiceFixture service;

        public ServerTests(ServiceFixture service) => this.service = service;

        [Fact]
        public async Task Status_is_ready_with_the_installation_and_its_identification()
        {
            var info = await ServiceFixture.ReadAsync<ServiceInformation>(await service.Client().GetAsync("api/Server/Status"));

            Assert.Equal(ServerStatus.DatabaseInitialisedAndConfigured, info.Status);
            // The reported installation id must match the local registration record read under
            // "GAM2_SERVICE", tying the status to the installation the host registered.
            Assert.Equal((await new LocalRegistration("GAM2_SERVICE").ReadAsync()).InstallationId, info.ServiceInstallationId);
            // The database version, organisation name and support address are the values the test
            // setup seeds.
            Assert.Equal(1, info.DatabaseVersion);
            Assert.Equal("Example Gas Monitoring", info.OrganisationName);
            Assert.Equal("support@example.com", info.SupportEmail);
        }

        [Fact]
        public async Task Identification_is_found_by_the_installing_user()
        {
            // Identification is looked up by the user who created the fixture's identification, so
            // its ids must match the fixture's record.
            var response = await service.Client().GetAsync("api/Server/Identification/" + service.Identification.CreatedByUserId);
            var identification = await ServiceFixture.ReadAsync<Identification>(response);

            Assert.Equal(service.Identification.Id, identification.Id);
            Assert.Equal(service.Identification.ServiceId, identification.ServiceId);
            Assert.Equal("Support", identification.SupportName);
        }

        [Fact]
        public async Task Phrases_of_a_language()
        {
            // Language 9 is expected to hold phrase 1, while language 7 returns an empty list
            // rather than an error; the second route segment is 0 in both calls.
            var phrases = await ServiceFixture.ReadAsync<PhraseList>(await service.Client().GetAsync("api/Server/Phrases/9/0"));

            Assert.Contains(phrases, p => p.Id == 1 && p.Text == "Gas" && p.LanguageCode == 9);
            Assert.Empty(await ServiceFixture.ReadAsync<PhraseList>(await service.Client().GetAsync("api/Server/Phrases/7/0")));
        }

        [Fact]
        public async Task AppConfig_is_read_and_saved()
        {
            var config = await ServiceFixture.ReadAsync<ApplicationConfig>(await service.Client().GetAsync("api/Server/AppConfig"));
            Assert.Equal("Sites", config.TopLevelGroupCollectionName);
            Assert.Equal("Site", config.TopLevelGroupName);
            Assert.Equal("Group", config.SecondLevelGroupName);
            Assert.Equal(12, config.MaxSamplePointIdLength);

            // The edits change four fields, and the read-back below checks that each of them was
            // stored.
            config.TopLevelGroupName = "Landfill";
            config.SecondLevelGroupName = "Cell";
            config.MaxSamplePointIdLength = 10;
            config.OKGPSDistanceMetres = 75;
            var saved = await ServiceFixture.ReadAsync<int>(await service.Client().PutAsJsonAsync("api/Server/AppConfig", config));
            var again = await ServiceFixture.ReadAsync<ApplicationConfig>(await service.Client().GetAsync("api/Server/AppConfig"));

            // Saving answers 4, the count this test pins.
            Assert.Equal(4, saved);
            Assert.Equal("Landfill", again.TopLevelGroupName);
            Assert.Equal("Cell", again.SecondLevelGroupName);
            Assert.Equal(10, again.MaxSamplePointIdLength);
            Assert.Equal(75, again.OKGPSDistanceMetres);
        }

        [Fact]
        public async Task RegisterClient_stores_the_client_and_registers_it_with_the_management_server()
        {
            var admin = await service.AdministratorAsync();
            var client = new RegistrationInformation
            {
                ApplicationId = "GAM2_CLIENT",
                InstallationId = Guid.NewGuid(),
                InstallTimeUTC = DateTime.UtcNow,
                Version = "2.1.0",
                ComputerInfo = new ComputerInfo { ComputerName = "field-laptop", OS = "Windows 10" }
            };

            // Registration answers 0 at once, before the forwarding to the management server can
            // be observed.
            Assert.Equal(0, await ServiceFixture.ReadAsync<int>(await admin.PostAsJsonAsync("api/Server/RegisterClient", client)));

            for (var i = 0; i < 100 && !service.ManagementServer.Installations.ContainsKey(client.InstallationId); i++)
                await Task.Delay(100);
            var registered = service.ManagementServer.Installations[client.InstallationId];
            Assert.Equal("GAM2_CLIENT", registered.ApplicationId);
            Assert.Equal("field-laptop", registered.ComputerInfo.ComputerName);
            // Then waits the same way for the stored client's Status to reach 1, the value
            // expected once registration has completed.
            for (var i = 0; i < 100 && Status(client.InstallationId) != 1; i++)
                await Task.Delay(100);
            Assert.Equal(1, Status(client.InstallationId));
        }

        /// <summary>
        /// Opens a fresh database context on each call so every poll sees the latest saved row;
        /// Single throws if the client row is missing or duplicated.
        /// </summary>
        private int Status(Guid installation)
        {
            using var db = service.Database();
            return db.Clients.Single(c => c.InstallationId == installation).Status;
        }
    }
}
