/*
 * Runs the client's data jobs end to end against the in-process service fixture, mostly through
 * GasAnalyserManagerService calls and the view models that use it. Each test starts from
 * SignedInAsync, which resets the messenger, registers a fresh uniquely named administrator and
 * builds a LevelConfig from the service's answers. View models talk through Messenger.Default
 * tokens, so tests register a receiver before sending and then wait on a TaskCompletionSource or a
 * bounded polling loop, since replies can come on other threads. TreeAsync and MainWindowAsync
 * build the main window's tree and replace App.ServiceProvider, which later code resolves from.
 */
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using OBLAVIK.Melletor.GasAnalyserManager.Client;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Models;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Services;
using OBLAVIK.Melletor.GasAnalyserManager.Client.ViewModels;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using Service.Tests;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Client.Tests
{
    /// <summary>
    /// The client's data jobs (sites, groups, IDs, technicians, routes, gas mixes, CSV templates)
    /// through 011's models and GasAnalyserManagerService, against the service in process.
    /// </summary>
    [Collection("Service")]
    public class DataJobsTests
    {
        /// <summary>
        /// Shared by every test in the "Service" collection; xUnit runs a collection's tests one at
        /// a time, so the static messenger and App.ServiceProvider are not changed by two of these
        /// tests at once.
        /// </summary>
        private readonly ServiceFixture service;

        public DataJobsTests(ServiceFixture service)
        {
            this.service = service;
        }

        /// <summary>A signed-in client (its message receivers alone on the messenger) and the configuration sign-in gives.</summary>
        private async Task<(GasAnalyserManagerService, LevelConfig, string)> SignedInAsync()
        {
            // Drops every receiver earlier tests left on Messenger.Default, so an earlier test's
            // view models cannot answer this test's messages.
            Messenger.Reset();
            // Six hex characters of a new GUID make a login such as "data3f9a1c"; tests reuse it
            // in site, route and mix names so that their Single lookups never match rows other
            // tests stored.
            var login = "data" + Guid.NewGuid().ToString("N").Substring(0, 6);
            Assert.True((await service.RegisterAsync(login, "data-password", ServiceFixture.AdministratorsGroup)).Result);
            var gam = new DownloadStoreTests.InProcessService(Settings.Load(), service.Client());
            // A positive Value is what the tests count as a signed-in token; every later call on
            // gam runs as this user.
            Assert.True((await gam.GetTokenAsync(login, "data-password")).Value > 0);
            // Fetched once and shared by the config and the sample point profile model, so both
            // work from the same phrases.
            var phrases = await gam.GetPhrasesAsync(9, 0);
            // User settings take the first entry the service returns; SPP wraps the first profile
            // of the list, or null when the list is empty.
            var config = new LevelConfig
            {
                Phrases = phrases,
                UserSettings = (await gam.GetUserSettingsAsync()).First(),
                Channels = await gam.GetChannelsAsync(),
                SPP = new SamplePointProfileModel((await gam.GetSamplePointProfilesListAsync(1)).FirstOrDefault(), phrases),
                Settings = await gam.GetAppConfigAsync(),
                NoIDSP = await gam.GetNOIDSamplePoint()
            };
            // The login goes back with the client so callers can build names unique to this test.
            return (gam, config, login);
        }

        [Fact]
        public async Task ASiteIsSavedWithItsQuestionThenUpdated()
        {
            var (gam, config, login) = await SignedInAsync();
            var site = new TopLevelGroupModel(new TopLevelGroup { Name = "Site " + login }, config);
            site.Questions.Add(new AlphanumericQuestion { Prompt = "Weather?" }, false);

            // The first save is an insert: it must give the model a positive Id and clear IsDirty,
            // which is what turns the second save into an update.
            Assert.True((await gam.SaveSiteAsync(site)).Value > 0);
            Assert.True(site.Id > 0);
            Assert.False(site.IsDirty);
            site.Address = "1 Field Road";
            Assert.True((await gam.SaveSiteAsync(site)).Value > 0);

            // Read back from the service rather than trusting the model, so both the changed
            // address and the question saved with the site are checked as stored.
            var stored = (await gam.GetSitesAsync()).Single(s => s.Id == site.Id);
            Assert.Equal("1 Field Road", stored.Address);
            Assert.Equal("Weather?", stored.Questions.Single().Prompt);
        }

        [Fact]
        public async Task AGroupIsCreatedRenamedAndADuplicateNameRefused()
        {
            var (gam, _, login) = await SignedInAsync();
            var site = await gam.CreateSiteAsync(new TopLevelGroup { Name = "Groups " + login });
            var group = new SecondLevelGroup { Name = "North", ParentId = site.Value };

            Assert.True((await gam.SaveGroupAsync(group)).Value > 0);
            // Differs from "North" only in case; the test expects the service to refuse it with
            // Value -1 and an "already exists" message.
            var duplicate = await gam.SaveGroupAsync(new SecondLevelGroup { Name = "north", ParentId = site.Value });
            Assert.Equal(-1, duplicate.Value);
            Assert.Contains("already exists", duplicate.Message);

            // The same object, which now holds its Id, is renamed, so the save must update it; a
            // second group would make the Single lookup below throw.
            group.Name = "South";
            Assert.True((await gam.SaveGroupAsync(group)).Value > 0);
            Assert.Equal("South", (await gam.GetSitesAsync()).Single(s => s.Id == site.Value).Groups.Single().Name);
        }

        [Fact]
        public async Task IdsLoadInTheirOrderAndAreDeleted()
        {
            var (gam, _, login) = await SignedInAsync();
            var site = await gam.CreateSiteAsync(new TopLevelGroup { Name = "IDs " + login });
            var group = await gam.CreateGroupAsync(new SecondLevelGroup { Name = "Group", ParentId = site.Value });
            // Orders run opposite to creation (ID1 gets 1, ID2 gets 0), so the list must come back
            // sorted by Order, ID2 first, not in insert order.
            foreach (var (label, order) in new[] { ("ID1", 1), ("ID2", 0) })
            {
                Assert.True((await gam.CreateSamplePointAsync(new SamplePoint { Label = label, Order = order, ParentTopLevelGroupId = site.Value, ParentSecondLevelGroupId = group.Value })).Value > 0);
            }

            // A screen asks for the group's IDs and hears them.
            var loaded = new TaskCompletionSource<(SamplePointCollection, int)>();
            // Registered before the request is sent so a quick reply cannot be missed.
            Messenger.Default.Register<(SamplePointCollection, int)>(this, MessengerTokens.LoadSPForGroupComplete, i => loaded.TrySetResult(i));
            Messenger.Default.Send(new SecondLevelGroupRefreshRequestMessage(group.Value, false, false));
            // A ten-second limit turns a lost reply into a failure rather than a test that hangs.
            var (points, groupId) = await loaded.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal(group.Value, groupId);
            Assert.Equal(new[] { "ID2", "ID1" }, points.Select(p => p.Label));

            // The test takes an empty result as the sign that every ID in the list was deleted.
            Assert.Empty(await gam.DeleteSamplePointsAsync(points.Where(p => p.Label == "ID1").ToList()));
            Assert.Equal("ID2", (await gam.GetSamplePointsForGroupAsync(group.Value)).Single().Label);
        }

        /// <summary>The main window's view model, which App's container gives with the service.</summary>
        internal static async Task<MainWindowViewModel> MainWindowAsync(GasAnalyserManagerService gam)
        {
            // The current user is fetched first so the view model sees the signed-in account and
            // its role from the start.
            var main = new MainWindowViewModel(gam, Settings.Load(), new CurrentUserService(gam) { User = await gam.GetCurrentUser() }, null, null);
            // Code that resolves from App's container now gets this main window view model and
            // this service; each call replaces the provider a previous test set.
            App.ServiceProvider = new Microsoft.Extensions.DependencyInjection.ServiceCollection().AddSingleton(main).AddSingleton(gam).BuildServiceProvider();
            return main;
        }

        /// <summary>
        /// The main window's sites tree loaded (LoadTree) with a stored site whose group holds ID1 and
        /// ID2, that group selected as the sites tab selects it (SitesView.OnSelectedItemChanged: the
        /// site's labels cached, the group's IDs loaded).
        /// </summary>
        private async Task<(MainWindowViewModel, SecondLevelGroupModel)> TreeAsync(GasAnalyserManagerService gam, LevelConfig config, string login)
        {
            var stored = await gam.CreateSiteAsync(new TopLevelGroup { Name = "Tree " + login });
            var group = await gam.CreateGroupAsync(new SecondLevelGroup { Name = "Group", ParentId = stored.Value });
            // Orders here follow creation (ID1 0, ID2 1), so the loaded group must show ID1 then
            // ID2.
            foreach (var (label, order) in new[] { ("ID1", 0), ("ID2", 1) })
            {
                await gam.CreateSamplePointAsync(new SamplePoint { Label = label, Order = order, ParentTopLevelGroupId = stored.Value, ParentSecondLevelGroupId = group.Value });
            }
            var main = await MainWindowAsync(gam);
            // Loading the tree is started by message; main.IsLoadingConfig then reports when it is
            // done.
            Messenger.Default.Send(config, MessengerTokens.LoadTree);
            // Up to 300 waits of 100 ms, about 30 seconds, for the load to finish.
            for (int i = 0; i < 300 && main.IsLoadingConfig; i++) await Task.Delay(100);
            var model = main.TopLevelGroups.FindSecondLevelGroupModel(group.Value);
            var site = main.TopLevelGroups.Single(s => s.Id == model.ParentId);
            // Selection set as the sites tab sets it, then the tree change and the group's refresh
            // are sent so the site's label cache and the group's IDs load.
            main.CurrentTreeItem = model;
            model.IsSelected = true;
            Messenger.Default.Send(model.ParentId, MessengerTokens.TreeElementChanged);
            Messenger.Default.Send(new SecondLevelGroupRefreshRequestMessage(model.Id, false, false));
            // Polls up to ten seconds until the group's IDs are loaded and the site has cached
            // labels for each of its groups, since edits are checked against that cache.
            for (int i = 0; i < 100 && !(model.SPLoaded && site.LabelsCash?.Count == site.Groups.Count); i++) await Task.Delay(100);
            Assert.Equal(new[] { "ID1", "ID2" }, model.SamplePoints.Select(p => p.Label));
            return (main, model);
        }

        [Fact]
        public async Task SaveConfigSavesAnEditedId()
        {
            var (gam, config, login) = await SignedInAsync();
            // The user's GPS setting "All" (a new user's "Manual" holds an ID invalid until an instrument with GPS is connected).
            config.UserSettings.GPSLocation = "All";
            var (main, group) = await TreeAsync(gam, config, login);
            // RunContinuationsAsynchronously keeps the test's continuation off the thread that
            // sends the save result.
            var saved = new TaskCompletionSource<SaveChangesResult<SecondLevelGroupModel>>(TaskCreationOptions.RunContinuationsAsynchronously);
            Messenger.Default.Register<SaveChangesResult<SecondLevelGroupModel>>(this, r => saved.TrySetResult(r));

            // A label typed back to the saved one is the label the ID holds again.
            group.SamplePoints.Last().Label = "ID8";
            group.SamplePoints.Last().Label = "ID2";
            Assert.Equal("ID2", group.SamplePoints.Last().GetSamplePoint().Label);
            // The first ID is then given a new label, so exactly one changed ID reaches the save.
            group.SamplePoints.First().Label = "ID9";
            main.ForceConfigSaveCommand.Execute(null);

            Assert.Equal(SaveResult.SavedOK, (await saved.Task.WaitAsync(TimeSpan.FromSeconds(10))).Result);
            // Sorted by label, so the check does not depend on the order the service returns them.
            Assert.Equal(new[] { "ID2", "ID9" }, (await gam.GetSamplePointsForGroupAsync(group.Id)).Select(p => p.Label).OrderBy(l => l));
        }

        [Fact]
        public async Task AGroupRenamedThenRevertedIsNoDuplicateOfItself()
        {
            var (gam, config, login) = await SignedInAsync();
            var (_, group) = await TreeAsync(gam, config, login);

            // Reached by reflection because the method is not public; if it were renamed,
            // GetMethod would return null and the Invoke calls below would throw
            // NullReferenceException.
            var revert = typeof(SecondLevelGroupModel).GetMethod("RevertChanges", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            group.Name = "Renamed";
            revert.Invoke(group, null);

            Assert.Equal("Group", group.Name);
            // The restored name must not be flagged as a duplicate of the group's own saved name.
            Assert.False(group.HasErrors);

            // Edited and reverted again, the group and its ID go back to their saved names once more.
            group.Name = "Again";
            group.SamplePoints.First().Label = "ID7";
            revert.Invoke(group, null);
            group.Name = "Twice";
            group.SamplePoints.First().Label = "ID6";
            revert.Invoke(group, null);
            Assert.Equal(("Group", "ID1"), (group.Name, group.SamplePoints.First().Label));
        }

        [Fact]
        public async Task AGroupSelectedBeforeAnyRouteIsLoadedCanBeAdded()
        {
            var (gam, config, login) = await SignedInAsync();
            var (_, group) = await TreeAsync(gam, config, login);
            // Made after the tree is loaded, so it has heard no routes when the group is handed to
            // it.
            var routes = new RouteEditorViewModel(gam, null, null);

            routes.SelectedSourceItem = group;

            Assert.True(routes.AddFocussedGroupItemCommand.CanExecute(null));
            // Unregistering stops this view model from hearing later messages while it is still
            // alive.
            Messenger.Default.Unregister(routes);
        }

        [Fact]
        public async Task ATechnicianUpdateTheServiceRefusesStaysUnsaved()
        {
            var (gam, _, login) = await SignedInAsync();
            // The technician has an Id no stored row has (int.MaxValue), so the update is refused.
            var editor = new TechnicianEditorViewModel(gam, null, null) { LastSyncTime = DateTime.Now };
            // A technician another user has deleted meanwhile.
            var gone = new TechnicianViewModel(new Technician { Id = int.MaxValue, TechID = "9", Name = "Gone " + login, Language = "en" }) { IsDirty = true };
            editor.TechnicianList = new TechnicianList { gone };

            // A refused save must report false and leave IsDirty set, so the edit stays marked as
            // unsaved rather than being dropped.
            Assert.False(await editor.ExecuteSave());
            Assert.NotEqual("Saved successfully", editor.SaveResultMessage);
            Assert.True(gone.IsDirty);
            Messenger.Default.Unregister(editor);
        }

        [Fact]
        public async Task ATechniciansNameIsCheckedAgainstTheOthersAlsoAfterASave()
        {
            var (gam, _, login) = await SignedInAsync();
            foreach (var name in new[] { "Ann", "Bob" })
            {
                // Adding a char to a string concatenates, so with login "data3f9a1c" the TechIDs
                // are "A3f9a1c" and "B3f9a1c": unique per test and distinct from each other.
                Assert.True((await gam.CreateTechnicianAsync(new Technician { Name = name + login, TechID = name[0] + login.Substring(4), Language = "en" })).Value > 0);
            }
            // The Technicians tab, on loading, fills its list and then applies the signed-in user's permissions.
            var editor = new TechnicianEditorViewModel(gam, null, null);
            var user = await gam.GetCurrentUser();
            // The private overload taking a Guid and a permission list is picked by its parameter
            // types and its returned Task is awaited, so the list is filled before the lookups
            // below.
            await (Task)typeof(TechnicianEditorViewModel).GetMethod("Initialise", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, new[] { typeof(Guid), typeof(List<UserPermission>) }).Invoke(editor, new object[] { user.UserId, user.Role.UserPermissions });
            var ann = editor.TechnicianList.Single(t => t.Name == "Ann" + login);
            var bob = editor.TechnicianList.Single(t => t.Name == "Bob" + login);
            // Puts the list into edit mode, in which name changes are checked against the other
            // technicians.
            editor.EditCommand.Execute(null);

            // Bob given Ann's name is flagged; Ann renamed, Bob's name is his alone again.
            bob.Name = ann.Name;
            Assert.False(bob.IsValid);
            // Renaming Ann must recheck Bob as well, whose name no longer clashes with anyone.
            ann.Name = "Cy" + login;
            Assert.True(bob.IsValid);

            // Saved, then edited again without a reload: Ann given Bob's name is flagged.
            Assert.True(await editor.ExecuteSave());
            editor.EditCommand.Execute(null);
            ann.Name = bob.Name;
            Assert.False(ann.IsValid);
            Messenger.Default.Unregister(editor);
        }

        /// <summary>
        /// Answers every question with Yes and swallows errors, so commands that ask for
        /// confirmation go ahead without a window.
        /// </summary>
        private class AnswersYes : IMessageBox
        {
            public PromptResults Prompt(string message) => PromptResults.Yes;
            public void ErrorMsg(string message) { }
        }

        [Fact]
        public async Task ANewRouteIsStoredInTheOrderShownAndDeletingEveryRouteShowsNone()
        {
            var (gam, config, login) = await SignedInAsync();
            // The Routes tab's view model hears the sites tree and the user's permissions.
            var routes = new RouteEditorViewModel(gam, new AnswersYes(), null);
            var (main, group) = await TreeAsync(gam, config, login);
            // Up to ten seconds for the route list to arrive; it stays null until then.
            for (int i = 0; i < 100 && routes.SamplingRouteList == null; i++) await Task.Delay(100);

            // New, a name, then ID1 added and ID2 put above it (no member selected).
            routes.NewCommand.Execute(null);
            routes.RouteName = "Route " + login;
            routes.SelectedSourceItem = group;
            var points = group.SamplePoints.Select(p => p.GetSamplePoint()).ToList();
            foreach (var point in points)
            {
                // No member is selected before each add; the test expects each new member to go
                // above the existing ones, so ID2 ends above ID1.
                routes.FirstSelectedRouteMember = null;
                routes.AddFocusedSamplePoints(new List<SamplePoint> { point });
            }
            Assert.True(await routes.ExecuteSave());

            var stored = (await gam.GetRoutesAsync()).Single(r => r.Name == "Route " + login);
            // Members read back in stored Order must match the order shown in the editor.
            var members = (await gam.GetRoutesAsync(stored.Id, true)).Single().List.OrderBy(m => m.Order).Select(m => m.SamplePointId);
            Assert.Equal(routes.CurrentRouteMembers.Select(m => m.Data.SamplePointId), members);
            // Which is the reverse of the order the IDs were added, as traced above.
            Assert.Equal(points.Select(p => (int?)p.Id).Reverse(), members);

            // Every route ticked, Remove, answered Yes.
            foreach (var route in routes.SamplingRouteList) route.SelectedForUpl = true;
            routes.RemoveCommand.Execute(null);
            // Polls until the list is empty and the main window is enabled again, which the test
            // takes as the removal being complete.
            for (int i = 0; i < 100 && !(routes.SamplingRouteList.Count == 0 && main.WindowEnabled); i++) await Task.Delay(100);
            Assert.Null(routes.RouteName);
            Messenger.Default.Unregister(routes);
        }

        [Fact]
        public async Task SettingsAskAboutUnsavedEditsOnlyWhenThereAreAny()
        {
            var (gam, _, _) = await SignedInAsync();
            var account = (await MainWindowAsync(gam)).Account;
            // Settings opened while the service did not answer (its load fails), its address then tested good.
            var silent = new DownloadStoreTests.InProcessService(Settings.Load(), new System.Net.Http.HttpClient { BaseAddress = new Uri("http://127.0.0.1:9/") }) { ServerUrl = ServiceAddress() };
            var updates = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string> { ["OBLAVIKSoftwareDownloadServer"] = "http://127.0.0.1:9/" }).Build();
            var options = new OptionsDialogViewModel(new SoftwareUpdater(updates), silent, account, null);
            // Up to ten seconds for the address test to report a good URI.
            for (int i = 0; i < 100 && !options.IsURIGood; i++) await Task.Delay(100);
            // A finished storage operation (100 of 100) is sent on the token the dialog listens
            // on.
            Messenger.Default.Send(new OBLAVIK.Melletor.GasAnalyserManager.Service.Client.StorageProgressArgs(false, "Done", 100, 100), MessengerTokens.StorageOperationUpdate);

            // Closed untouched: no question.
            var closing = new System.ComponentModel.CancelEventArgs();
            options.Closing.Execute(closing);
            // With nothing edited, closing goes ahead without a question.
            Assert.False(closing.Cancel);

            // An edit whose save fails, then closed: the unsaved-changes question (the message box, which throws here).
            options.MaxIdLabelLength = 9;
            // The save goes through the silent client, so the test expects HasSaveFailed and the
            // edit to remain unsaved.
            options.SaveCommand.Execute(null);
            Assert.True(options.HasSaveFailed);
            // The test expects the question to surface as a NotSupportedException wrapped in
            // TargetInvocationException; being thrown at all shows the dialog asked.
            var asked = Assert.Throws<System.Reflection.TargetInvocationException>(() => options.Closing.Execute(new System.ComponentModel.CancelEventArgs()));
            Assert.IsType<NotSupportedException>(asked.InnerException);
            Messenger.Default.Unregister(options);
        }

        /// <summary>The service's address as Settings tests it: a loopback listener handing each request on to the service in process.</summary>
        private string ServiceAddress()
        {
            // A free loopback port, so tests do not clash over a fixed one.
            var address = $"http://127.0.0.1:{ServiceFixture.FreePort()}/";
            var listener = new System.Net.HttpListener();
            listener.Prefixes.Add(address);
            listener.Start();
            var http = service.Client();
            // Runs for the rest of the process; every request is forwarded as a GET to the
            // fixture's client, the leading slash trimmed so the path is taken relative to that
            // client's base address, and only the status code and body are copied back.
            Task.Run(async () =>
            {
                while (true)
                {
                    var context = await listener.GetContextAsync();
                    using var answer = await http.GetAsync(context.Request.Url.PathAndQuery.TrimStart('/'));
                    context.Response.StatusCode = (int)answer.StatusCode;
                    await answer.Content.CopyToAsync(context.Response.OutputStream);
                    context.Response.Close();
                }
            });
            return address;
        }

        [Fact]
        public async Task AGpsLocationChangedInSettingsLetsAnEditedIdBeSaved()
        {
            var (gam, config, login) = await SignedInAsync();
            // Settings test this address, which forwards to the service, so its URL test can
            // succeed.
            gam.ServerUrl = ServiceAddress();
            // A new user's GPS location "Manual", with no instrument with GPS connected, holds an edited ID invalid.
            var (main, group) = await TreeAsync(gam, config, login);
            var saved = new TaskCompletionSource<SaveChangesResult<SecondLevelGroupModel>>(TaskCreationOptions.RunContinuationsAsynchronously);
            Messenger.Default.Register<SaveChangesResult<SecondLevelGroupModel>>(this, r => saved.TrySetResult(r));
            group.SamplePoints.First().Label = "ID9";

            // Settings: GPS location "All", Save.
            var updates = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string> { ["OBLAVIKSoftwareDownloadServer"] = "http://127.0.0.1:9/" }).Build();
            var options = new OptionsDialogViewModel(new SoftwareUpdater(updates), gam, main.Account, null);
            // Waits for the address test and for the channel list, so the settings loaded before
            // anything is changed.
            for (int i = 0; i < 100 && !(options.IsURIGood && options.Channels.Count > 0); i++) await Task.Delay(100);
            options.Settings.GPSLocation = GPSLocation.All;
            options.SaveCommand.Execute(null);
            // Polls until the group's save can run, which the test expects once the GPS location
            // "All" has been saved.
            for (int i = 0; i < 100 && !group.SaveCommand.CanExecute(null); i++) await Task.Delay(100);
            main.ForceConfigSaveCommand.Execute(null);

            Assert.Equal(SaveResult.SavedOK, (await saved.Task.WaitAsync(TimeSpan.FromSeconds(10))).Result);
            Assert.Equal(new[] { "ID2", "ID9" }, (await gam.GetSamplePointsForGroupAsync(group.Id)).Select(p => p.Label).OrderBy(l => l));
        }

        [Fact]
        public async Task AnIdDeleteLeavesANewGroupInTheTreesSite()
        {
            var (gam, config, login) = await SignedInAsync();
            // The Routes tab's view model (a singleton RoutesView makes at start) hears the delete.
            var routes = new RouteEditorViewModel(gam, null, null);
            var (main, group) = await TreeAsync(gam, config, login);
            var site = main.TopLevelGroups.Single(s => s.Id == group.ParentId);
            // New Group (SitesView.OnNewGroup).
            var added = new SecondLevelGroupModel(site, main.Account.User.Role.UserPermissions);
            site.Groups.Add(added);
            var filtered = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The route editor has filtered its list when it refreshes its Add group.
            routes.AddFocussedGroupItemCommand.CanExecuteChanged += (o, e) => filtered.TrySetResult(true);

            // Delete IDs on the selected row, answered Yes.
            group.SamplePoints.First().IsSelected = true;
            // Sends the Yes answer to the delete question, which deletes the selected row's IDs.
            Messenger.Default.Send(true, MessengerTokens.DeleteSPConfirmed);
            // Up to 30 seconds for the route editor's signal before the tree is checked.
            await filtered.Task.WaitAsync(TimeSpan.FromSeconds(30));

            Assert.Contains(added, site.Groups);
            GC.KeepAlive(routes);
        }

        [Fact]
        public async Task AGasMixIsSavedReadAndDeleted()
        {
            var (gam, _, login) = await SignedInAsync();
            var mixes = new GasMixModels(gam);
            await mixes.LoadAsync();
            var gases = (await gam.GetGasMixesAsync()).AllComponents;
            var mix = new GasMixViewModel("Mix " + login, gases, mixes, null) { BottleSerial = "B" + login };
            // The concentration is entered as text, as a form field would hold it.
            mix.Components.Add(new GasMixComponentModel(gases, null) { Concentration = "5" });
            mixes.Add(mix);

            // A positive Value is the new mix's stored Id.
            Assert.True((await mixes.SaveAsync(mix)).Value > 0);
            await mixes.LoadAsync();
            var stored = mixes.Single(m => m.MixName == "Mix " + login);
            Assert.Equal("B" + login, stored.BottleSerial);

            mixes.Selected = stored;
            // The empty string is only the message payload; the mix deleted is the one set as
            // Selected.
            Messenger.Default.Send("", MessengerTokens.DeleteGasMixConfirmed);
            // Polls up to five seconds until the mix leaves the list, then reloads to confirm the
            // service no longer holds it.
            for (int i = 0; i < 50 && mixes.Contains(stored); i++) await Task.Delay(100);
            await mixes.LoadAsync();
            Assert.DoesNotContain(mixes, m => m.MixName == "Mix " + login);
        }

        [Fact]
        public async Task ACsvTemplateIsSavedAndIdsImportedFromCsv()
        {
            var (gam, _, login) = await SignedInAsync();
            (int Id, bool IsNew) saved = default;
            // The completion message is captured so it can be compared with the call's own result.
            Messenger.Default.Register<(int, bool)>(this, MessengerTokens.SaveCsvMappingToDbComplete, i => saved = i);
            var result = await gam.SaveCsvMappingAsync(new CsvMapping { Name = "Template " + login, Delimiter = ",", HasHeaders = true }, true);
            // The message must carry the new template's Id and true.
            Assert.Equal((result.Value, true), saved);
            Assert.Contains(await gam.GetCsvMappingsAsync(), m => m.Id == result.Value && m.Name == "Template " + login);

            var site = await gam.CreateSiteAsync(new TopLevelGroup { Name = "CSV " + login });
            var group = await gam.CreateGroupAsync(new SecondLevelGroup { Name = "Group", ParentId = site.Value });
            await gam.CreateSamplePointAsync(new SamplePoint { Label = "OLD", ParentTopLevelGroupId = site.Value, ParentSecondLevelGroupId = group.Value });
            var imported = new[] { "OLD", "NEW" }.Select(l => new SamplePoint { Label = l, ParentTopLevelGroupId = site.Value, ParentSecondLevelGroupId = group.Value }).ToList();
            // OLD already exists in the group; the test expects the import to add only NEW,
            // leaving one of each.
            await gam.ImportSamplePointsAsync(imported, new Progress<string>());

            Assert.Equal(new[] { "NEW", "OLD" }, (await gam.GetSamplePointsForGroupAsync(group.Value)).Select(p => p.Label).OrderBy(l => l));
        }

        [Fact]
        public async Task ACsvTemplateSavedAfterAUrlTestIsStoredOnce()
        {
            var (gam, _, login) = await SignedInAsync();
            // Settings, from which the CSV dialog opens, tests the service's address as it opens.
            var updates = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string> { ["OBLAVIKSoftwareDownloadServer"] = "http://127.0.0.1:9/" }).Build();
            var options = new OptionsDialogViewModel(new SoftwareUpdater(updates), gam, (await MainWindowAsync(gam)).Account, null);
            // Waits up to ten seconds for the dialog's address test to report a bad URI before the
            // template is sent.
            for (int i = 0; i < 100 && !options.IsURINotGood; i++) await Task.Delay(100);
            var answers = new List<(int, bool)>();
            // The list is locked because replies may be added from another thread while the test
            // reads it.
            Messenger.Default.Register<(int, bool)>(this, MessengerTokens.SaveCsvMappingToDbComplete, i => { lock (answers) answers.Add(i); });

            Messenger.Default.Send((new CsvMapping { Name = "Once " + login, Delimiter = ",", HasHeaders = true }, true), MessengerTokens.SaveCsvMappingToDB);
            for (int i = 0; i < 100 && answers.Count == 0; i++) await Task.Delay(100);
            // An extra second after the first reply, so a second save, had one run, would also be
            // counted.
            await Task.Delay(1000);

            var stored = (await gam.GetCsvMappingsAsync()).Single(m => m.Name == "Once " + login);
            // Exactly one reply, for the template the service holds once.
            lock (answers) Assert.Equal(new[] { (stored.Id, true) }, answers);
        }
    }
}
