/*
 * Starts the service in process for integration tests and prepares everything it reads at
 * start-up. The constructor works in a fixed order: environment variables first, then the settings
 * file, the certificate, the database built from the repository's SQL script and filled with the
 * installation's rows, the local registration, and last the management server on a free loopback
 * port. WebApplicationFactory builds the host lazily on the first Client call, through
 * CreateHostBuilder with the certificate and ConfigureWebHost with the management-server keys. The
 * helpers then register users, sign in and read answers, and Dispose stops the host and the
 * management server and deletes the run folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using OBLAVIK.Melletor.GasAnalyserManager.DataAccess;
using OBLAVIK.Melletor.GasAnalyserManager.Service;
using OBLAVIK.Melletor.GasAnalyserManager.Service.Services;
using OBLAVIK.Software.Management.Client;
using OBLAVIK.Software.Management.Data;
using Stubs.SoftwareManagementServer;
using Xunit;

namespace Service.Tests
{
    /// <summary>
    /// The service (003) in process, set up the way OBLAVIK.Melletor.GasAnalyserManager.Service/start.sh sets it up: PROGRAMDATA and LOCALAPPDATA
    /// in a folder of the run, ServerSettings.json written through the service's own SaveableConfiguration,
    /// a certificate for ServiceDomain in the store "GAMSoft", a new SQLite database from Database/GAMDB.sql
    /// with the installation's Identification and Clients rows, the local registration file, and the
    /// management-server setting pointed at a stand-in on loopback. One instance serves every test class
    /// of the collection "Service" (the environment variables are the process's own).
    /// </summary>
    public class ServiceFixture : WebApplicationFactory<Program>
    {
        /// <summary>
        /// The certificate's subject and DNS alternative name both use this name, and
        /// PlaceCertificate looks existing certificates up by it.
        /// </summary>
        public const string ServiceDomain = "localhost";
        /// <summary>
        /// The ManagementServer and the host's configuration both get this key, so the two agree.
        /// </summary>
        public const string ManagementKey = "test-key";
        /// <summary>
        /// RegisterAsync looks this name up among the service's user groups, and AdministratorAsync
        /// and the client tests put their users in it.
        /// </summary>
        public const string AdministratorsGroup = "System Administrators";

        /// <summary>
        /// Everything the run writes lives under this folder, and Dispose deletes it.
        /// </summary>
        public string RunFolder { get; }
        public string ConnectionString { get; }
        public X509Certificate2 Certificate { get; }
        public ManagementServer ManagementServer { get; }
        public string ManagementServerUrl { get; }

        /// <summary>Identification of this installation, as 016 writes it (CreatedByUserId is the installing user).</summary>
        public OBLAVIK.Melletor.GasAnalyserManager.DataAccess.Identification Identification { get; }
        public RegistrationInformation ServiceRegistration { get; }

        /// <summary>
        /// The cached signed-in client of the first administrator, which stays null until
        /// AdministratorAsync first runs.
        /// </summary>
        private HttpClient administrator;

        public ServiceFixture()
        {
            // A new GUID per fixture keeps runs apart, for example gam-service-tests- followed by
            // 32 hex digits in the temp folder.
            RunFolder = Path.Combine(Path.GetTempPath(), "gam-service-tests-" + Guid.NewGuid().ToString("N"));
            // These variables are set before any other step, so the settings save, the
            // registration and the host all run with them. They are process-wide, which is why one
            // fixture serves the whole collection.
            Environment.SetEnvironmentVariable("PROGRAMDATA", Path.Combine(RunFolder, "ProgramData"));
            Environment.SetEnvironmentVariable("LOCALAPPDATA", Path.Combine(RunFolder, "LocalAppData"));
            Directory.CreateDirectory(Path.Combine(RunFolder, "LocalAppData"));
            // The SQLite file does not exist yet, and opening the connection in the block below
            // creates it.
            ConnectionString = "Data Source=" + Path.Combine(RunFolder, "GAMDB.db");

            var settings = new SaveableConfiguration();
            settings.Settings = new Dictionary<string, object>
            {
                ["GAMDBContext"] = ConnectionString,
                ["Urls"] = "https://127.0.0.1:5001",
                ["https_port"] = "5001",
                ["ServiceDomain"] = ServiceDomain,
                ["SignIn"] = true,
                ["LoginName"] = ""
            };
            // The settings are written before the host is built, so start-up finds them.
            settings.Save();

            Certificate = PlaceCertificate();

            using (var connection = new SqliteConnection(ConnectionString))
            {
                connection.Open();
                using var command = connection.CreateCommand();
                // The whole script runs as one command, which Microsoft.Data.Sqlite executes
                // statement by statement. RepositoryFolder finds the script by starting from the
                // test binaries.
                command.CommandText = File.ReadAllText(Path.Combine(RepositoryFolder(), "OBLAVIK.Melletor.GasAnalyserManager.Service", "Database", "GAMDB.sql"));
                command.ExecuteNonQuery();
            }

            // The Identification and Clients rows below reuse this registration's installation id
            // and install time, so all three name the same installation.
            ServiceRegistration = new RegistrationInformation
            {
                ApplicationId = "GAM2_SERVICE",
                InstallationId = Guid.NewGuid(),
                InstallTimeUTC = DateTime.UtcNow,
                Version = "1.0.0",
                ComputerInfo = new ComputerInfo { ComputerName = Environment.MachineName, OS = Environment.OSVersion.VersionString }
            };
            Identification = new OBLAVIK.Melletor.GasAnalyserManager.DataAccess.Identification
            {
                Id = Guid.NewGuid(),
                CreatedByUserId = Guid.NewGuid(),
                TimeCreated = ServiceRegistration.InstallTimeUTC,
                ServiceId = ServiceRegistration.InstallationId,
                OrganisationName = "Example Gas Monitoring",
                Address1 = "(not provided)",
                Address2 = "(not provided)",
                CountryIsocode = 826,
                SupportName = "Support",
                SupportEmail = "support@example.com",
                SupportPhone = "(not provided)"
            };
            using (var db = Database())
            {
                db.Identification.Add(Identification);
                // This is the service's own Clients row, carrying the registration's installation
                // id, times, OS, machine name and version.
                db.Clients.Add(new Clients
                {
                    InstallationId = ServiceRegistration.InstallationId,
                    ApplicationId = "GAM2_SERVICE",
                    InstallTimeUtc = ServiceRegistration.InstallTimeUTC,
                    LastAccessedUtc = ServiceRegistration.InstallTimeUTC,
                    Os = ServiceRegistration.ComputerInfo.OS,
                    DeviceName = ServiceRegistration.ComputerInfo.ComputerName,
                    ClientVersion = ServiceRegistration.Version,
                    Status = 0
                });
                db.SaveChanges();
            }
            // The local registration is machine-wide: written, as 016 writes it, where no installation has one.
            var registration = new LocalRegistration("GAM2_SERVICE");
            // If ReadAsync throws (Wait wraps the error in an AggregateException), the code takes
            // this to mean no registration exists and only then writes ServiceRegistration. An
            // existing machine-wide registration is kept as it is.
            try { registration.ReadAsync().Wait(); }
            catch (Exception) { registration.WriteAsync(ServiceRegistration).Wait(); }

            // The management server gets its own free port. ConfigureWebHost passes its address to
            // the host, which is built only after the constructor, on the first Client call.
            var port = FreePort();
            ManagementServerUrl = $"http://127.0.0.1:{port}/";
            ManagementServer = new ManagementServer(ManagementServerUrl, ManagementKey);
        }

        /// <summary>Builds the host as Program.Main does, with the certificate it found in the store.</summary>
        protected override IHostBuilder CreateHostBuilder() => Program.CreateHostBuilder(Array.Empty<string>(), Certificate);

        /// <summary>
        /// These keys are added as a configuration source so the host reads them when it starts. A
        /// source added later overrides earlier ones for the same key.
        /// </summary>
        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            builder.ConfigureAppConfiguration(config => config.AddInMemoryCollection(new Dictionary<string, string>
            {
                ["OBLAVIKSoftwareManagementServer"] = ManagementServerUrl,
                ["OBLAVIKSoftwareManagementServerKey"] = ManagementKey
            }));
        }

        /// <summary>A client of the service over HTTPS (the service redirects plain HTTP).</summary>
        public HttpClient Client(string accessToken = null)
        {
            // The base address only supplies the scheme and host for relative paths. Requests go
            // to the in-memory test server, not to a socket.
            var client = CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri("https://localhost/") });
            // Without a token the client is anonymous, which is what RequestTokenAsync and
            // RegisterAsync need.
            if (accessToken != null)
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            return client;
        }

        /// <summary>POST /connect/token with the password grant, as the client signs in.</summary>
        public Task<HttpResponseMessage> RequestTokenAsync(string loginName, string password) =>
            Client().PostAsync("connect/token", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "password",
                ["username"] = loginName,
                ["password"] = password
            }));

        /// <summary>Signs in and answers a client that sends the access token.</summary>
        public async Task<HttpClient> SignInAsync(string loginName, string password)
        {
            var response = await RequestTokenAsync(loginName, password);
            // The body is read before the assertion, so a refused sign-in shows the server's
            // fields, joined as [key, value] pairs.
            var body = await response.Content.ReadFromJsonAsync<Dictionary<string, object>>();
            Assert.True(response.IsSuccessStatusCode, "sign-in of " + loginName + " refused: " + string.Join(", ", body));
            // The value is a JsonElement, and ToString on a JSON string gives the raw token text.
            return Client(body["access_token"].ToString());
        }

        /// <summary>POST api/Account/Register (anonymous); a role puts the user in that group at once.</summary>
        public async Task<LoginResult> RegisterAsync(string loginName, string password, string groupName = null)
        {
            UserGroup role = null;
            if (groupName != null)
                role = (await Client().GetFromJsonAsync<List<UserGroup>>("api/Account/UserGroups")).Find(g => g.GroupName == groupName);
            var response = await Client().PostAsJsonAsync("api/Account/Register", new UserAccountData
            {
                LoginName = loginName,
                Password = password,
                FirstName = "First " + loginName,
                LastName = "Last " + loginName,
                MobilePhone = "0000",
                IProvider = IdentityProvider.GAM,
                Role = role
            });
            // A non-success status throws HttpRequestException, so a failed registration stops the
            // test here.
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadFromJsonAsync<LoginResult>();
        }

        /// <summary>The first administrator ("admin", password "admin-password"), registered once and signed in.</summary>
        public async Task<HttpClient> AdministratorAsync()
        {
            // Only the first call registers and signs in. Every later call, from any test class of
            // the collection, gets the same client and token.
            if (administrator == null)
            {
                var result = await RegisterAsync("admin", "admin-password", AdministratorsGroup);
                Assert.True(result.Result, result.Message);
                administrator = await SignInAsync("admin", "admin-password");
            }
            return administrator;
        }

        /// <summary>Reads an answer as the service writes it (Newtonsoft, with the DTOs' own attributes).</summary>
        public static async Task<T> ReadAsync<T>(HttpResponseMessage response)
        {
            var body = await response.Content.ReadAsStringAsync();
            // On failure, the test fails with the status code and body before any attempt to
            // deserialize.
            Assert.True(response.IsSuccessStatusCode, (int)response.StatusCode + " " + body);
            return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(body);
        }

        /// <summary>The service's database, read and written through 014's context as the service does.</summary>
        public OBLAVIKGasAnalyserManagerContext Database() =>
            new OBLAVIKGasAnalyserManagerContext(new DbContextOptionsBuilder<OBLAVIKGasAnalyserManagerContext>()
                .UseSqlServer(ConnectionString).Options);

        protected override void Dispose(bool disposing)
        {
            // The host is stopped first, so nothing is using the database or the management server
            // when they go away.
            base.Dispose(disposing);
            ManagementServer.Dispose();
            // Pooled SQLite connections keep the database file open, and clearing the pools
            // releases it before the folder is deleted.
            SqliteConnection.ClearAllPools();
            // The recursive delete removes everything the run wrote under its folder.
            if (Directory.Exists(RunFolder))
                Directory.Delete(RunFolder, true);
        }

        /// <summary>
        /// The store "GAMSoft" of the current user (Linux has no LocalMachine custom store): a self-signed
        /// certificate for ServiceDomain with the usages OpenIddict and Kestrel ask for, added when none is there.
        /// </summary>
        private static X509Certificate2 PlaceCertificate()
        {
            // The store is opened read-write because a new certificate may have to be added.
            using var store = new X509Store("GAMSoft", StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            // FindBySubjectName matches by substring, and validOnly false also returns untrusted
            // or expired certificates. The first match is reused across runs.
            var found = store.Certificates.Find(X509FindType.FindBySubjectName, ServiceDomain, false);
            if (found.Count > 0)
                return found[0];
            // A 2048-bit RSA key signs the request, using SHA-256 and PKCS#1 padding.
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=" + ServiceDomain, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // The key usages are digital signature and key encipherment, marked critical.
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
            var names = new SubjectAlternativeNameBuilder();
            names.AddDnsName(ServiceDomain);
            names.AddIpAddress(IPAddress.Loopback);
            request.CertificateExtensions.Add(names.Build());
            // The certificate is valid from one day back for two years, so it is usable at once
            // and lasts across many runs.
            using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(2));
            // The PKCS#12 round trip yields a certificate that carries its own exportable private
            // key, independent of the created certificate and the RSA object, which are both
            // disposed. This copy is stored and returned.
            var certificate = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.Exportable);
            store.Add(certificate);
            return certificate;
        }

        /// <summary>
        /// Port 0 lets the OS choose a free loopback port, and the listener is stopped again so the
        /// caller can bind that port.
        /// </summary>
        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static string RepositoryFolder()
        {
            var folder = AppContext.BaseDirectory;
            // The loop walks up from the test binaries to the folder holding OBLAVIK.sln. If no
            // folder has it, GetDirectoryName returns null at the root and Path.Combine throws
            // ArgumentNullException.
            while (!File.Exists(Path.Combine(folder, "OBLAVIK.sln")))
                folder = Path.GetDirectoryName(folder);
            return folder;
        }
    }

    /// <summary>
    /// Every test class marked [Collection("Service")] gets this one ServiceFixture, and xUnit runs
    /// those classes one after another rather than in parallel.
    /// </summary>
    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
