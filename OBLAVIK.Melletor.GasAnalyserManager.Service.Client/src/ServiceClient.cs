namespace OBLAVIK.Melletor.GasAnalyserManager.Service.Client
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Text;
    using System.Threading.Tasks;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using OBLAVIK.Melletor.GasAnalyserManager.Data;
    using OBLAVIK.Melletor.GasAnalyserManager.DataExport;

    /// <summary>
    /// The client's HTTP layer: one method for each action of the Gas Analyser Manager service
    /// that the client calls, on the route and verb of that action.
    /// Reads return null (or the type's default) when the service cannot be reached or refuses.
    /// Writes return a RequestResult: the number the service returned (0 for an empty answer),
    /// -1 with the service's message when it refused, -2 with the error when it could not be
    /// reached.
    /// </summary>
    public class ServiceClient
    {
        /// <summary>
        /// Bodies are written and read as the service's JSON formatter does; explicit settings keep
        /// the process-wide JsonConvert defaults out.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore
        };

        /// <summary>
        /// The HTTP client, rebuilt by InitialiseHttp.
        /// </summary>
        protected HttpClient client;

        /// <summary>
        /// The bearer token given by the service at sign-in.
        /// </summary>
        private string token;

        /// <summary>
        /// Set when data changes while offline, so the offline store is saved.
        /// </summary>
        protected bool datachanged;

        /// <summary>
        /// Initializes a new instance of the <see cref="ServiceClient"/> class.
        /// </summary>
        /// <param name="serverUrl">The service address, e.g. https://host:7064/.</param>
        /// <param name="token">The token of an earlier sign-in, or empty.</param>
        public ServiceClient(string serverUrl, string token)
        {
            this.token = token;
            this.InitialiseHttp(serverUrl);
        }

        /// <summary>Gets or sets the service address.</summary>
        public string ServerUrl { get; set; }

        /// <summary>Gets a value indicating whether ServerUrl is an absolute http(s) address.</summary>
        public bool IsUrlValid => Uri.TryCreate(this.ServerUrl, UriKind.Absolute, out Uri uri)
            && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);

        /// <summary>Gets or sets a value indicating whether the client works from the offline store.</summary>
        public bool OfflineMode { get; set; }

        /// <summary>Gets or sets the offline store.</summary>
        public LocalStore OfflineStore { get; set; }

        /// <summary>Gets or sets the timer that saves the offline store.</summary>
        public System.Timers.Timer SaveTimer { get; set; }

        /// <summary>
        /// Points the client at a service address; requests carry the current token.
        /// </summary>
        /// <param name="url">The service address.</param>
        public void InitialiseHttp(string url)
        {
            this.ServerUrl = url;
            this.client = new HttpClient();
            if (this.IsUrlValid)
            {
                this.client.BaseAddress = new Uri(url.EndsWith("/") ? url : url + "/");
            }
        }

        /// <summary>Gets the token of the current sign-in.</summary>
        /// <returns>The token</returns>
        public string GetToken()
        {
            return this.token;
        }

        #region Server and accounts

        public async Task<ServiceInformation> GetServerStatusAsync()
        {
            return await this.GetAsync<ServiceInformation>("api/Server/Status").ConfigureAwait(false)
                ?? new ServiceInformation { Status = ServerStatus.FailedToConnectToService };
        }

        public Task<ApplicationConfig> GetAppConfigAsync() => this.GetAsync<ApplicationConfig>("api/Server/AppConfig");

        public async Task<int> SaveAppConfigAsync(ApplicationConfig config)
        {
            return (await this.SendAsync(HttpMethod.Put, "api/Server/AppConfig", config).ConfigureAwait(false)).Value;
        }

        public Task<Identification> GetIdentificationAsync(Guid id) => this.GetAsync<Identification>($"api/Server/Identification/{id}");

        public Task<PhraseList> GetPhrasesAsync(short languageCode = 9, short subLanguageCode = 0)
            => this.GetAsync<PhraseList>($"api/Server/Phrases/{languageCode}/{subLanguageCode}");

        /// <summary>
        /// Signs in with the password flow; the token is kept for later requests.
        /// </summary>
        /// <returns>Value 1 when signed in, else 0 (or -2) and the service's reason.</returns>
        public async Task<RequestResult> GetTokenAsync(string loginName, string password)
        {
            var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "password",
                ["username"] = loginName,
                ["password"] = password
            });
            try
            {
                using (var response = await this.client.PostAsync("connect/token", form).ConfigureAwait(false))
                {
                    var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    var body = string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text);
                    var accessToken = (string)body["access_token"];
                    if (!response.IsSuccessStatusCode || string.IsNullOrEmpty(accessToken))
                    {
                        return new RequestResult { Value = 0, Message = (string)body["error_description"] ?? (string)body["error"] };
                    }

                    this.token = accessToken;
                    return new RequestResult { Value = 1 };
                }
            }
            catch (Exception ex)
            {
                return new RequestResult { Value = -2, Message = ex.Message };
            }
        }

        public Task<UserAccountData> GetCurrentUser() => this.GetAsync<UserAccountData>("api/Account/CurrentUser");

        public Task<List<UserAccountData>> GetUsersAccounts() => this.GetAsync<List<UserAccountData>>("api/Account/Accounts");

        public Task<List<UserGroup>> GetUserGroupsAsync() => this.GetAsync<List<UserGroup>>("api/Account/UserGroups");

        public async Task<LoginResult> UserRegistrationAsync(UserAccountData account)
        {
            var response = await this.SendAsync(HttpMethod.Post, "api/Account/Register", account, true).ConfigureAwait(false);
            return response.Item1 != null ? JsonConvert.DeserializeObject<LoginResult>(response.Item1, JsonSettings)
                : new LoginResult { Result = false, Message = response.Item2.Message };
        }

        public async Task<bool> UpdateUserAccountAsync(UserAccountData account)
        {
            var response = await this.SendAsync(HttpMethod.Put, "api/Account/UpdateUserAccount", account, true).ConfigureAwait(false);
            return response.Item1 != null && JsonConvert.DeserializeObject<bool>(response.Item1);
        }

        public Task<RequestResult> DeleteUserAccountAsync(UserAccountData account) => this.SendAsync(HttpMethod.Put, "api/Account/DeleteUserAccount", account);

        #endregion

        #region Sites, groups, sample points, routes

        /// <summary>Gets every site with its groups (levels 2).</summary>
        public Task<TopLevelGroupList> GetSitesAsync() => this.GetAsync<TopLevelGroupList>("api/Sites?levels=2");

        public Task<SecondLevelGroupList> GetGroupsAsync() => this.GetAsync<SecondLevelGroupList>("api/Sites/Groups");

        public Task<RequestResult> CreateSiteAsync(TopLevelGroup site) => this.SendAsync(HttpMethod.Post, "api/Sites/Create", site);

        /// <summary>Creates a group under the site given by its ParentId.</summary>
        public Task<RequestResult> CreateGroupAsync(SecondLevelGroup group) => this.SendAsync(HttpMethod.Post, $"api/Sites/{group.ParentId}/Groups/Create", group);

        /// <summary>Gets the sample points of a site that have the labels given (a GET with a body, as the service reads it).</summary>
        public Task<SamplePointCollection> GetSamplePointsForSiteByNameAsync(int siteId, string[] labels)
            => this.GetAsync<SamplePointCollection>($"api/Sites/{siteId}/SamplePoints", labels);

        public Task<SamplePointCollection> GetSamplePoints() => this.GetAsync<SamplePointCollection>("api/SamplePoints");

        public Task<SamplePointCollection> GetSamplePointsForGroupAsync(int groupId) => this.GetAsync<SamplePointCollection>($"api/SamplePoints?groupId={groupId}");

        public Task<bool> IsExistsSamplePointsAsync(int siteId, int groupId) => this.GetAsync<bool>($"api/SamplePoints/IsExistsSamplePoints/{siteId}/{groupId}");

        public Task<SamplePoint> GetSamplePointAsync(int samplePointId) => this.GetAsync<SamplePoint>($"api/SamplePoints/{samplePointId}");

        public Task<SamplePoint> GetNOIDSamplePoint() => this.GetAsync<SamplePoint>("api/SamplePoints/NoID");

        public Task<RequestResult> CreateSamplePointAsync(SamplePoint samplePoint) => this.SendAsync(HttpMethod.Post, "api/SamplePoints/Create", samplePoint);

        public Task<RequestResult> UpdateSamplePointAsync(SamplePoint samplePoint) => this.SendAsync(HttpMethod.Put, "api/SamplePoints/Update", samplePoint);

        /// <summary>Gets the sample point profiles, or only the one given.</summary>
        public Task<List<SamplePointProfile>> GetSamplePointProfilesListAsync(int? defaultId = null)
            => this.GetAsync<List<SamplePointProfile>>($"api/SamplePointSetup/Profiles/{defaultId}");

        public Task<List<SamplingRoute>> GetRoutesAsync(int? id = null, bool getMembers = false)
            => this.GetAsync<List<SamplingRoute>>($"api/Routes/{id}?getMembers={getMembers}");

        public Task<RequestResult> CreateRouteAsync(SamplingRoute route) => this.SendAsync(HttpMethod.Post, "api/Routes", route);

        public Task<RequestResult> UpdateRouteAsync(SamplingRoute route) => this.SendAsync(HttpMethod.Put, "api/Routes", route);

        public Task<RequestResult> DeleteRouteAsync(int id) => this.SendAsync(HttpMethod.Delete, $"api/Routes/{id}", null);

        #endregion

        #region Technicians, gas mixes, instruments, activity

        public Task<List<Technician>> GetTechniciansAsync() => this.GetAsync<List<Technician>>("api/Technicians");

        public Task<RequestResult> CreateTechnicianAsync(Technician technician) => this.SendAsync(HttpMethod.Post, "api/Technicians", technician);

        public Task<RequestResult> UpdateTechnicianAsync(Technician technician) => this.SendAsync(HttpMethod.Put, "api/Technicians", technician);

        public Task<RequestResult> DeleteTechnicianAsync(int id) => this.SendAsync(HttpMethod.Delete, $"api/Technicians/{id}", null);

        /// <summary>Gets the gas mixes and the gases they can hold.</summary>
        public Task<(List<GasMix> Mixes, List<GasComponent> AllComponents)> GetGasMixesAsync()
            => this.GetAsync<(List<GasMix>, List<GasComponent>)>("api/GasMixes");

        public Task<RequestResult> CreateGasMixAsync(GasMix mix) => this.SendAsync(HttpMethod.Post, "api/GasMixes/Create", mix);

        public async Task<InstrumentList> GetAllInstrumentsAsync() => await this.GetAsync<InstrumentList>("api/Instruments").ConfigureAwait(false) ?? new InstrumentList();

        /// <summary>Gets an instrument by serial number, or null when the service has none.</summary>
        public async Task<Instrument> GetInstrumentAsync(string serialNumber)
        {
            var list = await this.GetAsync<InstrumentList>("api/Instruments?serialNumber=" + Uri.EscapeDataString(serialNumber ?? string.Empty)).ConfigureAwait(false);
            return list?.FirstOrDefault(i => i.SerialNumber == serialNumber);
        }

        public Task<RequestResult> CreateInstrumentAsync(Instrument instrument) => this.SendAsync(HttpMethod.Post, "api/Instruments/Create", instrument);

        public Task<RequestResult> UpdateInstrumentAsync(Instrument instrument) => this.SendAsync(HttpMethod.Put, "api/Instruments/Update", instrument);

        /// <summary>Gets the changes made since a time, leaving out the user given, of one object type.</summary>
        public Task<List<DataActivity>> GetDataActivityAsync(DateTime from, Guid? user, ObjectType type)
            => this.GetAsync<List<DataActivity>>($"api/DataActivity?from={Uri.EscapeDataString(from.ToString("o"))}&type={(int)type}" + (user.HasValue ? $"&user={user}" : string.Empty));

        public Task<ChannelCollection> GetChannelsAsync() => this.GetAsync<ChannelCollection>("api/Channels");

        #endregion

        #region Readings and tags

        /// <summary>Creates a download session; its Id is set to the one the service gives.</summary>
        public async Task<RequestResult> CreateDownloadSessionAsync(ReadingDownloadActivity session)
        {
            var result = await this.SendAsync(HttpMethod.Post, "api/Readings/DownloadActivity/Create", session).ConfigureAwait(false);
            if (result.Value > 0)
            {
                session.Id = result.Value;
            }

            return result;
        }

        public Task<RequestResult> CreateReadingAsync(long sessionId, Reading reading, int profileId = 0)
            => this.SendAsync(HttpMethod.Post, $"api/Readings/DownloadActivity/{sessionId}/CreateReading/{profileId}", reading);

        /// <summary>Moves a reading to another sample point.</summary>
        public Task<RequestResult> UpdateReadingIDAsync(long readingId, int samplePointId)
            => this.SendAsync(HttpMethod.Put, $"api/Readings/Update/{readingId}", samplePointId);

        public Task<InstrumentList> GetInstrumentsForDLSessions() => this.GetAsync<InstrumentList>("api/Readings/DownloadActivity/Instruments");

        public Task<List<ReadingProperty>> GetAllReadingPropertiesAsync() => this.GetAsync<List<ReadingProperty>>("api/Readings/Properties");

        /// <summary>Finds the readings that match a query.</summary>
        public Task<ReadingSet> GetReadingsAsync(long? downloadId, Guid? user, DateTime? fromTime, DateTime? toTime, int? instrument, List<int> samplePoints, List<int> channels)
        {
            var query = new ReadingsQuery
            {
                Downloadid = downloadId,
                User = user,
                FromTime = fromTime,
                ToTime = toTime,
                instrument = instrument,
                SPIdFilters = samplePoints ?? new List<int>(),
                ChannelFilters = channels ?? new List<int>()
            };
            return this.GetAsync<ReadingSet>("api/Readings/Query", query, HttpMethod.Post);
        }

        public Task<ReadingTagTypeCollection> GetReadingTagTypes() => this.GetAsync<ReadingTagTypeCollection>("api/ReadingTags/TagTypes");

        public Task<RequestResult> CreateTagActivityAsync(ReadingTagActivity activity) => this.SendAsync(HttpMethod.Post, "api/ReadingTags/TagActivity/Create", activity);

        #endregion

        #region Export, upload, settings, data log, CSV mappings

        public Task<ReadingsExportConfigCollection> GetExportMappingsAsync(Guid user) => this.GetAsync<ReadingsExportConfigCollection>($"api/ReadingsExport?user={user}");

        public Task<RequestResult> CreateExportMappingAsync(ReadingsExportConfig config) => this.SendAsync(HttpMethod.Post, "api/ReadingsExport/Create", config);

        public Task<RequestResult> DeleteExportMappingAsync(ReadingsExportConfig config) => this.SendAsync(HttpMethod.Delete, $"api/ReadingsExport/{config.Id}", null);

        /// <summary>Has the service upload a file to the FTP/SFTP server of its settings.</summary>
        public Task<RequestResult> UploadFileAsync(UploadFileData data) => this.SendAsync(HttpMethod.Post, "api/FileUpload", data);

        public Task<UploadCredentials> GetCredentialsAsync() => this.GetAsync<UploadCredentials>("api/FileUpload/Credentials");

        public Task<RequestResult> SetCredentialsAsync(UploadCredentials credentials) => this.SendAsync(HttpMethod.Post, "api/FileUpload/SetCredentials", credentials);

        public Task<List<UserSettings>> GetUserSettingsAsync() => this.GetAsync<List<UserSettings>>("api/UserSettings");

        public Task<RequestResult> UpdateUserSettingsAsync(UserSettings settings) => this.SendAsync(HttpMethod.Put, "api/UserSettings/Update", settings);

        public Task<Guid> GetDefaultUserIdAsync() => this.GetAsync<Guid>("api/UserSettings/Default/Id");

        public Task<EmailCredentials> GetUserEmailAsync() => this.GetAsync<EmailCredentials>("api/UserSettings/Email");

        public Task<RequestResult> UpdateUserEmailAsync(EmailCredentials email) => this.SendAsync(HttpMethod.Put, "api/UserSettings/Update/Email", email);

        public Task<RequestResult> StartSession(ReadingLoggingSession session) => this.SendAsync(HttpMethod.Post, "api/DataLog/LogSession/Start", session);

        public Task<RequestResult> SendLogDataAsync(int sessionId, DataLog log) => this.SendAsync(HttpMethod.Post, $"api/DataLog/LogSession/{sessionId}/LogData", log);

        public Task<RequestResult> EndSession(int sessionId, DateTime end) => this.SendAsync(HttpMethod.Put, $"api/DataLog/LogSession/{sessionId}/End", end);

        public Task<CsvMappingCollection> GetCsvMappingsAsync() => this.GetAsync<CsvMappingCollection>("api/CsvMappings");

        public Task<RequestResult> CreateCsvMappingAsync(CsvMapping mapping) => this.SendAsync(HttpMethod.Post, "api/CsvMappings/Create", mapping);

        #endregion

        #region Requests

        /// <summary>
        /// Reads a resource; default(T) when the service refuses or cannot be reached.
        /// </summary>
        private async Task<T> GetAsync<T>(string uri, object body = null, HttpMethod method = null)
        {
            var response = await this.SendAsync(method ?? HttpMethod.Get, uri, body, body != null).ConfigureAwait(false);
            return string.IsNullOrEmpty(response.Item1) ? default(T) : JsonConvert.DeserializeObject<T>(response.Item1, JsonSettings);
        }

        private async Task<RequestResult> SendAsync(HttpMethod method, string uri, object body)
        {
            var response = await this.SendAsync(method, uri, body, body != null).ConfigureAwait(false);
            return response.Item2;
        }

        /// <summary>
        /// Sends a request with the token; gives the body of a successful answer (else null) and
        /// its RequestResult.
        /// </summary>
        private async Task<(string, RequestResult)> SendAsync(HttpMethod method, string uri, object body, bool hasBody)
        {
            try
            {
                var request = new HttpRequestMessage(method, uri);
                if (hasBody)
                {
                    request.Content = new StringContent(JsonConvert.SerializeObject(body, JsonSettings), Encoding.UTF8, "application/json");
                }

                if (!string.IsNullOrEmpty(this.token))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", this.token);
                }

                using (var response = await this.client.SendAsync(request).ConfigureAwait(false))
                {
                    var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        return (null, new RequestResult { Value = -1, Message = string.IsNullOrWhiteSpace(text) ? response.StatusCode.ToString() : text.Trim('"') });
                    }

                    long.TryParse(text, out long value);
                    return (text, new RequestResult { Value = (int)value });
                }
            }
            catch (Exception ex)
            {
                return (null, new RequestResult { Value = -2, Message = ex.Message });
            }
        }

        #endregion
    }
}
