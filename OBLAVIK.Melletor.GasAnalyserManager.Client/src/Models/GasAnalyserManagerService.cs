namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Models
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.Http;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using GalaSoft.MvvmLight.Messaging;
    using Newtonsoft.Json;
    using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;
    using OBLAVIK.Melletor.GasAnalyserManager.Data;
    using OBLAVIK.Melletor.GasAnalyserManager.DataExport;
    using OBLAVIK.Melletor.GasAnalyserManager.Service.Client;

    /// <summary>
    /// Provides a service class to access the GasAnalyserManager2Service.
    /// </summary>
    /// <seealso cref="OBLAVIK.Melletor.GasAnalyserManager.Service.Client.ServiceClient" />
    public partial class GasAnalyserManagerService : ServiceClient
    {
        #region Fields

        /// <summary>
        /// The local store file, with environment variables.
        /// </summary>
        private static string OfflineFile = "%APPDATA%/OBLAVIK/GAM2/OfflineStore.json";

        /// <summary>
        /// The logged in users settings. Saved to local disk
        /// </summary>
        private Settings settings;

        /// <summary>
        /// When checking service status and getting version info only first time is relevant
        /// </summary>
        private ServiceInformation cachedServiceInformation;

        #endregion
        #region Online/Offline Mode Functions

        /// <summary>
        /// Gets the offline archive folder.
        /// </summary>
        /// <value>
        /// The offline archive folder.
        /// </value>
        public static string OfflineArchive => System.Environment.ExpandEnvironmentVariables(System.IO.Path.GetDirectoryName(OfflineFile)) + "\\OfflineStoreArchive\\";

        /// <summary>
        /// Gets the cached service information. This is obtained once a connection to server is established.
        /// </summary>
        /// <value>
        /// The cached service information.
        /// </value>
        public ServiceInformation CachedServiceInformation
        {
            get
            {
                return this.cachedServiceInformation;
            }
        }

        /// <summary>
        /// LocalStore integrity salt - this prevents a user hacking the json saved db to modify local storage - its saved in a DB hash to verify load
        /// </summary>
        private byte[] salt = Encoding.UTF8.GetBytes("LOCAL_STORE_SALT_PLACEHOLDER");

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="GasAnalyserManagerService"/> class.
        /// </summary>
        /// <param name="settings">The settings.</param>
        public GasAnalyserManagerService(Settings settings) 
            : base(settings.ServerUrl, settings.Tkn)
        {
            this.settings = settings;
            this.RegisterDataJobs();
            this.RegisterReadingJobs();
        }

        #endregion

        #region Public member functions - wrappers for server communication functions, as set in Settings

        /// <summary>
        /// Indicate to server that local storage/offline mode is to be used - the same user is required.
        /// </summary>
        /// <returns>The store status</returns>
        public StoreStatus GoOffline()
        {
            // A new timer is created on each call to this method.
            this.SaveTimer = new System.Timers.Timer();
            // 300000 ms is 5 minutes between saves.
            this.SaveTimer.Interval = 300000; // 5 Minute save intervals
            this.SaveTimer.Elapsed += this.OnSaveTimerElapsed;
            // Changes made before going offline are not counted, so the first timed save happens
            // only after a change made offline.
            this.datachanged = false;
            StoreStatus ok = VerifyStorage(true);
            // Offline mode is entered and the timer is started only when the store verified and
            // loaded. Otherwise the status is returned and the timer stays stopped.
            if (ok == StoreStatus.ValidLocalStorage)
            {
                this.OfflineMode = true;
                this.SaveTimer.Start();
            }

            return ok;
        }

        /// <summary>
        /// Called when save timer is elapsed. If there are data changes it saves to local storage periodically
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.Timers.ElapsedEventArgs" /> instance containing the event data.</param>
        private void OnSaveTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // System.Timers.Timer raises Elapsed on a pool thread. Stopping it here keeps a second
            // tick from starting while a save is still running.
            this.SaveTimer.Stop();
            if (this.datachanged)
            {
                this.SaveLocalStore();
                this.datachanged = false;
            }

            // Restarting the timer begins a fresh interval, so the next check comes 5 minutes
            // after this one finishes, not 5 minutes after it started.
            this.SaveTimer.Start();
        }

        /// <summary>
        /// Gets and caches the service information - called from splash.
        /// </summary>
        /// <returns>Service Information</returns>
        public async Task<ServiceInformation> Initialise()
        {
            // The result is kept so later callers can read CachedServiceInformation without
            // contacting the server again.
            this.cachedServiceInformation = await this.GetServerStatusAsync().ConfigureAwait(true);

            return this.cachedServiceInformation;
        }

        /// <summary>
        /// Pings a server by uri.
        /// </summary>
        /// <param name="uri">The address.</param>
        /// <returns>Server status</returns>
        public async Task<ServerStatus> Ping(string uri)
        {
            // A separate client with an empty token is used, so pinging a different address leaves
            // this instance's URL and token unchanged.
            var service = new ServiceClient(uri, string.Empty);
            if (!service.IsUrlValid)
            {
                return ServerStatus.FailedToConnectToService;
            }
            else
            {
                var result = await service.GetServerStatusAsync().ConfigureAwait(true);
                // Only the status is passed back from the full service information.
                return result.Status;
            }
        }

        /// <summary>
        /// Gets top level list.
        /// </summary>
        /// <returns>Top level group list</returns>
        public async Task<TopLevelGroupList> GetTopLevelList()
        {
            return await this.GetSitesAsync().ConfigureAwait(true);
        }

        /// <summary>
        /// Gets user's app config.
        /// </summary>
        /// <returns>App config</returns>
        public async Task<ApplicationConfig> GetAppConfig()
        {
            return await this.GetAppConfigAsync().ConfigureAwait(true);
        }

        /// <summary>
        /// Gets the identification.
        /// </summary>
        /// <param name="id">The id.</param>
        /// <returns>Identification</returns>
        public async Task<Identification> GetIdentification(Guid id)
        {
            return await this.GetIdentificationAsync(id).ConfigureAwait(true);
        }

        /// <summary>
        /// Gets the server URL.
        /// </summary>
        /// <returns>The last used url</returns>
        public string GetServerUrl()
        {
            return this.settings.ServerUrl;
        }

        /// <summary>
        /// Gets a value indicating whether a user needs to login.
        /// </summary>
        /// <returns>True if logout is required</returns>
        public async Task<bool> NeedLogin()
        {
            var user = await this.GetCurrentUser();

            // A null current user is taken to mean the session is no longer valid on the server.
            bool needLogin = user == null;

            if (needLogin)
            {
                // Clear the Token if the server returns they are
                // not logged in - will happen if the server has been
                // restarted
                this.settings.Tkn = string.Empty;
                // Clearing the saved token means the next start does not send the stale token.
                this.settings.Save();
            }

            return needLogin;
        }

        /// <summary>
        /// Updates the login settings.
        /// </summary>
        /// <param name="u">The name.</param>
        public void UpdateLoginSettings(string u)
        {
            this.settings.Username = u;
            this.settings.Save();
        }

        /// <summary>
        /// Saves the token.
        /// </summary>
        public void SaveToken()
        {
            this.settings.Tkn = this.GetToken();
            this.settings.Save();
        }

        /// <summary>
        /// Saves the login data.
        /// </summary>
        /// <param name="u">The name.</param>
        /// <param name="w">use windows credentials (yet to be implemented).</param>
        public void SaveLoginData(string u, bool w)
        {
            this.settings.Username = u;

            this.settings.UseWin = w;

            this.settings.Save();
        }

        /// <summary>
        /// Gets the login data.
        /// </summary>
        /// <returns>User name and use windows credentials indicator</returns>
        public (string, bool) GetLoginData()
        {
            return (this.settings.Username, this.settings.UseWin);
        }

        /// <summary>
        /// Saves the server URL.
        /// </summary>
        /// <param name="url">The URL.</param>
        public void SaveServerUrl(string url)
        {
            this.settings.ServerUrl = url;
            this.settings.Save();
            // The HTTP client is rebuilt so later calls go to the new address straight away.
            this.InitialiseHttp(url);
        }

        /// <summary>
        /// Downloads the local store.
        /// </summary>
        /// <returns>A task (wait for completion)</returns>
        public async Task DownloadLocalStore()
        {
            // Update UI for what is current operation
            Messenger.Default.Send<StorageProgressArgs>(new StorageProgressArgs(true, "Download configuration", 1, 8), MessengerTokens.StorageOperationUpdate);

            // Get the user - created the store for just downloaded from server
            this.OfflineStore = new LocalStore();
            // Every lookup list the offline screens need is fetched before the site tree, so the
            // store is complete when it is saved at the end.
            this.OfflineStore.NoId = await this.GetNOIDSamplePoint().ConfigureAwait(true);
            this.OfflineStore.Config = await this.GetAppConfigAsync().ConfigureAwait(true);
            this.OfflineStore.User = await this.GetCurrentUser().ConfigureAwait(true);
            this.OfflineStore.ProfileList = await this.GetSamplePointProfilesListAsync().ConfigureAwait(true);
            this.OfflineStore.Phrases = await this.GetPhrasesAsync().ConfigureAwait(true);
            var userSettings = await this.GetUserSettingsAsync().ConfigureAwait(true);
            // First throws InvalidOperationException when the server returns no user settings,
            // which stops the whole download.
            this.OfflineStore.UserSettings = userSettings.First(); // Assume 1 setting - else we are in trouble and will crash
            this.OfflineStore.Email = await this.GetUserEmailAsync().ConfigureAwait(true);
            this.OfflineStore.Channels = await this.GetChannelsAsync().ConfigureAwait(true);
            this.OfflineStore.TagTypes = await this.GetReadingTagTypes().ConfigureAwait(true);
            this.OfflineStore.Properties = await this.GetAllReadingPropertiesAsync().ConfigureAwait(true);

            // Get the root levels of the site list/tree
            this.OfflineStore.TopLevels = await this.GetSitesAsync().ConfigureAwait(true);

            // Step down through groups and sample points
            foreach (var tl in this.OfflineStore.TopLevels)
            {
                // Update UI for what is current operation
                Messenger.Default.Send<StorageProgressArgs>(new StorageProgressArgs(true, "Download site " + tl.Name, 2, 8), MessengerTokens.StorageOperationUpdate);

                // CanEdit false marks items that already exist on the server. SyncOfflineToDB
                // uploads only items whose flag is true, so downloaded items are never posted
                // again.
                tl.CanEdit = false;
                // Dictionary.Add throws on a duplicate site Id, which ends the download.
                this.OfflineStore.TLGSearch.Add(tl.Id, tl);
                foreach (var l in tl.Groups)
                {
                    // Update UI for what is current operation
                    Messenger.Default.Send<StorageProgressArgs>(new StorageProgressArgs(true, "Download group " + l.Name, 2, 8), MessengerTokens.StorageOperationUpdate);

                    // Sample points are fetched group by group, so one request is made for each
                    // group.
                    l.SamplePoints = await this.GetSamplePointsForGroupAsync(l.Id).ConfigureAwait(true);
                    l.CanEdit = false;
                    foreach (var s in l.SamplePoints)
                    {
                        // Update UI for what is current operation
                        Messenger.Default.Send<StorageProgressArgs>(new StorageProgressArgs(true, "Download ID " + s.Label, 2, 8), MessengerTokens.StorageOperationUpdate);
                        s.CanEdit = false;
                    }
                }
            }

            // Update UI for what is current operation
            Messenger.Default.Send<StorageProgressArgs>(new StorageProgressArgs(true, "Download routes", 3, 8), MessengerTokens.StorageOperationUpdate);

            // Get routes
            this.OfflineStore.Routes = await this.GetRoutesAsync().ConfigureAwait(true);
            foreach (var r in this.OfflineStore.Routes)
            {
                // Update UI for what is current operation
                Messenger.Default.Send<StorageProgressArgs>(new StorageProgressArgs(true, "Download route " + r.Name, 3, 8), MessengerTokens.StorageOperationUpdate);
                r.CanEdit = false;
            }

            // Update UI for what is current operation
            Messenger.Default.Send<StorageProgressArgs>(new StorageProgressArgs(true, "Download technicians", 4, 8), MessengerTokens.StorageOperationUpdate);

            // Get technicians
            this.OfflineStore.Technicians = await this.GetTechniciansAsync().ConfigureAwait(true);
            foreach (Technician t in this.OfflineStore.Technicians)
            {
                // Update UI for what is current operation
                Messenger.Default.Send<StorageProgressArgs>(new StorageProgressArgs(true, "Download technician " + t.Name, 4, 8), MessengerTokens.StorageOperationUpdate);
                // Technicians use CanEditId instead of a bool. 0 means downloaded, and only 1 is
                // uploaded during sync.
                t.CanEditId = 0;
            }

            // Update UI for what is current operation
            Messenger.Default.Send<StorageProgressArgs>(new StorageProgressArgs(true, "Download gas mixes", 5, 8), MessengerTokens.StorageOperationUpdate);

            // Get gas mixes
            var gases = await this.GetGasMixesAsync().ConfigureAwait(true);
            this.OfflineStore.GasMixes = gases.Item1;
            this.OfflineStore.GasComponents = gases.Item2;
            foreach (var gm in this.OfflineStore.GasMixes)
            {
                // Update UI for what is current operation
                Messenger.Default.Send<StorageProgressArgs>(new StorageProgressArgs(true, "Download gas mix " + gm.MixName, 5, 8), MessengerTokens.StorageOperationUpdate);
                gm.CanEdit = false;
            }

            // Csv Mappings
            Messenger.Default.Send<StorageProgressArgs>(new StorageProgressArgs(true, "Download csv mappings", 6, 8), MessengerTokens.StorageOperationUpdate);
            this.OfflineStore.CsvMaps = await this.GetCsvMappingsAsync().ConfigureAwait(true);
            foreach (var cm in this.OfflineStore.CsvMaps)
            {
                Messenger.Default.Send<StorageProgressArgs>(new StorageProgressArgs(true, "Download csv mapping " + cm.Name, 6, 8), MessengerTokens.StorageOperationUpdate);
                cm.CanEdit = false;
            }

            // Reading export mappings
            Messenger.Default.Send<StorageProgressArgs>(new StorageProgressArgs(true, "Download reading export mappings", 7, 8), MessengerTokens.StorageOperationUpdate);
            // This needs the User fetched above. If the server returned no current user, this line
            // throws.
            this.OfflineStore.ReadingsExports = await this.GetExportMappingsAsync(this.OfflineStore.User.UserId).ConfigureAwait(true);
            foreach (var rm in this.OfflineStore.ReadingsExports)
            {
                Messenger.Default.Send<StorageProgressArgs>(new StorageProgressArgs(true, "Download reading export mapping " + rm.ConfigName, 7, 8), MessengerTokens.StorageOperationUpdate);
                rm.CanEdit = false;
            }

            // The store is saved only after every step has succeeded. A failure part way through
            // leaves any earlier file and its hash in place.
            this.SaveLocalStore();
            Messenger.Default.Send<StorageProgressArgs>(new StorageProgressArgs(false, "Local storage download complete"), MessengerTokens.StorageOperationUpdate);
        }

        /// <summary>
        /// Syncronises the offline to database.
        /// </summary>
        /// <param name="UserId">The user identifier.</param>
        /// <param name="ComputerName">Name of the computer.</param>
        /// <returns>A task (must await)</returns>
        public async Task<bool> SyncOfflineToDB(Guid UserId, string ComputerName)
        {
            // Verify store is original with correct hash
            if (this.VerifyStorage(true) == StoreStatus.ValidLocalStorage)
            {
                // The archive copy is made before anything is uploaded, so the offline data is
                // kept even if the upload fails part way.
                if (!System.IO.Directory.Exists(OfflineArchive))
                {
                    System.IO.Directory.CreateDirectory(OfflineArchive);
                }

                if (System.IO.File.Exists(System.Environment.ExpandEnvironmentVariables(OfflineFile)))
                {
                    // File.Copy does not overwrite, so a second sync within the same second would
                    // throw because the timestamped name already exists.
                    System.IO.File.Copy(System.Environment.ExpandEnvironmentVariables(OfflineFile),
                            OfflineArchive + $"OfflineArchive_{DateTime.Now:yyyy-MM-dd--HH-mm-ss}.json");
                }

                // Check the user is the same as that on the server - if so we can be assume store is valid and renamed without need to double-check
                if (UserId == this.OfflineStore.User.UserId)
                {
                    // Download any instruments to the server - we need to match any instruments with readings already downloaded
                    // but to do this we need to have the instrument registered on the server
                    if (this.OfflineStore.Instruments != null)
                    {
                        // Instruments are registered first because reading downloads below need
                        // each instrument's server Id.
                        foreach (var ins in this.OfflineStore.Instruments)
                        {
                            // Update UI for what is current operation
                            Messenger.Default.Send<StorageProgressArgs>(new StorageProgressArgs(true, "Upload instrument " + ins.SerialNumber, 1, 9), MessengerTokens.StorageOperationUpdate);

                            var existingInstrument = await this.GetInstrumentAsync(ins.SerialNumber).ConfigureAwait(true);
                            if (existingInstrument == null)
                            {
                                // Zero tells the server to assign a new Id. The offline Id is only
                                // local.
                                ins.Id = 0; // Ensure not passing an updated Id valueto server
                                var result = await this.CreateInstrumentAsync(ins).ConfigureAwait(true);
                                // The server-assigned Id replaces the local one, so the reading
                                // downloads below pick it up by serial number.
                                ins.Id = result.Value; // Set the new id for the instrument
                            }
                            else
                            {
                                // The id of the existing (geneated by the DB) is needed to populate record/get readings
                                // downloaded for that instrument by matching the offline Id to the DB Id for save to DB
                                ins.Id = existingInstrument.Id;

                                // Update the time of latest connection - addition of readings will ensure any readings
                                // beyond this time will allow this to advance, but if  no new readings above current
                                // then there is no need to update this time
                                existingInstrument.TimeMostRecentConnection = DateTime.Now;

                                // The firmware version from the offline connection is copied onto
                                // the server record.
                                existingInstrument.FirmwareVersion = ins.FirmwareVersion;
                                await this.UpdateInstrumentAsync(existingInstrument).ConfigureAwait(true);
                            }
                        }

                        foreach (var rda in this.OfflineStore.ReadingDownloads)
                        {
                            // Update UI for what is current operation
                            Messenger.Default.Send<StorageProgressArgs>(new StorageProgressArgs(true, "Upload readings downloaded for " + rda.InstrumentSerialNumber, 2, 9), MessengerTokens.StorageOperationUpdate);

                            // First throws if a reading download names a serial number that has no
                            // entry in Instruments.
                            var inst = this.OfflineStore.Instruments.First(x => x.SerialNumber == rda.InstrumentSerialNumber);

                            // We have to have the id of the instrument (may have read online) and thus know its id
                            rda.InstrumentId = inst.Id;
                            // The offline store's user and the given computer name are recorded on
                            // each download session.
                            rda.UserName = this.OfflineStore.User.LoginName;
                            rda.ComputerName = ComputerName;

                            // We need the download session id before uploading readings
                            this.OfflineStore.Readings.Where(x => x.DownloadSession.Id == rda.Id).ToList().ForEach(x => x.DownloadSession = rda);
                            await this.CreateDownloadSessionAsync(rda).ConfigureAwait(true);
                        }

                        // Save the readings for each downloaded instrument
                        foreach (var r in this.OfflineStore.Readings)
                        {
                            // Need to transfer values from seperate collection
                            r.Values = this.OfflineStore.ReadingValues[r.Id];

                            await this.CreateReadingAsync(r.DownloadSession.Id, r).ConfigureAwait(true);
                        }

                        if (this.OfflineStore.TagActivities != null)
                        {
                            if (this.OfflineStore.TagActivities.Any())
                            {
                                // Tag activities are grouped by Id and only the first of each
                                // group is posted, so repeated Ids are sent once.
                                foreach (var ta in this.OfflineStore.TagActivities.Values.GroupBy(t => t.Id).Select(g => g.First()).ToList())
                                {
                                    await this.CreateTagActivityAsync(ta).ConfigureAwait(true);
                                }
                            }
                        }
                    }

                    // Now go through sites/groups/ids and save saved 
                    foreach (var tlg in this.OfflineStore.TopLevels)
                    {
                        if (tlg.CanEdit)
                        {
                            // Only sites created offline are posted. Zero makes the server assign
                            // the Id.
                            tlg.Id = 0;

                            // Update UI for what is current operation
                            Messenger.Default.Send<StorageProgressArgs>(new StorageProgressArgs(true, "Upload site " + tlg.Name, 3, 9), MessengerTokens.StorageOperationUpdate);

                            var result = await this.CreateSiteAsync(tlg).ConfigureAwait(true);
                            // The new Id must be set before the groups below are processed,
                            // because they use it as ParentId.
                            tlg.Id = result.Value;
                        }

                        foreach (SecondLevelGroup g in tlg.Groups)
                        {
                            if (g.CanEdit)
                            {
                                g.Id = 0;

                                // Update UI for what is current operation
                                Messenger.Default.Send<StorageProgressArgs>(new StorageProgressArgs(true, "Upload group " + g.Name, 3, 9), MessengerTokens.StorageOperationUpdate);

                                // Each group points at its site's current Id, whether or not the
                                // site was just created. This is why the order is sites, then
                                // groups, then sample points.
                                g.ParentId = tlg.Id;
                                var result = await this.CreateGroupAsync(g).ConfigureAwait(true);
                                g.Id = result.Value;
                            }

                            foreach (SamplePoint sp in g.SamplePoints)
                            {
                                if (sp.CanEdit)
                                {
                                    sp.Id = 0;

                                    // Update UI for what is current operation
                                    Messenger.Default.Send<StorageProgressArgs>(new StorageProgressArgs(true, "Upload ID " + sp.Label, 3, 9), MessengerTokens.StorageOperationUpdate);

                                    // The sample point takes the parent Ids as they stand after
                                    // any sites and groups were just created above.
                                    sp.ParentTopLevelGroupId = tlg.Id;
                                    sp.ParentSecondLevelGroupId = g.Id;
                                    if (sp.CanEdit)
                                    {
                                        var result = await this.CreateSamplePointAsync(sp).ConfigureAwait(true);
                                        sp.Id = result.Value;
                                    }
                                }
                            }
                        }
                    }

                    // Mappings, exports and technicians have no parent links, so they are posted
                    // with Id reset to zero and the returned Id is not kept.
                    foreach (var cm in this.OfflineStore.CsvMaps)
                    {
                        if (cm.CanEdit)
                        {
                            // Update UI for what is current operation
                            Messenger.Default.Send<StorageProgressArgs>(new StorageProgressArgs(true, "Upload csv mapping " + cm.Name, 4, 9), MessengerTokens.StorageOperationUpdate);

                            cm.Id = 0;
                            await this.CreateCsvMappingAsync(cm).ConfigureAwait(true);
                        }
                    }

                    foreach (var rm in this.OfflineStore.ReadingsExports)
                    {
                        if (rm.CanEdit)
                        {
                            // Update UI for what is current operation
                            Messenger.Default.Send<StorageProgressArgs>(new StorageProgressArgs(true, "Upload reading export mapping " + rm.ConfigName, 5, 9), MessengerTokens.StorageOperationUpdate);

                            rm.Id = 0;
                            await this.CreateExportMappingAsync(rm).ConfigureAwait(true);
                        }
                    }

                    foreach (var t in this.OfflineStore.Technicians)
                    {
                        if (t.CanEditId == 1)
                        {
                            // Update UI for what is current operation
                            Messenger.Default.Send<StorageProgressArgs>(new StorageProgressArgs(true, "Upload technician " + t.Name, 6, 9), MessengerTokens.StorageOperationUpdate);

                            t.Id = 0;
                            await this.CreateTechnicianAsync(t).ConfigureAwait(true);
                        }
                    }

                    // The server lists are read after all sites, groups and sample points are
                    // posted, so they include the newly created entries for the route matching
                    // below.
                    var sps = await this.GetSamplePoints().ConfigureAwait(true);
                    var slgs = await this.GetGroupsAsync();
                    var tlgs = await this.GetTopLevelList();

                    foreach (var r in this.OfflineStore.Routes)
                    {
                        if (r.CanEdit)
                        {
                            foreach (var item in r.List)
                            {
                                // replace patha Ids with Ids acquired when posted to server - route na order basis
                                item.TopLevelGroup = this.OfflineStore.TLGSearch[item.TopLevelGroupId];
                                // Sites are matched by name only. If no server site has that name,
                                // FirstOrDefault gives null and reading Id throws.
                                var tlg = tlgs.FirstOrDefault(x => x.Name == item.TopLevelGroup.Name);
                                item.TopLevelGroupId = tlg.Id;
                                if (item.SecondLevelGroupId.HasValue)
                                {
                                    item.SecondLevelGroup = this.OfflineStore.SLGSearch[(item.SecondLevelGroupId.Value)];
                                    // The group match needs both the name and the site Id just
                                    // resolved, so groups with the same name under different sites
                                    // are kept apart.
                                    var slg = slgs.FirstOrDefault(x => x.Name == item.SecondLevelGroup.Name && x.ParentId == item.TopLevelGroupId);
                                    item.SecondLevelGroupId = slg.Id;
                                }

                                if (item.SamplePointId.HasValue)
                                {
                                    item.SamplePoint = this.OfflineStore.SPSearch[(item.SamplePointId.Value)];
                                    // The sample point match uses the label and the two parent Ids
                                    // already replaced above, so this must come after the site and
                                    // group lookups.
                                    var sp = sps.FirstOrDefault(x => x.Label == item.SamplePoint.Label && x.ParentSecondLevelGroupId == item.SecondLevelGroupId && x.ParentTopLevelGroupId == item.TopLevelGroupId);
                                    item.SamplePointId = sp.Id;
                                }
                            }

                            // Zero lets the server assign the route's Id.
                            r.Id = 0; // So that post does not choke on it
                            
                            // Update UI for what is current operation
                            Messenger.Default.Send<StorageProgressArgs>(new StorageProgressArgs(true, "Upload route " + r.Name, 7, 9), MessengerTokens.StorageOperationUpdate);

                            await this.CreateRouteAsync(r);
                        }
                    }

                    foreach (var gm in this.OfflineStore.GasMixes)
                    {
                        if (gm.CanEdit)
                        {
                            // Zero lets the server assign the mix Id. Gas components are not
                            // posted here.
                            gm.Id = 0; // So that post does not choke on it
                            
                            // Update UI for what is current operation
                            Messenger.Default.Send<StorageProgressArgs>(new StorageProgressArgs(true, "Upload gas mix " + gm.MixName, 8, 9), MessengerTokens.StorageOperationUpdate);

                            await this.CreateGasMixAsync(gm);
                        }
                    }
                }
                else
                {
                    Messenger.Default.Send<StorageProgressArgs>(new StorageProgressArgs(false, "Error: Local storage belongs to different user",1, 7), MessengerTokens.StorageOperationUpdate);
                    return false;
                }

                Messenger.Default.Send<StorageProgressArgs>(new StorageProgressArgs(false, "Upload complete"), MessengerTokens.StorageOperationUpdate);

                return true;
            }

            // This is reached only when VerifyStorage did not return ValidLocalStorage.
            Messenger.Default.Send<StorageProgressArgs>(new StorageProgressArgs(false, "Error:Invalid local storage",1, 7), MessengerTokens.StorageOperationUpdate);
            return false;
        }

        /// <summary>
        /// Saves the local store.
        /// </summary>
        /// <returns>True if the store was saved</returns>
        public bool SaveLocalStore()
        {
            // Any exception, including an IO failure or a serialisation error, is turned into a
            // false return rather than thrown.
            try
            {
                var folder = System.Environment.ExpandEnvironmentVariables(System.IO.Path.GetDirectoryName(OfflineFile));

                if (!System.IO.Directory.Exists(folder))
                {
                    System.IO.Directory.CreateDirectory(folder);
                }

                // Serialize to load into server 
                var jsonReadings = JsonConvert.SerializeObject(this.OfflineStore, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });

                // The hash is taken from the same string that is written to disk, so the saved
                // hash matches the file byte for byte.
                var hash = ComputeHash(jsonReadings);
                // The hash is saved to settings after the file is written. If the write throws,
                // the method returns false and the old file still matches the old hash.
                System.IO.File.WriteAllText(System.Environment.ExpandEnvironmentVariables(OfflineFile), jsonReadings);
                this.settings.StoreHash = hash;
                this.settings.Save();

                return true;

            }
            catch (Exception)
            {
                return false;
            }

            
        }

        /// <summary>
        /// Deletes the local store - clears associated properties.
        /// </summary>
        public void DeleteLocalStore()
        {
            // File.Delete does not throw when the file is missing. Clearing the hash means no
            // later file can pass verification until SaveLocalStore writes a new pair.
            System.IO.File.Delete(System.Environment.ExpandEnvironmentVariables(OfflineFile));
            this.settings.StoreHash = string.Empty;
            this.settings.Save();
        }

        /// <summary>
        /// Verifies the storage - with optional load.
        /// </summary>
        /// <param name="load">if set to <c>true</c> load readings cache.</param>
        /// <returns>The store status</returns>
        public StoreStatus VerifyStorage(bool load)
        {
            try
            {
                var file = System.Environment.ExpandEnvironmentVariables(OfflineFile);

                if (!System.IO.File.Exists(file))
                {
                    // A missing file is reported separately from a file that fails the hash check.
                    return StoreStatus.NoLocalStorage;
                }

                // Load local store
                using (System.IO.TextReader reader = new System.IO.StreamReader(file))
                {
                    // The whole file is read into one string because the same text is both hashed
                    // and then deserialised.
                    var json = reader.ReadToEnd();
                    var hash = this.ComputeHash(json);
                    // The file is only accepted when its hash equals the one saved in settings by
                    // SaveLocalStore. The settings and the store file must therefore always be
                    // written as a pair. An empty StoreHash, as left by DeleteLocalStore, never
                    // matches a computed hash.
                    if (!string.Equals(this.settings.StoreHash, hash))
                    {
                        return StoreStatus.InvalidLocalStorage;
                    }

                    // File hash checks out load it
                    if (load)
                    {
                        // Deserialisation happens only after the hash check passes, so a store
                        // that fails the check is never loaded into OfflineStore.
                        return this.LoadStorage(json);
                    }
                    else
                    {
                        return StoreStatus.ValidLocalStorage;
                    }
                }
            }
            catch (Exception)
            {
                // Any read or parse failure, including one thrown by LoadStorage, is reported as
                // LoadError.
                return StoreStatus.LoadError;
            }
        }
        #endregion

        #region Data jobs: the loads, saves and deletes the editors ask for by message

        /// <summary>
        /// The sites tree the main window shows, handed on when it is loaded.
        /// </summary>
        private TopLevelGroupModelList sites;

        /// <summary>
        /// Registers for the messages by which the site, group, ID and CSV editors ask for their
        /// data to be loaded, saved or deleted; each is answered through the service.
        /// </summary>
        private void RegisterDataJobs()
        {
            Messenger.Default.Register<NewSitesAndGroupListAvailable>(this, m => this.sites = m.Sender as TopLevelGroupModelList);
            Messenger.Default.Register<NotificationMessage<TopLevelGroupModel>>(this, MessengerTokens.NewLevelConfirmed, async m => await this.SaveSiteAsync(m.Content));
            Messenger.Default.Register<NotificationMessage<TopLevelGroupModel>>(this, MessengerTokens.UpdateConfirmed, async m => await this.SaveSiteAsync(m.Content));
            Messenger.Default.Register<bool>(this, MessengerTokens.DeleteTLGConfirmed, async ok => await this.OnDeleteSiteConfirmed(ok));
            Messenger.Default.Register<SaveChanges<SecondLevelGroupModel>>(this, async m => await this.SaveGroupAsync(m.ObjectToSave));
            Messenger.Default.Register<bool>(this, MessengerTokens.DeleteSLGConfirmed, async ok => await this.OnDeleteGroupConfirmed(ok));
            Messenger.Default.Register<(int, List<SamplePoint>)>(this, MessengerTokens.DeleteSPSelectedDB, async i => await this.DeleteSamplePointsAsync(i.Item2));
            Messenger.Default.Register<SecondLevelGroupRefreshRequestMessage>(this, async m => await this.LoadGroupSamplePointsAsync(m.Id));
            Messenger.Default.Register<(CsvMapping, bool)>(this, MessengerTokens.SaveCsvMappingToDB, async i => await this.SaveCsvMappingAsync(i.Item1, i.Item2));
            Messenger.Default.Register<CsvMapping>(this, MessengerTokens.DeleteCsvMappingFromDBConfirmed, async m => await this.OnDeleteCsvMappingConfirmed(m));
            Messenger.Default.Register<List<SamplePoint>>(this, MessengerTokens.ImportSPFromCsvComplete, async l => await this.ImportSamplePointsAsync(l, new Progress<string>()));
        }

        /// <summary>
        /// Saves a site with its questions: creates it when new, taking the service's Id, else
        /// updates it. A refusal is shown on the selected site's editor.
        /// </summary>
        /// <param name="site">The site.</param>
        /// <returns>The service's answer.</returns>
        public async Task<RequestResult> SaveSiteAsync(TopLevelGroupModel site)
        {
            var tlg = site.GetTopLevelGroup();
            var result = tlg.Id == 0 ? await this.CreateSiteAsync(tlg).ConfigureAwait(true) : await this.UpdateSiteAsync(tlg).ConfigureAwait(true);
            if (result.Value < 0)
            {
                Messenger.Default.Send(result.Message, MessengerTokens.DBErrorMessage);
                return result;
            }

            if (tlg.Id == 0)
            {
                tlg.Id = result.Value;
            }

            site.IsDirty = false;
            return result;
        }

        /// <summary>
        /// Deletes the site asked about, the selected one; an unsaved one (Id 0) only leaves the tree.
        /// </summary>
        private async Task OnDeleteSiteConfirmed(bool confirmed)
        {
            var site = this.sites?.FirstOrDefault(s => s.IsSelected) ?? this.sites?.FirstOrDefault(s => s.Id == 0);
            if (!confirmed || site == null)
            {
                return;
            }

            var result = site.Id == 0 ? new RequestResult() : await this.DeleteSiteAsync(site.Id).ConfigureAwait(true);
            if (result.Value < 0)
            {
                Messenger.Default.Send(result.Message, MessengerTokens.DBErrorMessage);
                return;
            }

            this.sites.Remove(site);
        }

        /// <summary>
        /// Saves a group and then its new and changed IDs; the group hears the outcome.
        /// </summary>
        /// <param name="group">The group.</param>
        /// <returns>A task.</returns>
        public async Task SaveGroupAsync(SecondLevelGroupModel group)
        {
            var result = await this.SaveGroupAsync(group.Slg).ConfigureAwait(true);
            bool saved = result.Value >= 0;
            if (saved)
            {
                group.SamplePoints.SetGroups(group.ParentId, group.Id);
                saved = await this.SaveSamplePointsAsync(group.SamplePoints).ConfigureAwait(true);
            }

            Messenger.Default.Send(new SaveChangesResult<SecondLevelGroupModel>(group, result.Value, saved ? SaveResult.SavedOK : SaveResult.SaveFailed) { ResultMessage = result.Message });
        }

        /// <summary>
        /// Creates a group (the service refuses a name its site already has) or renames it; a new
        /// group takes the service's Id.
        /// </summary>
        /// <param name="group">The group, with its site as ParentId.</param>
        /// <returns>The service's answer.</returns>
        public async Task<RequestResult> SaveGroupAsync(SecondLevelGroup group)
        {
            if (group.Id != 0)
            {
                return await this.UpdateGroupAsync(group).ConfigureAwait(true);
            }

            var result = await this.CreateGroupAsync(group).ConfigureAwait(true);
            if (result.Value > 0)
            {
                group.Id = result.Value;
            }

            return result;
        }

        /// <summary>
        /// Deletes the selected group with its IDs; an unsaved one (Id 0) only leaves its site.
        /// </summary>
        private async Task OnDeleteGroupConfirmed(bool confirmed)
        {
            var group = this.sites?.SelectMany(s => s.Groups).FirstOrDefault(g => g.IsSelected);
            if (!confirmed || group == null)
            {
                return;
            }

            var result = group.Id == 0 ? new RequestResult() : await this.DeleteGroupAsync(group.ParentId, group.Id).ConfigureAwait(true);
            if (result.Value < 0)
            {
                group.SaveResultMessage = result.Message;
                return;
            }

            Messenger.Default.Send(group, MessengerTokens.DeleteSecondLevel);
        }

        /// <summary>
        /// Saves the new and changed IDs of a group, each with its place in the group as its order;
        /// a refused one is marked "not saved" on its row.
        /// </summary>
        /// <param name="points">The group's IDs.</param>
        /// <returns>True when every ID was saved.</returns>
        public async Task<bool> SaveSamplePointsAsync(SamplePointModels points)
        {
            bool saved = true;
            foreach (var row in points.Where(p => p.ToSave).ToList())
            {
                var sp = row.GetSamplePoint();
                sp.Order = points.IndexOf(row);
                sp.ParentTopLevelGroupId = points.TopId;
                sp.ParentSecondLevelGroupId = points.SecId;
                var result = row.IsNew ? await this.CreateSamplePointAsync(sp).ConfigureAwait(true) : await this.UpdateSamplePointAsync(sp).ConfigureAwait(true);
                if (result.Value < 0 || (row.IsNew && result.Value == 0))
                {
                    Messenger.Default.Send((sp.Id, sp.Label), MessengerTokens.SPNotSaved);
                    saved = false;
                    continue;
                }

                if (row.IsNew)
                {
                    row.SetNewId(result.Value);
                }

                Messenger.Default.Send(sp.Id, MessengerTokens.BackUpSP);
            }

            return saved;
        }

        /// <summary>
        /// Deletes stored IDs (those a group has removed from its rows).
        /// </summary>
        /// <param name="samplePoints">The IDs.</param>
        /// <returns>The labels of those the service did not delete.</returns>
        public async Task<List<string>> DeleteSamplePointsAsync(List<SamplePoint> samplePoints)
        {
            var failed = new List<string>();
            foreach (var sp in samplePoints)
            {
                var result = await this.DeleteSamplePointAsync(sp.Id).ConfigureAwait(true);
                if (result.Value < 0)
                {
                    failed.Add(sp.Label);
                    Messenger.Default.Send(result.Message, MessengerTokens.DBErrorMessage);
                }
            }

            return failed;
        }

        /// <summary>
        /// Loads a group's IDs from the service and hands them to the group (and the other
        /// screens that asked). A shown group without unsaved rows is emptied first, so it
        /// takes the IDs again.
        /// </summary>
        /// <param name="groupId">The group's Id.</param>
        /// <returns>A task.</returns>
        public async Task LoadGroupSamplePointsAsync(int groupId)
        {
            var points = await this.GetSamplePointsForGroupAsync(groupId).ConfigureAwait(true) ?? new SamplePointCollection();
            var group = this.sites?.FindSecondLevelGroupModel(groupId);
            if (group != null && group.SPLoaded && !group.IsDirtySecondLevelAndSamplePoints)
            {
                group.ClearSamplePoints();
            }

            Messenger.Default.Send((points, groupId), MessengerTokens.LoadSPForGroupComplete);
        }

        /// <summary>
        /// Saves a CSV template, new or changed; the import dialog hears its Id.
        /// </summary>
        /// <param name="mapping">The template.</param>
        /// <param name="isNew">Whether it is new.</param>
        /// <returns>The service's answer.</returns>
        public async Task<RequestResult> SaveCsvMappingAsync(CsvMapping mapping, bool isNew)
        {
            var result = isNew ? await this.CreateCsvMappingAsync(mapping).ConfigureAwait(true) : await this.UpdateCsvMappingAsync(mapping).ConfigureAwait(true);
            Messenger.Default.Send((isNew || result.Value < 0 ? result.Value : mapping.Id, isNew), MessengerTokens.SaveCsvMappingToDbComplete);
            return result;
        }

        /// <summary>
        /// Deletes a CSV template; the import dialog hears its Id, or the service's refusal.
        /// </summary>
        private async Task OnDeleteCsvMappingConfirmed(CsvMapping mapping)
        {
            var result = await this.DeleteCsvMappingAsync(mapping).ConfigureAwait(true);
            Messenger.Default.Send(result.Value < 0 ? result.Value : mapping.Id, MessengerTokens.DeleteCsvMappingFromDbComplete);
        }

        /// <summary>
        /// Imports IDs read from a CSV file into their group: those out of the site's ID format
        /// and those the site already has are left out, the rest created; the group then reloads.
        /// </summary>
        /// <param name="samplePoints">The IDs, with their site and group.</param>
        /// <param name="progress">Told each ID imported.</param>
        /// <returns>A task.</returns>
        public async Task ImportSamplePointsAsync(List<SamplePoint> samplePoints, IProgress<string> progress)
        {
            var importer = new SamplePointImporter(this);
            importer.Initialise(samplePoints);
            var format = this.sites?.FindById(samplePoints.FirstOrDefault()?.ParentTopLevelGroupId ?? 0)?.IdFormat;
            if (!string.IsNullOrEmpty(format))
            {
                importer.RemoveIdsNotMatchingIdFormat(format);
            }

            importer.Remove(await importer.GetPotentialDuplicatesAsync().ConfigureAwait(true));
            await importer.ImportAsync(progress).ConfigureAwait(true);
        }

        #endregion

        #region private member functions
        /// <summary>
        /// Loads the storage from file.
        /// </summary>
        /// <param name="file">The file.</param>
        /// <returns>The store status - invalid if error</returns>
        private StoreStatus LoadStorage(string json)
        {
            // Text that deserialises to null, such as an empty file, is reported as LoadError
            // instead of valid storage.
            this.OfflineStore = JsonConvert.DeserializeObject<LocalStore>(json, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
            if (this.OfflineStore == null)
            {
                return StoreStatus.LoadError;
            }

            foreach (TopLevelGroup tlg in this.OfflineStore.TopLevels)
            {
                try
                {
                    // Top levels named "(--)" are left out of all three search indexes, together
                    // with their groups and sample points.
                    if (tlg.Name == "(--)")
                    {
                        continue;
                    }

                    // Dictionary.Add throws on a duplicate Id. The catch below then skips the rest
                    // of this top level, while the other top levels are still indexed.
                    this.OfflineStore.TLGSearch.Add(tlg.Id, tlg);
                    foreach (SecondLevelGroup slg in tlg.Groups)
                    {
                        this.OfflineStore.SLGSearch.Add(slg.Id, slg);

                        if (slg.SamplePoints == null)
                        {
                            // A group saved without a sample point collection gets an empty one,
                            // so the loop below and later code can enumerate it.
                            slg.SamplePoints = new SamplePointCollection(); // Should not happen but deal with data where no id yet 
                        }

                        foreach (SamplePoint sp in slg.SamplePoints)
                        {
                            this.OfflineStore.SPSearch.Add(sp.Id, sp);
                        }
                    }
                }
                catch (Exception)
                {
                    // Ignore and go on innoring ureadable data
                }
            }

            // Valid is returned even if some top levels could not be indexed inside the loop.
            return StoreStatus.ValidLocalStorage; 
        }

        /// <summary>
        /// Computes the hash of the text with the salt appended.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <returns>Hash of text with salt</returns>
        private string ComputeHash(string text)
        {
            // The text is hashed exactly as given. Any change to the file, even whitespace or line
            // endings, gives a different hash, and verification then reports InvalidLocalStorage.
            byte[] textBytes = Encoding.UTF8.GetBytes(text);
            var textWithSaltBytes = new byte[textBytes.Length + this.salt.Length];
            for (int i = 0; i < textBytes.Length; i++)
            {
                textWithSaltBytes[i] = textBytes[i];
            }

            for (int i = 0; i < this.salt.Length; i++)
            {
                textWithSaltBytes[textBytes.Length + i] = this.salt[i];
            }

            using (var hash = SHA256.Create())
            {
                // The stored hash is SHA-256 over the UTF-8 text followed by the salt bytes,
                // Base64 encoded. A 32-byte digest always gives a 44-character string, which is
                // the form kept in settings.StoreHash.
                return Convert.ToBase64String(hash.ComputeHash(textWithSaltBytes));
            }
        }
        #endregion
    }
}
