/*
 * Tests the client against the in-process service. A signed-in administrator creates a site, a
 * group and a sample point online and downloads the local store. A new service object then goes
 * offline and must find the same user, site and point in that store. A point created offline shows
 * up only offline, and a sync under an unknown GUID is refused. A second test checks that the
 * sample point importer drops labels that do not fit a pattern. Each test instance sets APPDATA to
 * its own temporary folder, and Dispose deletes it.
 */
using OBLAVIK.Melletor.GasAnalyserManager.Client;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Models;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using Service.Tests;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Client.Tests
{
    /// <summary>
    /// "Download to storage" from the service (003 in process), then going offline with it.
    /// </summary>
    [Collection("Service")]
    public class DownloadStoreTests : IDisposable
    {
        private readonly ServiceFixture service;
        /// <summary>
        /// The "N" format writes the GUID as 32 hex digits without hyphens, so each test instance
        /// gets its own folder name.
        /// </summary>
        private readonly string appData = Path.Combine(Path.GetTempPath(), "client-tests-" + Guid.NewGuid().ToString("N"));

        public DownloadStoreTests(ServiceFixture service)
        {
            this.service = service;
            // xUnit builds a new instance for every test, so each test sets its own folder. The
            // variable is process-wide, and the assembly-level attribute above stops tests from
            // running in parallel, so two tests never use it at once.
            Environment.SetEnvironmentVariable("APPDATA", appData);
        }

        public void Dispose()
        {
            // The folder may never have been created if the test wrote nothing. The recursive
            // delete also removes any files stored in it.
            if (Directory.Exists(appData)) Directory.Delete(appData, true);
        }

        /// <summary>GasAnalyserManagerService on the test server's HTTP client.</summary>
        internal class InProcessService : GasAnalyserManagerService
        {
            public InProcessService(Settings settings, System.Net.Http.HttpClient http) : base(settings)
            {
                // Replaces the base class's client field with the test server's HttpClient, so
                // every request the base class sends goes to the in-process service.
                this.client = http;
            }
        }

        private async Task<(InProcessService, string)> SignedInAsync()
        {
            // Six hex characters from a fresh GUID keep the login apart from those of other tests
            // that share the same service fixture.
            var login = "offline" + Guid.NewGuid().ToString("N").Substring(0, 6);
            Assert.True((await service.RegisterAsync(login, "offline-password", ServiceFixture.AdministratorsGroup)).Result);
            var gam = new InProcessService(Settings.Load(), service.Client());
            // A positive Value is taken to mean the token was issued.
            Assert.True((await gam.GetTokenAsync(login, "offline-password")).Value > 0);
            return (gam, login);
        }

        [Fact]
        public async Task TheDownloadedStoreHoldsTheSitesAndGoesOffline()
        {
            var (gam, login) = await SignedInAsync();
            var site = await gam.CreateSiteAsync(new TopLevelGroup { Name = "Site " + login });
            var group = await gam.CreateGroupAsync(new SecondLevelGroup { Name = "Group", ParentId = site.Value });
            Assert.True((await gam.CreateSamplePointAsync(new SamplePoint { Label = "SP1", ParentTopLevelGroupId = site.Value, ParentSecondLevelGroupId = group.Value })).Value > 0);

            // The offline service below is built fresh, so it can only see what this call stored.
            await gam.DownloadLocalStore();

            var offline = new GasAnalyserManagerService(Settings.Load());
            Assert.Equal(StoreStatus.ValidLocalStorage, offline.GoOffline());
            // Stopped right after going offline so that the timer does not fire during the rest of
            // the test.
            offline.SaveTimer.Stop();
            Assert.True(offline.OfflineMode);
            Assert.Equal(login, offline.OfflineStore.User.LoginName);
            Assert.Contains(offline.OfflineStore.SPSearch.Values, sp => sp.Label == "SP1" && sp.ParentSecondLevelGroupId == group.Value);
            Assert.Equal("Site " + login, offline.OfflineStore.TLGSearch[site.Value].Name);
            // What is made offline goes into the store, marked for upload, and not to the service.
            var made = await offline.CreateSamplePointAsync(new SamplePoint { Label = "SP2", ParentTopLevelGroupId = site.Value, ParentSecondLevelGroupId = group.Value });
            // Looks up the new point by the id the offline create returned. Single fails if that
            // id is missing or appears twice.
            Assert.True((await offline.GetSamplePointsForGroupAsync(group.Value)).Single(sp => sp.Id == made.Value).CanEdit);
            Assert.DoesNotContain(await gam.GetSamplePointsForGroupAsync(group.Value), sp => sp.Label == "SP2");

            // Another user's store is not synchronised.
            Assert.False(await gam.SyncOfflineToDB(Guid.NewGuid(), "PC"));
        }

        [Fact]
        public void ImportedIdsOutOfTheSiteFormatAreLeftOut()
        {
            var importer = new SamplePointImporter(null);
            importer.Initialise(new[] { "OLD1", "NEW1", "bad id" }.Select(l => new SamplePoint { Label = l }).ToList());
            // Of the three labels, only "bad id" has no capital letter or digit, so it is the one
            // item removed. That leaves two.
            Assert.Equal("bad id", importer.RemoveIdsNotMatchingIdFormat("[A-Z0-9]+").Single().Label);
            Assert.Equal(2, importer.Count());
        }
    }
}
