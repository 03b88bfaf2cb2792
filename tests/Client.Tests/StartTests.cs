using GalaSoft.MvvmLight.Messaging;
using OBLAVIK.Melletor.GasAnalyserManager.Client;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Models;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Services;
using OBLAVIK.Melletor.GasAnalyserManager.Client.ViewModels;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using Service.Tests;
using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace Client.Tests
{
    /// <summary>
    /// The client's start as App joins it (003 in process): the main window's view model, told of
    /// the server connection, has the users view model sign the remembered user in, which asks for
    /// the sites with the user's configuration (LoadTree).
    /// </summary>
    [Collection("Service")]
    public class StartTests : IDisposable
    {
        private readonly ServiceFixture service;
        private readonly string appData = Path.Combine(Path.GetTempPath(), "client-tests-" + Guid.NewGuid().ToString("N"));
        private readonly TaskCompletionSource<LevelConfig> loadTree = new TaskCompletionSource<LevelConfig>();
        private readonly System.Collections.Generic.List<object> started = new System.Collections.Generic.List<object>();

        public StartTests(ServiceFixture service)
        {
            this.service = service;
            Environment.SetEnvironmentVariable("APPDATA", appData);
            // No receiver of an earlier test hears this one's messages.
            Messenger.Reset();
            Messenger.Default.Register<LevelConfig>(this, MessengerTokens.LoadTree, c => loadTree.TrySetResult(c));
        }

        public void Dispose()
        {
            Messenger.Default.Unregister(this);
            // The view models of this test hear no later test's messages.
            started.ForEach(Messenger.Default.Unregister);
            if (Directory.Exists(appData)) Directory.Delete(appData, true);
        }

        private async Task<DownloadStoreTests.InProcessService> AdministratorAsync()
        {
            var login = "start" + Guid.NewGuid().ToString("N").Substring(0, 6);
            Assert.True((await service.RegisterAsync(login, "start-password", ServiceFixture.AdministratorsGroup)).Result);
            var gam = new DownloadStoreTests.InProcessService(Settings.Load(), service.Client());
            Assert.True((await gam.GetTokenAsync(login, "start-password")).Value > 0);
            return gam;
        }

        /// <summary>
        /// The main window's view model as the Locator gives it, the server connection made after a
        /// garbage collection (the messenger holds its handlers weakly); returns LoadTree's config
        /// once the tree's load has ended.
        /// </summary>
        private async Task<(LevelConfig, CurrentUserService)> StartAsync(GasAnalyserManagerService gam)
        {
            var currentUser = new CurrentUserService(gam);
            var users = new UsersDialogViewModel(gam, currentUser);
            var main = new MainWindowViewModel(gam, Settings.Load(), currentUser, null, users);
            started.AddRange(new object[] { main, users });
            // The tree's load that LoadTree starts ends before the test does, so the sites list it
            // sends as it ends (NewSitesAndGroupListAvailable) reaches no later test's screens.
            var treeLoaded = new TaskCompletionSource<bool>();
            main.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(main.IsLoadingConfig) && !main.IsLoadingConfig) treeLoaded.TrySetResult(true); };
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Messenger.Default.Send("", MessengerTokens.ServerConnectionChanged);
            var config = await loadTree.Task.WaitAsync(TimeSpan.FromSeconds(30));
            await treeLoaded.Task.WaitAsync(TimeSpan.FromSeconds(30));
            GC.KeepAlive(main);
            return (config, currentUser);
        }

        [Fact]
        public async Task AfterTheServerConnectionTheUserIsSignedInAndTheSitesAsked()
        {
            var gam = await AdministratorAsync();
            var (config, currentUser) = await StartAsync(gam);

            Assert.Equal((await gam.GetCurrentUser()).LoginName, currentUser.User.LoginName);
            Assert.NotNull(config.Settings.TopLevelGroupName);
            Assert.NotNull(config.NoIDSP);
        }

        [Fact]
        public async Task TheSignedInUsersPermissionsReachTheEditors()
        {
            var site = new TopLevelGroupModel(new TopLevelGroup { Name = "Site", Groups = new SecondLevelGroupList() }, new LevelConfig { NoIDSP = new SamplePoint() });
            Assert.False(site.CanEdit);

            await StartAsync(await AdministratorAsync());

            Assert.True(site.CanEdit);
        }

        [Fact]
        public async Task AnAdministratorOfflineIsSignedInFromTheStore()
        {
            var online = await AdministratorAsync();
            await online.DownloadLocalStore();
            var gam = new GasAnalyserManagerService(Settings.Load());
            Assert.Equal(StoreStatus.ValidLocalStorage, gam.GoOffline());
            gam.SaveTimer.Stop();

            var (config, currentUser) = await StartAsync(gam);

            Assert.True(currentUser.CanSeeUsers);
            Assert.Equal(gam.OfflineStore.User.LoginName, currentUser.User.LoginName);
            Assert.NotNull(config.Settings);
        }
    }
}
