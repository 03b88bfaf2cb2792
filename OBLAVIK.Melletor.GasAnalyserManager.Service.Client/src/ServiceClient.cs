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
    /// reached. In offline mode the jobs that work offline read and write the offline store instead.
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

        public Task<ApplicationConfig> GetAppConfigAsync() => this.ReadAsync("api/Server/AppConfig", s => s.Config);

        public async Task<int> SaveAppConfigAsync(ApplicationConfig config)
        {
            return (await this.SendAsync(HttpMethod.Put, "api/Server/AppConfig", config).ConfigureAwait(false)).Value;
        }

        public Task<Identification> GetIdentificationAsync(Guid id) => this.GetAsync<Identification>($"api/Server/Identification/{id}");

        public Task<PhraseList> GetPhrasesAsync(short languageCode = 9, short subLanguageCode = 0)
            => this.ReadAsync($"api/Server/Phrases/{languageCode}/{subLanguageCode}", s => s.Phrases);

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

        public Task<UserAccountData> GetCurrentUser() => this.ReadAsync("api/Account/CurrentUser", s => s.User);

        // Offline the store knows only its own user and that user's group.
        public Task<List<UserAccountData>> GetUsersAccounts() => this.ReadAsync("api/Account/Accounts", s => new List<UserAccountData> { s.User });

        public Task<List<UserGroup>> GetUserGroupsAsync() => this.ReadAsync("api/Account/UserGroups", s => new List<UserGroup> { s.User.Role });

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
        public Task<TopLevelGroupList> GetSitesAsync() => this.ReadAsync("api/Sites?levels=2", s => s.TopLevels);

        public Task<SecondLevelGroupList> GetGroupsAsync() => this.ReadAsync("api/Sites/Groups", s => Listed(new SecondLevelGroupList(), s.SLGSearch.Values));

        public Task<RequestResult> CreateSiteAsync(TopLevelGroup site) => this.WriteAsync(HttpMethod.Post, "api/Sites/Create", site, s =>
        {
            site.Id = NextId(s.TLGSearch.Keys);
            site.CanEdit = true;
            site.Groups = site.Groups ?? new SecondLevelGroupList();
            s.TopLevels.Add(site);
            s.TLGSearch.Add(site.Id, site);
            return site.Id;
        });

        /// <summary>Creates a group under the site given by its ParentId.</summary>
        public Task<RequestResult> CreateGroupAsync(SecondLevelGroup group) => this.WriteAsync(HttpMethod.Post, $"api/Sites/{group.ParentId}/Groups/Create", group, s =>
        {
            group.Id = NextId(s.SLGSearch.Keys);
            group.CanEdit = true;
            group.SamplePoints = group.SamplePoints ?? new SamplePointCollection();
            s.TLGSearch[group.ParentId].Groups.Add(group);
            s.SLGSearch.Add(group.Id, group);
            return group.Id;
        });

        public Task<RequestResult> UpdateSiteAsync(TopLevelGroup site) => this.SendAsync(HttpMethod.Put, "api/Sites/Update", site);

        public Task<RequestResult> DeleteSiteAsync(int siteId) => this.SendAsync(HttpMethod.Delete, $"api/Sites/{siteId}/Delete", null);

        public Task<RequestResult> UpdateGroupAsync(SecondLevelGroup group) => this.SendAsync(HttpMethod.Put, $"api/Sites/{group.ParentId}/Groups/{group.Id}/Update", group);

        public Task<RequestResult> DeleteGroupAsync(int siteId, int groupId) => this.SendAsync(HttpMethod.Delete, $"api/Sites/{siteId}/Groups/{groupId}/Delete", null);

        /// <summary>Gets the sample points of a site that have the labels given (a GET with a body, as the service reads it).</summary>
        public Task<SamplePointCollection> GetSamplePointsForSiteByNameAsync(int siteId, string[] labels)
            => this.OfflineMode ? Task.FromResult(Listed(new SamplePointCollection(), this.OfflineStore.SPSearch.Values.Where(p => p.ParentTopLevelGroupId == siteId && labels.Contains(p.Label))))
            : this.GetAsync<SamplePointCollection>($"api/Sites/{siteId}/SamplePoints", labels);

        public Task<SamplePointCollection> GetSamplePoints() => this.ReadAsync("api/SamplePoints", s => Listed(new SamplePointCollection(), s.SPSearch.Values));

        public Task<SamplePointCollection> GetSamplePointsForGroupAsync(int groupId) => this.ReadAsync($"api/SamplePoints?groupId={groupId}", s => s.SLGSearch[groupId].SamplePoints);

        public Task<bool> IsExistsSamplePointsAsync(int siteId, int groupId) => this.ReadAsync($"api/SamplePoints/IsExistsSamplePoints/{siteId}/{groupId}", s => s.SPSearch.Values.Any(p => p.ParentTopLevelGroupId == siteId && p.ParentSecondLevelGroupId == groupId));

        public Task<SamplePoint> GetSamplePointAsync(int samplePointId) => this.ReadAsync($"api/SamplePoints/{samplePointId}", s => s.SPSearch[samplePointId]);

        public Task<SamplePoint> GetNOIDSamplePoint() => this.ReadAsync("api/SamplePoints/NoID", s => s.NoId);

        public Task<RequestResult> CreateSamplePointAsync(SamplePoint samplePoint) => this.WriteAsync(HttpMethod.Post, "api/SamplePoints/Create", samplePoint, s =>
        {
            samplePoint.Id = NextId(s.SPSearch.Keys);
            samplePoint.CanEdit = true;
            s.SLGSearch[samplePoint.ParentSecondLevelGroupId].SamplePoints.Add(samplePoint);
            s.SPSearch.Add(samplePoint.Id, samplePoint);
            return samplePoint.Id;
        });

        public Task<RequestResult> UpdateSamplePointAsync(SamplePoint samplePoint) => this.WriteAsync(HttpMethod.Put, "api/SamplePoints/Update", samplePoint, s =>
        {
            var points = s.SLGSearch[samplePoint.ParentSecondLevelGroupId].SamplePoints;
            points[points.FindIndex(p => p.Id == samplePoint.Id)] = samplePoint;
            s.SPSearch[samplePoint.Id] = samplePoint;
            return 1;
        });

        public Task<RequestResult> DeleteSamplePointAsync(int samplePointId) => this.SendAsync(HttpMethod.Delete, $"api/SamplePoints/Delete/{samplePointId}", null);

        /// <summary>Gets the sample point profiles, or only the one given.</summary>
        public Task<List<SamplePointProfile>> GetSamplePointProfilesListAsync(int? defaultId = null)
            => this.ReadAsync($"api/SamplePointSetup/Profiles/{defaultId}", s => s.ProfileList);

        public Task<List<SamplingRoute>> GetRoutesAsync(int? id = null, bool getMembers = false)
            => this.ReadAsync($"api/Routes/{id}?getMembers={getMembers}", s => s.Routes.Where(r => id == null || r.Id == id).ToList());

        public Task<RequestResult> CreateRouteAsync(SamplingRoute route) => this.WriteAsync(HttpMethod.Post, "api/Routes", route, s =>
        {
            route.Id = NextId(s.Routes.Select(r => r.Id));
            route.CanEdit = true;
            s.Routes.Add(route);
            return route.Id;
        });

        public Task<RequestResult> UpdateRouteAsync(SamplingRoute route) => this.WriteAsync(HttpMethod.Put, "api/Routes", route, s =>
        {
            s.Routes.RemoveAll(r => r.Id == route.Id);
            s.Routes.Add(route);
            return 1;
        });

        public Task<RequestResult> DeleteRouteAsync(int id) => this.WriteAsync(HttpMethod.Delete, $"api/Routes/{id}", null, s => s.Routes.RemoveAll(r => r.Id == id));

        #endregion

        #region Technicians, gas mixes, instruments, activity

        /// <summary>Gets the technicians with their PINs (where the user may see them), so an update keeps them.</summary>
        public Task<List<Technician>> GetTechniciansAsync() => this.ReadAsync("api/Technicians/Admin", s => s.Technicians);

        public Task<RequestResult> CreateTechnicianAsync(Technician technician) => this.WriteAsync(HttpMethod.Post, "api/Technicians", technician, s =>
        {
            technician.Id = NextId(s.Technicians.Select(t => t.Id));
            technician.CanEditId = 1;
            s.Technicians.Add(technician);
            return technician.Id;
        });

        public Task<RequestResult> UpdateTechnicianAsync(Technician technician) => this.WriteAsync(HttpMethod.Put, "api/Technicians", technician, s =>
        {
            s.Technicians.RemoveAll(t => t.Id == technician.Id);
            s.Technicians.Add(technician);
            return 1;
        });

        public Task<RequestResult> DeleteTechnicianAsync(int id) => this.WriteAsync(HttpMethod.Delete, $"api/Technicians/{id}", null, s => s.Technicians.RemoveAll(t => t.Id == id));

        /// <summary>Gets the gas mixes, the gases they can hold and their units (the offline store keeps no units).</summary>
        public Task<(List<GasMix> Mixes, List<GasComponent> AllComponents, List<DataAccess.UoM> AllUoMs)> GetGasMixesAsync()
            => this.ReadAsync("api/GasMixes", s => (s.GasMixes, s.GasComponents, (List<DataAccess.UoM>)null));

        public Task<RequestResult> CreateGasMixAsync(GasMix mix) => this.WriteAsync(HttpMethod.Post, "api/GasMixes/Create", mix, s =>
        {
            mix.Id = NextId(s.GasMixes.Select(m => m.Id));
            mix.CanEdit = true;
            s.GasMixes.Add(mix);
            return mix.Id;
        });

        public Task<RequestResult> UpdateGasMixAsync(GasMix mix) => this.SendAsync(HttpMethod.Put, "api/GasMixes/Update", mix);

        public Task<RequestResult> DeleteGasMixAsync(GasMix mix) => this.SendAsync(HttpMethod.Delete, "api/GasMixes/Delete", mix);

        public async Task<InstrumentList> GetAllInstrumentsAsync() => await this.ReadAsync("api/Instruments", s => Listed(new InstrumentList(), s.Instruments ?? new List<Instrument>())).ConfigureAwait(false) ?? new InstrumentList();

        /// <summary>Gets an instrument by serial number, or null when the service has none.</summary>
        public async Task<Instrument> GetInstrumentAsync(string serialNumber)
        {
            var list = await this.ReadAsync("api/Instruments?serialNumber=" + Uri.EscapeDataString(serialNumber ?? string.Empty), s => Listed(new InstrumentList(), s.Instruments ?? new List<Instrument>())).ConfigureAwait(false);
            return list?.FirstOrDefault(i => i.SerialNumber == serialNumber);
        }

        public Task<RequestResult> CreateInstrumentAsync(Instrument instrument) => this.WriteAsync(HttpMethod.Post, "api/Instruments/Create", instrument, s =>
        {
            s.Instruments = s.Instruments ?? new List<Instrument>();
            instrument.Id = NextId(s.Instruments.Select(i => i.Id));
            s.Instruments.Add(instrument);
            return instrument.Id;
        });

        public Task<RequestResult> UpdateInstrumentAsync(Instrument instrument) => this.SendAsync(HttpMethod.Put, "api/Instruments/Update", instrument);

        public Task<RequestResult> UpdateInstrumentAlarmsAsync(string serialNumber, List<AlarmTargetSetting> alarms) => this.SendAsync(HttpMethod.Put, $"api/Instruments/{Uri.EscapeDataString(serialNumber)}/UpdateAlarms", alarms);

        public Task<InstrumentModulesHistory> GetInstrumentModulesHistoryAsync(string serialNumber) => this.GetAsync<InstrumentModulesHistory>($"api/Instruments/{Uri.EscapeDataString(serialNumber)}/ModuleHistory");

        public Task<RequestResult> UpdateInstrumentModulesHistoryAsync(string serialNumber, InstrumentModulesHistory history) => this.SendAsync(HttpMethod.Post, $"api/Instruments/{Uri.EscapeDataString(serialNumber)}/ModuleHistory", history);

        /// <summary>Deletes the instruments that no download or logging session refers to.</summary>
        public Task<RequestResult> DeleteAllInstrumentsAsync() => this.SendAsync(HttpMethod.Delete, "api/Instruments", null);

        /// <summary>Gets the changes made since a time, leaving out the user given, of one object type.</summary>
        public Task<List<DataActivity>> GetDataActivityAsync(DateTime from, Guid? user, ObjectType type)
            => this.GetAsync<List<DataActivity>>($"api/DataActivity?from={Uri.EscapeDataString(from.ToString("o"))}&type={(int)type}" + (user.HasValue ? $"&user={user}" : string.Empty));

        public Task<ChannelCollection> GetChannelsAsync() => this.ReadAsync("api/Channels", s => s.Channels);

        #endregion

        #region Readings and tags

        /// <summary>Creates a download session; its Id is set to the one the service gives.</summary>
        public async Task<RequestResult> CreateDownloadSessionAsync(ReadingDownloadActivity session)
        {
            var result = await this.WriteAsync(HttpMethod.Post, "api/Readings/DownloadActivity/Create", session, s =>
            {
                var id = NextId(s.ReadingDownloads.Select(d => (int)d.Id));
                s.ReadingDownloads.Add(session);
                return id;
            }).ConfigureAwait(false);
            if (result.Value > 0)
            {
                session.Id = result.Value;
            }

            return result;
        }

        public Task<RequestResult> CreateReadingAsync(long sessionId, Reading reading, int profileId = 0)
            => this.WriteAsync(HttpMethod.Post, $"api/Readings/DownloadActivity/{sessionId}/CreateReading/{profileId}", reading, s =>
            {
                reading.Id = NextId(s.Readings.Select(r => (int)r.Id));
                reading.DownloadSession = reading.DownloadSession ?? s.ReadingDownloads.First(d => d.Id == sessionId);
                s.ReadingValues[reading.Id] = reading.Values;
                s.Readings.Add(reading);
                return (int)reading.Id;
            });

        /// <summary>Moves a reading to another sample point.</summary>
        public Task<RequestResult> UpdateReadingIDAsync(long readingId, int samplePointId)
            => this.SendAsync(HttpMethod.Put, $"api/Readings/Update/{readingId}", samplePointId);

        public Task<InstrumentList> GetInstrumentsForDLSessions() => this.GetAsync<InstrumentList>("api/Readings/DownloadActivity/Instruments");

        public Task<List<ReadingProperty>> GetAllReadingPropertiesAsync() => this.ReadAsync("api/Readings/Properties", s => s.Properties);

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

        public Task<ReadingTagTypeCollection> GetReadingTagTypes() => this.ReadAsync("api/ReadingTags/TagTypes", s => s.TagTypes);

        public Task<RequestResult> CreateTagActivityAsync(ReadingTagActivity activity) => this.WriteAsync(HttpMethod.Post, "api/ReadingTags/TagActivity/Create", activity, s =>
        {
            s.TagActivities = s.TagActivities ?? new Dictionary<long, ReadingTagActivity>();
            activity.Id = NextId(s.TagActivities.Values.Select(a => a.Id));
            activity.TaggedReadingsIds.ForEach(r => s.TagActivities[r] = activity);
            return activity.Id;
        });

        #endregion

        #region Export, upload, settings, data log, CSV mappings

        public Task<ReadingsExportConfigCollection> GetExportMappingsAsync(Guid user) => this.ReadAsync($"api/ReadingsExport?user={user}", s => s.ReadingsExports);

        public Task<RequestResult> CreateExportMappingAsync(ReadingsExportConfig config) => this.WriteAsync(HttpMethod.Post, "api/ReadingsExport/Create", config, s =>
        {
            config.Id = NextId(s.ReadingsExports.Select(c => c.Id));
            config.CanEdit = true;
            s.ReadingsExports.Add(config);
            return config.Id;
        });

        public Task<RequestResult> UpdateExportMappingAsync(ReadingsExportConfig config) => this.WriteAsync(HttpMethod.Put, "api/ReadingsExport/Update", config, s =>
        {
            s.ReadingsExports.RemoveAll(c => c.Id == config.Id);
            s.ReadingsExports.Add(config);
            return 1;
        });

        public Task<RequestResult> DeleteExportMappingAsync(ReadingsExportConfig config) => this.SendAsync(HttpMethod.Delete, $"api/ReadingsExport/{config.Id}", null);

        /// <summary>Has the service upload a file to the FTP/SFTP server of its settings.</summary>
        public Task<RequestResult> UploadFileAsync(UploadFileData data) => this.SendAsync(HttpMethod.Post, "api/FileUpload", data);

        public Task<UploadCredentials> GetCredentialsAsync() => this.GetAsync<UploadCredentials>("api/FileUpload/Credentials");

        public Task<RequestResult> SetCredentialsAsync(UploadCredentials credentials) => this.SendAsync(HttpMethod.Post, "api/FileUpload/SetCredentials", credentials);

        public Task<List<UserSettings>> GetUserSettingsAsync() => this.ReadAsync("api/UserSettings", s => new List<UserSettings> { s.UserSettings });

        public Task<RequestResult> UpdateUserSettingsAsync(UserSettings settings) => this.WriteAsync(HttpMethod.Put, "api/UserSettings/Update", settings, s => (s.UserSettings = settings) == null ? 0 : 1);

        public Task<Guid> GetDefaultUserIdAsync() => this.GetAsync<Guid>("api/UserSettings/Default/Id");

        public Task<EmailCredentials> GetUserEmailAsync() => this.ReadAsync("api/UserSettings/Email", s => s.Email);

        public Task<RequestResult> UpdateUserEmailAsync(EmailCredentials email) => this.WriteAsync(HttpMethod.Put, "api/UserSettings/Update/Email", email, s => (s.Email = email) == null ? 0 : 1);

        public Task<RequestResult> StartSession(ReadingLoggingSession session) => this.SendAsync(HttpMethod.Post, "api/DataLog/LogSession/Start", session);

        public Task<RequestResult> SendLogDataAsync(int sessionId, DataLog log) => this.SendAsync(HttpMethod.Post, $"api/DataLog/LogSession/{sessionId}/LogData", log);

        public Task<RequestResult> EndSession(int sessionId, DateTime end) => this.SendAsync(HttpMethod.Put, $"api/DataLog/LogSession/{sessionId}/End", end);

        public Task<CsvMappingCollection> GetCsvMappingsAsync() => this.ReadAsync("api/CsvMappings", s => s.CsvMaps);

        public Task<RequestResult> CreateCsvMappingAsync(CsvMapping mapping) => this.WriteAsync(HttpMethod.Post, "api/CsvMappings/Create", mapping, s =>
        {
            mapping.Id = NextId(s.CsvMaps.Select(m => m.Id));
            mapping.CanEdit = true;
            s.CsvMaps.Add(mapping);
            return mapping.Id;
        });

        public Task<RequestResult> UpdateCsvMappingAsync(CsvMapping mapping) => this.SendAsync(HttpMethod.Put, "api/CsvMappings/Update", mapping);

        public Task<RequestResult> DeleteCsvMappingAsync(CsvMapping mapping) => this.SendAsync(HttpMethod.Delete, "api/CsvMappings/Delete", mapping);

        #endregion

        #region Offline store

        /// <summary>Reads from the offline store in offline mode, else from the service.</summary>
        private Task<T> ReadAsync<T>(string uri, Func<LocalStore, T> offline)
            => this.OfflineMode ? Task.FromResult(offline(this.OfflineStore)) : this.GetAsync<T>(uri);

        /// <summary>
        /// Writes to the offline store in offline mode, marking it changed so it is saved, else to
        /// the service. New offline items get a local Id and are marked for upload by SyncOfflineToDB.
        /// </summary>
        private Task<RequestResult> WriteAsync(HttpMethod method, string uri, object body, Func<LocalStore, int> offline)
        {
            if (!this.OfflineMode)
            {
                return this.SendAsync(method, uri, body);
            }

            this.datachanged = true;
            return Task.FromResult(new RequestResult { Value = offline(this.OfflineStore) });
        }

        private static int NextId(IEnumerable<int> ids) => ids.DefaultIfEmpty(0).Max() + 1;

        private static TList Listed<TList, T>(TList list, IEnumerable<T> items)
            where TList : List<T>
        {
            list.AddRange(items);
            return list;
        }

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
