/*
 * An ASP.NET Core API controller that reports on the service and its database, returns the
 * database connection settings without the password, reads and writes application settings stored
 * as named rows, returns identification and phrase records, and registers client installations.
 * The status action parses the saved connection string, then probes the database in stages,
 * replacing a ServerStatus value as each check passes or fails. The other actions each make a
 * direct query or update against the injected database context. Client registration needs an
 * authenticated user whose user_id claim holds a Guid; it audits the call and inserts a client
 * record when the installation is new.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using OBLAVIK.Software.Management.Client;
using OBLAVIK.Software.Management.Data;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using OBLAVIK.Melletor.GasAnalyserManager.DataAccess;
using OBLAVIK.Melletor.GasAnalyserManager.Service.Services;

namespace OBLAVIK.Melletor.GasAnalyserManager.Service.Controllers
{
    /// <summary>
    /// The [controller] token resolves to "Server", so the actions are reached under api/Server,
    /// for example api/Server/Status.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class ServerController : ControllerBase
    {
        /// <summary>
        /// Holds the connection string under the GAMDBContext key, read by both the Status and
        /// Database actions.
        /// </summary>
        private readonly ISaveableConfiguration configuration;
        private IActivityLogger auditLogger;
        /// <summary>
        /// Supplies ExpectedSchemaVersion, which the status check compares with the version stored
        /// in the database.
        /// </summary>
        private readonly IConfiguration cfg;
        private readonly OBLAVIKGasAnalyserManagerContext DatabaseContext;
        private readonly ILogger logger;
        /// <summary>
        /// Its Update is called by RegisterClientAsync only when the client record's Status is 0.
        /// </summary>
        private readonly ISoftwareRegistration softwareRegistration;


        /// <summary>
        ///     Class constructor
        /// </summary>
        /// <param name="saveableCfg">Configuration object injected by framework</param>
        public ServerController(ISaveableConfiguration saveableCfg, IConfiguration cfg,
            OBLAVIKGasAnalyserManagerContext context, ILogger<ServerController> logging, IActivityLogger auditLog,
            ISoftwareRegistration softwareRegistration)
        {
            configuration = saveableCfg;
            this.cfg = cfg;
            DatabaseContext = context;
            logger = logging;
            auditLogger = auditLog;
            this.softwareRegistration = softwareRegistration;
        }

        /// <summary>
        ///     Return an object containing the current configuration for the service
        /// </summary>
        /// <returns>Service Information object</returns>
        [HttpGet("Status")]
        public async Task<ActionResult<ServiceInformation>> GetAsync()
        {
            var serviceInfo = new ServiceInformation();
            // The as cast yields null if the setting is missing or is not a string, which later
            // counts as no database specified.
            var connectionString = configuration.Settings["GAMDBContext"] as string;


            // A malformed connection string throws here, before any status has been worked out.
            var dbConnectionString = new SqlConnectionStringBuilder(connectionString);
            // Password is always null, so the stored password never leaves the service.
            serviceInfo.Database = new DatabaseConfiguration
            {
                Server = dbConnectionString.DataSource,
                Database = dbConnectionString.InitialCatalog,
                IsIntegratedSecurity = dbConnectionString.IntegratedSecurity,
                Username = dbConnectionString.UserID,
                Password = null
            };

            serviceInfo.ServiceVersion = Assembly.GetEntryAssembly()
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion;

            var status = ServerStatus.NoDatabaseSpecified;

            // The initial value on the line above is replaced at once. Only a non-empty connection
            // string leads on to the database checks.
            status = string.IsNullOrEmpty(connectionString)
                ? ServerStatus.NoDatabaseSpecified
                : ServerStatus.Connecting;

            // When no connection string is set, this block is skipped and serviceInfo.Status is
            // not assigned by this method.
            if (status == ServerStatus.Connecting)
            {
                try
                {
                    // If the database cannot be reached, the status stays DatabaseConnectionError
                    // and the deeper checks are skipped.
                    status = DatabaseContext.Database.CanConnect() ? ServerStatus.ConnectionIsGood :
                        ServerStatus.DatabaseConnectionError;
                    if (status == ServerStatus.ConnectionIsGood)
                        try
                        {
                            // A reachable database with no SystemData row is treated as empty
                            // rather than as an error.
                            var systemData = DatabaseContext.SystemData.FirstOrDefault();
                            if (systemData != null)
                            {
                                var registration = new LocalRegistration("GAM2_SERVICE");
                                // The installation data is read here, but its InstallationId is
                                // copied out only when an identification row exists.
                                var info = await registration.ReadAsync();

                                serviceInfo.DatabaseVersion = systemData.Dbversion;

                                var identification = DatabaseContext.Identification.FirstOrDefault();

                                if (identification != null)
                                {
                                    serviceInfo.ServiceInstallationId = info.InstallationId;
                                    serviceInfo.SupportName = identification.SupportName;
                                    serviceInfo.OrganisationName = identification.OrganisationName;
                                    serviceInfo.SupportPhone = identification.SupportPhone;
                                    serviceInfo.SupportEmail = identification.SupportEmail;
                                    // The status reaches fully configured only when both the
                                    // SystemData row and the Identification row are present.
                                    status = ServerStatus.DatabaseInitialisedAndConfigured;
                                }
                                else
                                {
                                    status = ServerStatus.DatabaseIsEmpty;
                                }


                                // This runs after the identification check and overrides its
                                // result. Example: stored Dbversion 5 with ExpectedSchemaVersion 7
                                // gives SchemaIsOutOfDate, whether the database was otherwise
                                // empty or configured. A missing ExpectedSchemaVersion value
                                // cannot be unboxed to int, and the exception that follows ends in
                                // OtherError.
                                if (systemData.Dbversion <
                                    (int) cfg.GetValue(typeof(int), "ExpectedSchemaVersion"))
                                    status = ServerStatus.SchemaIsOutOfDate;
                            }
                            else
                            {
                                status = ServerStatus.DatabaseIsEmpty;
                            }
                        }
                        catch (SqlException ex)
                        {
                            // SQL Server error 208 means an object name is not valid. Here it is
                            // taken to mean the tables do not exist yet, so the database counts as
                            // empty, not broken.
                            if (ex.Errors[0].Number == 208)
                            {
                                status = ServerStatus.DatabaseIsEmpty;
                            }
                            else
                            {
                                status = ServerStatus.DatabaseConnectionError;
                                logger.LogError(LoggingEventIds.DatabaseError,
                                    "Unexpected error {error} when checking server status", ex.Message);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any failure other than a SqlException, including errors while
                            // reading the local registration, is reported as OtherError and
                            // logged.
                            status = ServerStatus.OtherError;
                            logger.LogError(LoggingEventIds.DatabaseError,
                                "Unexpected error {error} when checking server status", ex.Message);
                        }
                }
                catch (Exception e)
                {
                    // Catches failures from CanConnect itself, so an exception while connecting is
                    // reported the same way as a refused connection.
                    status = ServerStatus.DatabaseConnectionError;
                    logger.LogError(LoggingEventIds.DatabaseError,
                        "Unexpected error {error} when checking server status", e.Message);
                }

                // Only the status is set inside the block; the database settings and version above
                // are filled in on every call.
                serviceInfo.Status = status;
            }

            return serviceInfo;
        }

        /// <summary>
        ///     Returns a database configuration object
        /// </summary>
        /// <returns>A database configuration object</returns>
        [HttpGet("Database")]
        public ActionResult<DatabaseConfiguration> GetDatabaseConfiguration()
        {
            // This uses the same parsing as the Status action, so both report the same settings
            // and a malformed string throws here too.
            var connectionString = configuration.Settings["GAMDBContext"] as string;

            var dbConnectionString = new SqlConnectionStringBuilder(connectionString);

            return new DatabaseConfiguration
            {
                Server = dbConnectionString.DataSource,
                Database = dbConnectionString.InitialCatalog,
                IsIntegratedSecurity = dbConnectionString.IntegratedSecurity,
                Username = dbConnectionString.UserID,
                Password = null
            };
        }

        /// <summary>
        ///     Returns an application configuration object
        /// </summary>
        /// <returns>An application configuration object</returns>
        [HttpGet("AppConfig")]
        public ActionResult<ApplicationConfig> GetApplicationConfiguration()
        {
            // Each FirstOrDefault below runs its own query against the Configuration table, one
            // for each named setting.
            var query = DatabaseContext.Configuration;

            // A missing text setting comes back as null. A missing numeric setting throws instead,
            // because the explicit cast of a null nullable value fails.
            return new ApplicationConfig
            {
                TopLevelGroupCollectionName = query
                    .FirstOrDefault(x => x.Name == "TopLevelGroupCollectionName")?.StringValue,
                TopLevelGroupName = query.FirstOrDefault(x => x.Name == "TopLevelGroupName")?.StringValue,
                SecondLevelGroupCollectionName = query
                    .FirstOrDefault(x => x.Name == "SecondLevelGroupCollectionName")?.StringValue,
                SecondLevelGroupName = query.FirstOrDefault(x => x.Name == "SecondLevelGroupName")?.StringValue,
                MaxQtySiteQuestions =
                    (int) query.FirstOrDefault(x => x.Name == "MaxSiteQuestionCount")?.NumberValue,
                MaxQtyIdQuestions = (int) query.FirstOrDefault(x => x.Name == "MaxIdQuestionCount")?.NumberValue,
                MaxSamplePointIdLength = (int) query.FirstOrDefault(x => x.Name == "MaxSPIDLength")?.NumberValue,
                GoodGPSDistanceMetres = (double) query.FirstOrDefault(x => x.Name == "GoodGPSDistance")?.NumberValue,
                OKGPSDistanceMetres = (double) query.FirstOrDefault(x => x.Name == "OKGPSDistance")?.NumberValue,
                SPProfile = (int) query.FirstOrDefault(x => x.Name == "SPProfile")?.NumberValue
            };
        }

        /// <summary>
        ///     Saves an application config object to the database
        /// </summary>
        /// <param name="appConfig">The configuration object to be saved</param>
        /// <returns>The number of records written</returns>
        [HttpPut("AppConfig")]
        public async Task<ActionResult<int>> SaveApplicationConfiguration(ApplicationConfig appConfig)
        {
            // Loading every row keeps all of them tracked, so the values assigned below are
            // written by SaveChangesAsync without further calls.
            var config = await DatabaseContext.Configuration.ToListAsync();

            // Each named row must already exist; if FirstOrDefault finds none, the assignment
            // throws and nothing is saved.
            config.FirstOrDefault(c => c.Name == "TopLevelGroupCollectionName").StringValue =
                appConfig.TopLevelGroupCollectionName;
            config.FirstOrDefault(c => c.Name == "TopLevelGroupName").StringValue =
                appConfig.TopLevelGroupName;
            config.FirstOrDefault(c => c.Name == "SecondLevelGroupCollectionName").StringValue =
                appConfig.SecondLevelGroupCollectionName;
            config.FirstOrDefault(c => c.Name == "SecondLevelGroupName").StringValue =
                appConfig.SecondLevelGroupName;
            config.FirstOrDefault(c => c.Name == "MaxIdQuestionCount").NumberValue =
                appConfig.MaxQtyIdQuestions;
            config.FirstOrDefault(c => c.Name == "MaxSiteQuestionCount").NumberValue =
                appConfig.MaxQtySiteQuestions;
            config.FirstOrDefault(c => c.Name == "MaxSPIDLength").NumberValue =
                appConfig.MaxSamplePointIdLength;
            config.FirstOrDefault(c => c.Name == "GoodGPSDistance").NumberValue =
                appConfig.GoodGPSDistanceMetres;
            config.FirstOrDefault(c => c.Name == "OKGPSDistance").NumberValue =
                appConfig.OKGPSDistanceMetres;

            // Change tracking compares against the loaded values, so the count covers only rows
            // whose values changed. Example: if only TopLevelGroupName differs, the result is 1.
            var result = await DatabaseContext.SaveChangesAsync();

            return result;
        }

        /// <summary>
        ///     Returns a record of an identification, specified by id
        /// </summary>
        /// <param name="id">The id of the record (identified by UserId) to be retrieved</param>
        /// <returns></returns>
        [HttpGet("Identification/{id}")]
        public async Task<DataAccess.Identification> GetIdentificationAsync(Guid id)
        {
            // The id is matched against CreatedByUserId, not against a record key, so several rows
            // can match.
            var query = await DatabaseContext.Identification
                .Where(identification => identification.CreatedByUserId == id)
                .ToListAsync();

            // First returns the earliest loaded match, and throws when the user has created no
            // identification record.
            return query.First();
        }

        /// <summary>
        ///     Returns all phrases for a particular language and sublanguage from the database
        /// </summary>
        /// <param name="languageCode">Primary language code to return</param>
        /// <param name="subLanguageCode">Secondary language code to return</param>
        /// <returns>A list of phrases</returns>
        [HttpGet("Phrases/{languageCode}/{subLanguageCode}")]
        public async Task<ActionResult<PhraseList>> GetPhrasesAsync(short languageCode, short subLanguageCode)
        {
            // Both codes must match. An unknown pair gives an empty PhraseList, not an error.
            var list = await DatabaseContext.Phrases
                .Where(phrase => phrase.LanguageCode == languageCode && phrase.SubLangCode == subLanguageCode)
                .ToListAsync();

            var returnValue = new PhraseList();

            // Only the id, language codes and text of each phrase are copied into the returned
            // list.
            foreach (var p in list)
                returnValue.Add(new Phrase
                {
                    Id = p.Id, LanguageCode = p.LanguageCode, SubLangCode = p.SubLangCode,
                    Text = p.Text
                });

            return returnValue;
        }

        /// <summary>
        ///     Registers a client with the server
        /// </summary>
        /// <param name="client">The client's registration data</param>
        /// <returns></returns>
        [Authorize(AuthenticationSchemes = "OpenIddict.Validation.AspNetCore")]
        [HttpPost("RegisterClient")]
        public async Task<int> RegisterClientAsync(RegistrationInformation client)
        {
            var claim = ControllerContext.HttpContext.User.Claims;
            // A missing user_id claim passes null to the Guid constructor, and a value that is not
            // a Guid fails to parse. Either way the exception comes before anything is audited or
            // saved.
            var usrId = new Guid(claim.Where(x => x.Type == "user_id").FirstOrDefault()?.Value);
            
            // The audit entry is written before the lookup, so every call is logged, whether or
            // not the client is new.
            auditLogger.Log(usrId, ActivityCodes.Access, "Client connected", ObjectTypes.Client,
                client.InstallationId);
            // FindAsync looks the client up by the installation id passed as its key value.
            var clientRecord = await DatabaseContext.Clients.FindAsync(client.InstallationId);

            if (clientRecord == null)
            {
                // A record is built only for an unseen installation; an existing record, including
                // its LastAccessedUtc, is left unchanged.
                clientRecord = new Clients
                {
                    InstallationId = client.InstallationId,
                    ApplicationId = client.ApplicationId,
                    LastAccessedUtc = DateTime.UtcNow,
                    InstallTimeUtc = client.InstallTimeUTC,
                    Os = client.ComputerInfo.OS,
                    DeviceName = client.ComputerInfo.ComputerName,
                    ClientVersion = client.Version
                };

                DatabaseContext.Clients.Add(clientRecord);

                try
                {
                    // The count of saved rows is not used, and any exception from the save reaches
                    // the caller unchanged.
                    var result = await DatabaseContext.SaveChangesAsync();
                }
                catch (Exception)
                {
                    throw;
                }
            }

            // For a new record this checks the Status it was created with; for an existing record
            // it checks the Status loaded from the database.
            if (clientRecord.Status == 0) softwareRegistration.Update();

            // The response is always 0, whether the client was inserted or already known.
            return 0;
        }
    }
}
