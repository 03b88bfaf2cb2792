/*
 * These tests drive the client library's HTTP calls against the service running in the shared
 * ServiceFixture, with one test per group of jobs. Each test starts from SignedInClientAsync,
 * which registers a fresh administrator through the client and signs it in, so every test holds
 * its own token. Every test class of the collection shares one database, so all created names go
 * through Unique, and results are checked by reading the data back. CreateSiteAndGroupAsync and
 * UploadReadingAsync build the site, group, session and reading that later steps need, and
 * InProcessClient routes the client's requests into the test server.
 */
namespace ServiceClient.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading.Tasks;
    using OBLAVIK.Melletor.GasAnalyserManager.Data;
    using OBLAVIK.Melletor.GasAnalyserManager.DataExport;
    using Service.Tests;
    using Xunit;
    using Client = OBLAVIK.Melletor.GasAnalyserManager.Service.Client.ServiceClient;

    /// <summary>
    /// The client's HTTP layer against the real service in-process (tests/Service.Tests' fixture):
    /// one test for each job group.
    /// </summary>
    [Collection("Service")]
    public class ServiceClientTests
    {
        /// <summary>
        /// Every account that SignedInClientAsync registers gets this password, and the account
        /// test reuses it when it sends the user back.
        /// </summary>
        private const string Password = "client-password";

        private readonly ServiceFixture service;

        public ServiceClientTests(ServiceFixture service)
        {
            this.service = service;
        }

        /// <summary>
        /// The prefix is followed by eight hex digits of a new GUID, so "Site" becomes, for
        /// example, "Site3f2a9c1b", and names never collide between tests sharing the database.
        /// </summary>
        private static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 8);

        [Fact]
        public async Task ServerStatusIsReadAndAnUnreachableServiceIsReported()
        {
            // This is a new client with no token, and its status answer must carry a service
            // version.
            var status = await this.NewClient().GetServerStatusAsync();
            Assert.NotEqual(ServerStatus.FailedToConnectToService, status.Status);
            Assert.False(string.IsNullOrEmpty(status.ServiceVersion));
            // The fixture wrote this Identification row straight to the database, so the support
            // email read through the service must match it.
            var identification = await this.NewClient().GetIdentificationAsync(this.service.Identification.CreatedByUserId);
            Assert.Equal(this.service.Identification.SupportEmail, identification.SupportEmail);

            // Nothing listens on loopback port 1, so the connection fails and the client reports
            // FailedToConnectToService in the status it returns.
            var nowhere = new Client("https://127.0.0.1:1/", string.Empty);
            Assert.Equal(ServerStatus.FailedToConnectToService, (await nowhere.GetServerStatusAsync()).Status);
            // IsUrlValid is checked against text that does not parse as a URL.
            Assert.False(new Client("not a url", string.Empty).IsUrlValid);
        }

        [Fact]
        public async Task AccountsRegisterSignInAndUpdate()
        {
            var (client, login) = await this.SignedInClientAsync();
            var me = await client.GetCurrentUser();
            Assert.Equal(login, me.LoginName);
            // GetToken returns the token the client kept after signing in.
            Assert.False(string.IsNullOrEmpty(client.GetToken()));
            Assert.Contains(await client.GetUsersAccounts(), a => a.LoginName == login);

            me.MobilePhone = "0123";
            me.Password = Password;
            Assert.True(await client.UpdateUserAccountAsync(me));
            Assert.Equal("0123", (await client.GetCurrentUser()).MobilePhone);

            // A wrong password gives a value of zero or less together with a message.
            var refused = await this.NewClient().GetTokenAsync(login, "wrong password");
            Assert.True(refused.Value <= 0);
            Assert.False(string.IsNullOrEmpty(refused.Message));
            // A fresh client has no token, so the current user comes back null.
            Assert.Null(await this.NewClient().GetCurrentUser());

            var (other, otherLogin) = await this.SignedInClientAsync();
            // One administrator deletes another, where a non-negative value means success, and the
            // other login must then be gone from the list.
            Assert.True((await client.DeleteUserAccountAsync(await other.GetCurrentUser())).Value >= 0);
            Assert.DoesNotContain(await client.GetUsersAccounts(), a => a.LoginName == otherLogin);
        }

        [Fact]
        public async Task SitesAndGroupsAreCreatedAndListed()
        {
            var (client, _) = await this.SignedInClientAsync();
            var (siteId, groupId) = await this.CreateSiteAndGroupAsync(client);

            // Single fails if the new site is missing or listed twice, and the site's Groups must
            // contain the new group.
            var site = (await client.GetSitesAsync()).Single(s => s.Id == siteId);
            Assert.Contains(site.Groups, g => g.Id == groupId);
            // The group listing reports the site as the group's ParentId.
            Assert.Contains(await client.GetGroupsAsync(), g => g.Id == groupId && g.ParentId == siteId);
        }

        [Fact]
        public async Task SamplePointsAreCreatedFoundAndUpdated()
        {
            var (client, _) = await this.SignedInClientAsync();
            var (siteId, groupId) = await this.CreateSiteAndGroupAsync(client);
            var label = Unique("SP");
            // The point is placed under the new site and group, which the queries below use as
            // filters.
            var created = await client.CreateSamplePointAsync(new SamplePoint { Label = label, ParentTopLevelGroupId = siteId, ParentSecondLevelGroupId = groupId });
            Assert.True(created.Value > 0, created.Message);

            Assert.Contains(await client.GetSamplePointsForGroupAsync(groupId), p => p.Id == created.Value);
            Assert.True(await client.IsExistsSamplePointsAsync(siteId, groupId));
            // The label is unique, so looking it up within the site must give exactly one point.
            Assert.Single(await client.GetSamplePointsForSiteByNameAsync(siteId, new[] { label }));
            Assert.Contains(await client.GetSamplePoints(), p => p.Label == label);

            var point = await client.GetSamplePointAsync(created.Value);
            point.Label = label + "B";
            // Updates answer a non-negative value on success, while creates answer a new id above
            // zero.
            Assert.True((await client.UpdateSamplePointAsync(point)).Value >= 0);
            Assert.Equal(label + "B", (await client.GetSamplePointAsync(created.Value)).Label);

            Assert.Equal("********", (await client.GetNOIDSamplePoint()).Label);
            Assert.NotEmpty(await client.GetSamplePointProfilesListAsync());
        }

        [Fact]
        public async Task RoutesAreCreatedUpdatedAndDeleted()
        {
            var (client, _) = await this.SignedInClientAsync();
            var (siteId, groupId) = await this.CreateSiteAndGroupAsync(client);
            // The route has one item, ordered 1, that points at the new site and group.
            var route = new SamplingRoute { Name = Unique("Route"), List = new ObservableCollection<RouteItem> { new RouteItem { Order = 1, TopLevelGroupId = siteId, SecondLevelGroupId = groupId } } };
            var created = await client.CreateRouteAsync(route);
            Assert.True(created.Value > 0, created.Message);

            // The route is read by its id with true as the second argument, and exactly one route
            // with its items must come back.
            var stored = (await client.GetRoutesAsync(created.Value, true)).Single();
            Assert.Equal(groupId, stored.List.Single().SecondLevelGroupId);
            stored.Name += "B";
            Assert.True((await client.UpdateRouteAsync(stored)).Value >= 0);
            Assert.Contains(await client.GetRoutesAsync(), r => r.Name == stored.Name);

            // After deletion the id must be missing from the full list.
            Assert.True((await client.DeleteRouteAsync(created.Value)).Value >= 0);
            Assert.DoesNotContain(await client.GetRoutesAsync(), r => r.Id == created.Value);
        }

        [Fact]
        public async Task TechniciansAreCreatedUpdatedDeletedAndLogged()
        {
            var (client, _) = await this.SignedInClientAsync();
            // This is local time one minute back. The activity query below starts here, so it
            // covers this test's changes.
            var since = DateTime.Now.AddMinutes(-1);
            var name = Unique("Tech");
            // TechID takes the four characters after "Tech", so "Tech3f2a9c1b" gives "3f2a".
            var created = await client.CreateTechnicianAsync(new Technician { TechID = name.Substring(4, 4), Name = name, TechPin = "1234" });
            Assert.True(created.Value > 0, created.Message);

            var tech = (await client.GetTechniciansAsync()).Single(t => t.Id == created.Value);
            tech.Name += "B";
            // Technician updates and deletes must answer above zero, stricter than the other
            // updates.
            Assert.True((await client.UpdateTechnicianAsync(tech)).Value > 0);
            Assert.Contains(await client.GetTechniciansAsync(), t => t.Name == tech.Name);
            // The update must appear in the data activity for technicians, with this technician as
            // the target.
            Assert.Contains(await client.GetDataActivityAsync(since, null, ObjectType.Technician), a => a.TargetId == created.Value);

            Assert.True((await client.DeleteTechnicianAsync(created.Value)).Value > 0);
            Assert.DoesNotContain(await client.GetTechniciansAsync(), t => t.Id == created.Value);
        }

        [Fact]
        public async Task ReadingsAreUploadedQueriedAndMoved()
        {
            var (client, login) = await this.SignedInClientAsync();
            var serial = Unique("SN");
            // Each test uses a new serial, so queries filtered by this instrument see only this
            // test's readings.
            var instrument = await client.CreateInstrumentAsync(new Instrument { SerialNumber = serial, ModelName = "Melletor", FirmwareVersion = "1.0" });
            Assert.True(instrument.Value > 0, instrument.Message);
            var found = await client.GetInstrumentAsync(serial);
            found.FirmwareVersion = "2.0";
            Assert.True((await client.UpdateInstrumentAsync(found)).Value >= 0);
            Assert.Equal("2.0", (await client.GetInstrumentAsync(serial)).FirmwareVersion);
            // An unknown serial answers null rather than an error.
            Assert.Null(await client.GetInstrumentAsync(Unique("none")));

            var (reading, site, time) = await this.UploadReadingAsync(client, login, serial);
            // The query window is one minute either side of the reading's time and filters by the
            // new instrument, with empty lists for the two list arguments, so Single sees just the
            // uploaded reading.
            var set = await client.GetReadingsAsync(null, null, time.AddMinutes(-1), time.AddMinutes(1), instrument.Value, new List<int>(), new List<int>());
            var back = set.Readings.Single();
            Assert.Equal(reading, back.Id);
            Assert.Equal(12.5, ((ChannelValue)back.Values.First(v => v.ChannelId == 1).Value).Number, 3);
            // Once the upload has created a download session for the instrument, the instrument
            // must appear among those for download sessions.
            Assert.Contains(await client.GetInstrumentsForDLSessions(), i => i.SerialNumber == serial);

            // A second point goes in the same site and group as the reading, as the target of the
            // move.
            var other = await client.CreateSamplePointAsync(new SamplePoint { Label = Unique("SP"), ParentTopLevelGroupId = site, ParentSecondLevelGroupId = back.ParentSLGId });
            var moved = await client.UpdateReadingIDAsync(reading, other.Value);
            // UpdateReadingIDAsync answers an empty message on success, and any message becomes
            // the failure text.
            Assert.True(string.IsNullOrEmpty(moved.Message), moved.Message);
            set = await client.GetReadingsAsync(null, null, time.AddMinutes(-1), time.AddMinutes(1), instrument.Value, new List<int>(), new List<int>());
            // The reading is read again over the same window and must now belong to the other
            // point.
            Assert.Equal(other.Value, set.Readings.Single().SamplePointId);
        }

        [Fact]
        public async Task ExportConfigurationsAreCreatedListedAndDeleted()
        {
            var (client, _) = await this.SignedInClientAsync();
            var me = await client.GetCurrentUser();
            // The configuration belongs to the signed-in user, whose id also filters the listing.
            var config = new ReadingsExportConfig { ConfigName = Unique("Export"), FileNameTemplate = "{site}.csv", SaveLocation = "exports", Channels = "1,2", FileType = 1, User = me.UserId };
            var created = await client.CreateExportMappingAsync(config);
            Assert.True(created.Value > 0, created.Message);
            // The new id is copied back so the deletes below name the stored row.
            config.Id = created.Value;
            Assert.Contains(await client.GetExportMappingsAsync(me.UserId), c => c.Id == created.Value);

            // Deleting answers 0 the first time and -1 once the row is gone.
            Assert.Equal(0, (await client.DeleteExportMappingAsync(config)).Value);
            Assert.DoesNotContain(await client.GetExportMappingsAsync(me.UserId), c => c.Id == created.Value);
            Assert.Equal(-1, (await client.DeleteExportMappingAsync(config)).Value);
        }

        [Fact]
        public async Task FilesAreUploadedToTheFtpServerOfTheStoredCredentials()
        {
            var (client, _) = await this.SignedInClientAsync();
            // The FTP root lies under the run folder, which the fixture deletes at the end. The
            // exports folder must exist before the upload targets it.
            var root = Path.Combine(this.service.RunFolder, "ftp");
            Directory.CreateDirectory(Path.Combine(root, "exports"));
            // This starts an anonymous FTP server on a free loopback port, serving this folder.
            var (ftp, port) = await LoopbackFtpServer.StartAsync(root);
            try
            {
                // The credentials use anonymous sign-in with an address as the password, and the
                // host carries both scheme and port.
                var credentials = new UploadCredentials { Host = $"ftp://127.0.0.1:{port}", Type = UploadServerType.FTP, UserId = "anonymous", Password = "test@example.com" };
                Assert.True((await client.SetCredentialsAsync(credentials)).Value >= 0);
                // The stored credentials read back must match, the password included.
                var stored = await client.GetCredentialsAsync();
                Assert.Equal(credentials.Host, stored.Host);
                Assert.Equal(credentials.Password, stored.Password);

                var uploaded = await client.UploadFileAsync(new UploadFileData { FileFolder = "exports", FileName = "r.csv", FileContent = "a,b" });
                Assert.True(uploaded.Value > 0, uploaded.Message);
                // The file is read straight from the FTP root and decoded as UTF-16
                // (Encoding.Unicode), the form the uploaded text must arrive in.
                Assert.Equal("a,b", Encoding.Unicode.GetString(File.ReadAllBytes(Path.Combine(root, "exports", "r.csv"))));
            }
            finally
            {
                // Disposing the provider stops the FTP server even when an assertion failed.
                ftp.Dispose();
            }
        }

        [Fact]
        public async Task UserSettingsAndEmailAreSavedAndRead()
        {
            var (client, _) = await this.SignedInClientAsync();
            // The first settings entry of the signed-in user is changed, saved and read back.
            var settings = (await client.GetUserSettingsAsync()).First();
            settings.SelectedReadingChannels = "1,2";
            Assert.True((await client.UpdateUserSettingsAsync(settings)).Value >= 0);
            Assert.Equal("1,2", (await client.GetUserSettingsAsync()).First().SelectedReadingChannels);

            // The email credentials are saved and read back, the password included.
            Assert.True((await client.UpdateUserEmailAsync(new EmailCredentials { EmailAddress = "a@b.c", SMTPServer = "localhost", Port = 25, UserId = "u", Password = "p" })).Value >= 0);
            var email = await client.GetUserEmailAsync();
            Assert.Equal("localhost", email.SMTPServer);
            Assert.Equal("p", email.Password);
            Assert.NotEqual(Guid.Empty, await client.GetDefaultUserIdAsync());
        }

        [Fact]
        public async Task ApplicationConfigurationPhrasesAndChannelsAreRead()
        {
            var (client, _) = await this.SignedInClientAsync();
            var config = await client.GetAppConfigAsync();
            // Incrementing makes the saved value differ from the stored one, so reading it back
            // proves the save took effect.
            config.MaxQtyIdQuestions += 1;
            // Saving the configuration answers a plain number, above zero on success.
            Assert.True(await client.SaveAppConfigAsync(config) > 0);
            Assert.Equal(config.MaxQtyIdQuestions, (await client.GetAppConfigAsync()).MaxQtyIdQuestions);
            Assert.Contains(await client.GetPhrasesAsync(), p => p.Id == 1 && p.Text == "Gas");
            Assert.NotEmpty(await client.GetChannelsAsync());
            Assert.NotEmpty(await client.GetUserGroupsAsync());
        }

        /// <summary>A ServiceClient that reaches the in-process service.</summary>
        private Client NewClient() => new InProcessClient(this.service.Client());

        /// <summary>Registers a new administrator through the client and signs in with it.</summary>
        private async Task<(Client, string)> SignedInClientAsync()
        {
            // This makes sure the fixture's first administrator exists before any further account
            // is registered. After the first call it only returns the cached client.
            await this.service.AdministratorAsync();
            var client = this.NewClient();
            var login = Unique("user") + "@example.com";
            // The administrators group is found through the client's own call, and Single throws
            // unless exactly one group has that name.
            var role = (await client.GetUserGroupsAsync()).Single(g => g.GroupName == ServiceFixture.AdministratorsGroup);
            // Registration goes through the client without a token, using the unique email-style
            // login.
            var registered = await client.UserRegistrationAsync(new UserAccountData { LoginName = login, Password = Password, FirstName = "F", LastName = "L", MobilePhone = "1", IProvider = IdentityProvider.GAM, Role = role });
            Assert.True(registered.Result, registered.Message);
            // A value above zero means the client now holds a token for the new account.
            var signedIn = await client.GetTokenAsync(login, Password);
            Assert.True(signedIn.Value > 0, signedIn.Message);
            return (client, login);
        }

        /// <summary>Uploads one reading of CH4 12.5 for a new sample point, as the download of an instrument does.</summary>
        private async Task<(long, int, DateTime)> UploadReadingAsync(Client client, string login, string serial)
        {
            var me = await client.GetCurrentUser();
            var instrument = await client.GetInstrumentAsync(serial);
            var (siteId, groupId) = await this.CreateSiteAndGroupAsync(client);
            var session = new ReadingDownloadActivity { InstrumentSerialNumber = serial, InstrumentId = instrument.Id, UserId = me.UserId, UserName = login, ComputerName = "test", TimeDownloadedUTC = DateTime.UtcNow };
            var sessionResult = await client.CreateDownloadSessionAsync(session);
            Assert.True(sessionResult.Value > 0, sessionResult.Message);
            // The client writes the new id into the session object, which the reading below refers
            // to.
            Assert.Equal(sessionResult.Value, session.Id);

            // The reading property named CH4 supplies the channel id and the property for the
            // reading's one value.
            var ch4 = (await client.GetAllReadingPropertiesAsync()).First(p => p.Name == "CH4");
            // The time is local and 1 to 2999 days back (Next excludes 3000), so readings made at
            // other times are unlikely to fall inside the caller's two-minute query window.
            var time = DateTime.Now.AddDays(-Random.Shared.Next(1, 3000));
            var reading = new Reading
            {
                SamplePointLabel = Unique("RP"), SiteId = siteId, ParentSLGId = groupId, TimeStamp = time, DownloadSession = session,
                Values = new List<ReadingValue> { new ReadingValue { ChannelId = ch4.ChannelId, Property = ch4, ValueType = ChannelReadingTypes.UserLinear, Value = new ChannelValue { Number = 12.5, Status = ReadingStatus.Good } } },
                Answers = new List<Answer>()
            };
            // The reading is created under the session's id, and its new id is returned together
            // with the site and time the caller's queries need.
            var readingResult = await client.CreateReadingAsync(session.Id, reading);
            Assert.True(readingResult.Value > 0, readingResult.Message);
            return (readingResult.Value, siteId, time);
        }

        private async Task<(int, int)> CreateSiteAndGroupAsync(Client client)
        {
            // The site gets an empty question list, and the group is created under it. Each create
            // must answer an id above zero.
            var site = await client.CreateSiteAsync(new TopLevelGroup { Name = Unique("Site"), Questions = new List<Question>() });
            Assert.True(site.Value > 0, site.Message);
            var group = await client.CreateGroupAsync(new SecondLevelGroup { Name = Unique("Group"), ParentId = site.Value });
            Assert.True(group.Value > 0, group.Message);
            return (site.Value, group.Value);
        }
    }

    /// <summary>ServiceClient on the test server's HTTP client.</summary>
    internal class InProcessClient : Client
    {
        /// <summary>
        /// The base constructor gets the test server's base address and an empty second argument.
        /// The assignment then swaps in the test server's HttpClient, whose handler reaches the
        /// in-process host rather than the network.
        /// </summary>
        public InProcessClient(System.Net.Http.HttpClient http)
            : base(http.BaseAddress.ToString(), string.Empty)
        {
            this.client = http;
        }
    }
}
