/*
 * Tests that the client saves its offline store to disk and refuses it once it is edited, deleted
 * or cannot be rewritten. The constructor points APPDATA at a new temporary folder, so each test's
 * settings and store files are kept apart, and Dispose deletes that folder. SavedStore builds a
 * tree of one site, one group and one sample point labelled ID1, saves it and returns the service.
 * A test can then alter the file, delete it or lock it, and a fresh service reads it back.
 */
using OBLAVIK.Melletor.GasAnalyserManager.Client;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Models;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using OBLAVIK.Melletor.GasAnalyserManager.Service.Client;
using System;
using System.IO;
using Xunit;

namespace Client.Tests
{
    /// <summary>
    /// The client's settings and offline store, kept under %APPDATA%/OBLAVIK/GAM2 (here a
    /// folder of the test's own).
    /// </summary>
    public class OfflineStoreTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no dashes, so each test instance gets a folder
        /// name of its own.
        /// </summary>
        private readonly string appData = Path.Combine(Path.GetTempPath(), "client-tests-" + Guid.NewGuid().ToString("N"));

        public OfflineStoreTests()
        {
            // Set before any Settings.Load or service is created, because the tests look for the
            // store under appData/OBLAVIK/GAM2.
            Environment.SetEnvironmentVariable("APPDATA", appData);
        }

        public void Dispose()
        {
            if (Directory.Exists(appData)) Directory.Delete(appData, true);
        }

        private static GasAnalyserManagerService SavedStore(Settings settings)
        {
            // The service is given an empty LocalStore so that the tree can be added to TopLevels
            // directly.
            var gam = new GasAnalyserManagerService(settings) { OfflineStore = new LocalStore() };
            var site = new TopLevelGroup { Id = 1, Name = "Site", Groups = new SecondLevelGroupList() };
            var group = new SecondLevelGroup { Id = 2, ParentId = 1, Name = "Group", SamplePoints = new SamplePointCollection() };
            group.SamplePoints.Add(new SamplePoint { Id = 3, Label = "ID1", ParentTopLevelGroupId = 1, ParentSecondLevelGroupId = 2 });
            site.Groups.Add(group);
            gam.OfflineStore.TopLevels.Add(site);
            // If the save fails, the test fails here during setup rather than at a later, less
            // clear check.
            Assert.True(gam.SaveLocalStore());
            return gam;
        }

        [Fact]
        public void AnEditedOrDeletedStoreIsRefused()
        {
            var settings = Settings.Load();
            var gam = SavedStore(settings);
            var file = Path.Combine(appData, "OBLAVIK", "GAM2", "OfflineStore.json");
            // The label is changed in the JSON without going through the service, so the file no
            // longer matches what was saved.
            File.WriteAllText(file, File.ReadAllText(file).Replace("ID1", "ID2"));

            var offline = new GasAnalyserManagerService(Settings.Load());
            Assert.Equal(StoreStatus.InvalidLocalStorage, offline.GoOffline());
            Assert.False(offline.OfflineMode);

            // Once the file is deleted, verification reports that there is no store, not an
            // invalid one.
            gam.DeleteLocalStore();
            Assert.Equal(StoreStatus.NoLocalStorage, new GasAnalyserManagerService(Settings.Load()).VerifyStorage(false));
        }

        [Fact]
        public void AStoreThatCannotBeWrittenKeepsTheOldOneValid()
        {
            var gam = SavedStore(Settings.Load());
            // FileShare.None holds the file exclusively, so SaveLocalStore cannot write to it
            // while this stream is open.
            using (new FileStream(Path.Combine(appData, "OBLAVIK", "GAM2", "OfflineStore.json"), FileMode.Open, FileAccess.Read, FileShare.None))
            {
                gam.OfflineStore.TopLevels[0].Name = "Renamed";
                Assert.False(gam.SaveLocalStore());
            }

            // The failed save left the earlier file in place, and that file still verifies.
            Assert.Equal(StoreStatus.ValidLocalStorage, new GasAnalyserManagerService(Settings.Load()).VerifyStorage(false));
        }
    }
}
