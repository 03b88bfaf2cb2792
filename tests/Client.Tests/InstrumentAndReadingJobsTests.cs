/*
 * Runs the client's instrument and readings jobs end to end against the ServiceFixture shared
 * through the "Service" xUnit collection, with a signed-in GasAnalyserManagerService, a
 * DummyInstrument or a MelletorInstrument on loopback TCP, and the MvvmLight default messenger
 * carrying requests and replies between view models and services. Each test begins with
 * SignedInAsync, which resets the messenger and registers a new administrator, so handlers from
 * earlier tests don't answer. FindAsync, Connect and PanelsAsync build the connected state the
 * program's own windows would build. Each asynchronous result is awaited by polling through
 * WaitAsync, which allows each condition about thirty seconds.
 */
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging.Abstractions;
using OBLAVIK.Melletor.DummyInstruments;
using OBLAVIK.Melletor.GasAnalyserManager.Client;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Models;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Services;
using OBLAVIK.Melletor.GasAnalyserManager.Client.ViewModels;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using OBLAVIK.Melletor.GasAnalyserManager.DataExport;
using OBLAVIK.Melletor.GasAnalyserManager.ImportDataReader.ViewModels;
using Service.Tests;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;
using Instrument = OBLAVIK.Melletor.GasAnalyserManager.Client.ViewModels.Instrument;

namespace Client.Tests
{
    /// <summary>
    /// The instrument and readings jobs of the client against the service (003 in process) and the
    /// dummy instrument (010), through the messages and classes the program joins them with.
    /// </summary>
    [Collection("Service")]
    public class InstrumentAndReadingJobsTests
    {
        /// <summary>
        /// Shared by every test in the collection, so tests keep apart in its database through the
        /// unique logins, serial numbers and names made by Unique.
        /// </summary>
        private readonly ServiceFixture service;

        /// <summary>
        /// xUnit injects the collection's single fixture instance.
        /// </summary>
        public InstrumentAndReadingJobsTests(ServiceFixture service)
        {
            this.service = service;
        }

        /// <summary>
        /// Keeps the first 8 of the 32 hex digits of a new GUID's "N" form, so Unique("GP") gives
        /// "GP" plus 8 hex characters, 10 in all, which is very unlikely to repeat.
        /// </summary>
        private static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>A signed-in client service, the only one hearing the messenger (which holds it weakly: the tests keep it alive).</summary>
        private async Task<GasAnalyserManagerService> SignedInAsync()
        {
            // Reset drops every registration made earlier in this process, so only handlers
            // registered after this point receive messages.
            Messenger.Reset();
            var login = Unique("jobs");
            // Registration must succeed, and the account is placed in the administrators group, so
            // it carries that group's permissions.
            Assert.True((await service.RegisterAsync(login, "jobs-password", ServiceFixture.AdministratorsGroup)).Result);
            // The client service is built over the fixture's client, not over a separately hosted
            // server.
            var gam = new DownloadStoreTests.InProcessService(Settings.Load(), service.Client());
            // A token value above zero counts as a successful sign-in; the returned service keeps
            // that session.
            Assert.True((await gam.GetTokenAsync(login, "jobs-password")).Value > 0);
            return gam;
        }

        /// <summary>An instrument found (here the dummy, as ConnectToDummyInstrument reports it) is created in the service.</summary>
        private static async Task<(DummyInstrument, OBLAVIK.Melletor.GasAnalyserManager.Data.Instrument)> FindAsync(GasAnalyserManagerService gam)
        {
            var dummy = new DummyInstrument();
            dummy.Information.SerialNumber = Unique("FAKE");
            // The handler captures the discovery message; the dummy is the recipient and stays
            // referenced until the method returns, so the weakly held registration isn't collected
            // early.
            InstrumentDiscoveredMessage found = null;
            Messenger.Default.Register<InstrumentDiscoveredMessage>(dummy, m => found = m);
            // Report is awaited, so the message is expected to have been sent by the next line; if
            // it wasn't, found is null and the test fails there with a NullReferenceException
            // rather than an assertion.
            await new ConnectedInstrumentsService(gam, null, null, NullLoggerFactory.Instance).Report(dummy);
            // The message must carry the very DummyInstrument reported, and its DbRecord is the
            // service's record of it.
            Assert.Same(dummy, found.Communications);
            return (dummy, found.DbRecord);
        }

        /// <summary>The stand-in Melletor on loopback, connected as ConnectedInstrumentsService.Connect leaves an instrument.</summary>
        private static Instrument Connect(MelletorInstrument.MelletorInstrument device, OBLAVIK.Melletor.GasAnalyserManager.Data.Instrument record)
        {
            // The device is started first so that its Port is listening. The TcpClient isn't
            // disposed here, because the protocol instrument goes on using it.
            device.Start();
            var tcp = new System.Net.Sockets.TcpClient();
            tcp.Connect(System.Net.IPAddress.Loopback, device.Port);
            // ConnectionState is set directly, because no connect flow runs for this entry.
            var connected = new Instrument(record) { ConnectionState = InstrumentConnectionStates.Connected };
            // Communications is set through reflection rather than in the object initialiser.
            typeof(Instrument).GetProperty(nameof(Instrument.Communications)).SetValue(connected, new OBLAVIK.Instruments.Communications.MelletorProtocol.MelletorProtocolInstrument(tcp, NullLoggerFactory.Instance));
            return connected;
        }

        [Fact]
        public async Task ASearchFindsTheStandInAndCreatesItInTheService()
        {
            var gam = await SignedInAsync();
            // Each device gets its own temporary data directory and a unique serial, so a device
            // left by another test can't be mistaken for this one.
            using var device = new MelletorInstrument.MelletorInstrument(Directory.CreateTempSubdirectory().FullName) { SerialNumber = Unique("GP") };
            device.Start();
            device.Advertise();
            InstrumentDiscoveredMessage found = null;
            var searching = true;
            // The serial-number check ignores discoveries of other devices that may still be
            // advertising.
            Messenger.Default.Register<InstrumentDiscoveredMessage>(this, m => { if (m.DbRecord.SerialNumber == device.SerialNumber) found = m; });
            // searching starts true, so the later assertion passes only if a SearchStatus message
            // reporting false arrives.
            Messenger.Default.Register<bool>(this, MessengerTokens.SearchStatus, s => searching = s);
            var instruments = new ConnectedInstrumentsService(gam, null, null, NullLoggerFactory.Instance);

            // The Instruments tab's Search (ToggleInstrumentSearch) starts it, its Stop ends it.
            instruments.BeginInstrumentSearch(OBLAVIK.Instruments.Communications.DiscoveryType.MelletorWIFI);
            // EndInstrumentSearch is called only once the wanted device has been discovered.
            await WaitAsync(() => found != null);
            instruments.EndInstrumentSearch();

            // No wait comes before this check, so the false status must have been sent by the time
            // EndInstrumentSearch returns.
            Assert.False(searching);
            var stored = await gam.GetInstrumentAsync(device.SerialNumber);
            // The discovered record and the stored one must share an Id, and the stored ModelName
            // must equal the device's ProductName.
            Assert.Equal((found.DbRecord.Id, device.ProductName), (stored.Id, stored.ModelName));
        }

        [Fact]
        public async Task ReadingsDownloadFromTheStandInWithTheirTechnicianAndIdAndAreFound()
        {
            var gam = await SignedInAsync();
            using var device = new MelletorInstrument.MelletorInstrument(Directory.CreateTempSubdirectory().FullName) { SerialNumber = Unique("GP") };
            var (label, site) = (Unique("BH"), Unique("North"));
            // The device's database is seeded and disposed before Start, so the data is in place
            // before any client reads it.
            using (var som = device.Open())
            {
                // A reading taken in the field at an ID of the instrument's site, by technician AB.
                som.TopLevelGroup.Add(new OBLAVIK.Instruments.Melletor.Models.TopLevelGroup { Tlgid = 1, Name = site });
                // ParentId = 1 ties this group to the top-level group with Tlgid 1.
                som.SecondLevelGroup.Add(new OBLAVIK.Instruments.Melletor.Models.SecondLevelGroup { Slgid = 1, ParentId = 1, Name = "Wells" });
                // Id 1 is the key the reading master refers to; SamplePointId 101 is a separate
                // field. Both parent ids point to the site and group above.
                som.SamplePoints.Add(new OBLAVIK.Instruments.Melletor.Models.SamplePoints { Id = 1, SamplePointId = 101, Label = label, ParentTlgid = 1, ParentSlgid = 1, RequireSystemPressure = 0, RequireH2s = 0 });
                // TechnicianId 7 and ShortName "AB" are what the reading master repeats and what
                // the search later finds among the values.
                som.Technicians.Add(new OBLAVIK.Instruments.Melletor.Models.Technicians { Id = 2, TechnicianId = 7, ShortName = "AB", TechnicianName = "Ann Brown", PinCode = "1234", Language = "en" });
                som.ReadingChannels.Add(new OBLAVIK.Instruments.Melletor.Models.ReadingChannels { Id = 1, ChnType = (long)OBLAVIK.Instruments.Communications.MelletorProtocol.Data.ChannelTypes.CH4, ChnUoM = 3 });
                // TimeStampLow32 holds Unix seconds; going back one day makes it about 86400 below
                // the current count.
                som.ReadingMaster.Add(new OBLAVIK.Instruments.Melletor.Models.ReadingMaster { Id = 1, TimeStampLow32 = (long)(DateTime.UtcNow.AddDays(-1) - DateTime.UnixEpoch).TotalSeconds, SamplePointId = 1, TechnicianId = 7, ShortName = "AB", TechnicianName = "Ann Brown" });
                // The reading's single value, 45.5 on channel 1, the CH4 channel, which the last
                // assertions expect to see back.
                som.ReadingDetails.Add(new OBLAVIK.Instruments.Melletor.Models.ReadingDetails { Id = 1, ReadingMasterId = 1, ReadingChannelId = 1, Value = 45.5 });
                som.SaveChanges();
            }
            device.Start();
            using var tcp = new System.Net.Sockets.TcpClient();
            tcp.Connect(System.Net.IPAddress.Loopback, device.Port);
            var melletor = new OBLAVIK.Instruments.Communications.MelletorProtocol.MelletorProtocolInstrument(tcp, NullLoggerFactory.Instance);
            // What the Wi-Fi search reads from the instrument's advertisement.
            melletor.Information = new OBLAVIK.Instruments.Communications.InstrumentInformation { SerialNumber = device.SerialNumber, ModelName = device.ProductName };
            InstrumentDiscoveredMessage found = null;
            Messenger.Default.Register<InstrumentDiscoveredMessage>(this, m => found = m);
            // The activity collects the job's result and its reports, which the assertion below
            // prints on failure.
            var activity = new DummyInstrumentTests.Activity();
            // Unlike the other tests, this one passes an activity and a user, because the download
            // reports into the activity.
            var instruments = new ConnectedInstrumentsService(gam, activity, new DummyInstrumentTests.TestUser { LoginName = "test", User = await gam.GetCurrentUser() }, NullLoggerFactory.Instance);
            await instruments.Report(melletor);
            // The connected entry is built on the record from the discovery message, given the
            // same protocol link by reflection, and added to ConnectedInstruments for the download
            // to draw on.
            var connected = new Instrument(found.DbRecord);
            typeof(Instrument).GetProperty(nameof(Instrument.Communications)).SetValue(connected, melletor);
            instruments.ConnectedInstruments.Add(connected);

            await instruments.DownloadReadingsAsync(null, false);

            // The joined reports become the failure text, so a failed download shows what went
            // wrong.
            Assert.True(activity.Result == ActivityResults.Success, string.Join("\n", activity.Reports));
            // The Readings tab: the instrument's site ticked in the filter, Find. The filter is built as ReadingsFilters.Add builds it
            // from the main window's sites (NewSitesAndGroupListAvailable).
            var search = new ReadingSearchVM(gam, null, Settings.Load(), new SoftwareUpdater(new Microsoft.Extensions.Configuration.ConfigurationBuilder().Build()));
            // The stored sample point is found by its unique label, and its parent ids build the
            // filter tree: site, second level, then sample point.
            var id = (await gam.GetSamplePoints()).Single(p => p.Label == label);
            var north = new TopLevelFilter(site, id.ParentTopLevelGroupId);
            north.SLFList.Add(new SecondLevelFilter("Wells", id.ParentSecondLevelGroupId, north.Id));
            north.SLFList[0].SPFList.Add(new SamplePointFilter(label, id.Id, id.ParentSecondLevelGroupId, north.Id));
            // The tree goes into the first filter set and is ticked only afterwards, as a user
            // would tick an entry already shown.
            search.Filter.First().Filters.Add(north);
            north.IsSelected = true;
            search.FindReadings.Execute(null);
            // FindReadings runs asynchronously, so the list is polled until it has a row.
            await WaitAsync(() => search.ReadingList.Count > 0);
            var reading = Assert.Single(search.ReadingList).Reading;
            // The CH4 value is cast to ChannelValue so that its Number can be compared with the
            // 45.5 seeded above.
            Assert.Equal((label, 45.5), (reading.SamplePointLabel, ((ChannelValue)reading.Values.Single(v => v.Property.Name == "CH4").Value).Number));
            // The technician's short name must be among the reading's values.
            Assert.Contains(reading.Values, v => "AB".Equals(v.Value));
        }

        [Fact]
        public async Task AnUploadTheInstrumentRefusesIsReportedAsAFailure()
        {
            var gam = await SignedInAsync();
            // A Melletor that is no Pro model has no database to take alarms: the upload answers -1.
            using var device = new MelletorInstrument.MelletorInstrument(Directory.CreateTempSubdirectory().FullName) { Model = IQModel.GEM };
            // The record holds only the serial number; this test never creates the instrument in
            // the service.
            var connected = Connect(device, new OBLAVIK.Melletor.GasAnalyserManager.Data.Instrument { SerialNumber = device.SerialNumber });
            var activity = new DummyInstrumentTests.Activity();
            // No user is passed, because the upload only reports into the activity.
            var instruments = new ConnectedInstrumentsService(gam, activity, null, NullLoggerFactory.Instance);
            instruments.ConnectedInstruments.Add(connected);

            // One alarm, above 5 on channel 1. The awaited call must not throw; the device's
            // refusal has to show up as a Failure result on the activity.
            await instruments.UploadAlarms(null, new List<AlarmTargetSetting> { new AlarmTargetSetting { ChannelId = 1, Type = AlarmTargetTypes.Alarm, Rule = TriggerRules.Above, Value1 = 5 } }, false);

            Assert.Equal(ActivityResults.Failure, activity.Result);
        }

        /// <summary>The connected instruments and their panels, App's container giving the panel's load the main window's view model, with the user's settings of the sign-in.</summary>
        private static async Task<(ConnectedInstrumentsService, ConnectedInstrumentsViewModel)> PanelsAsync(GasAnalyserManagerService gam)
        {
            var instruments = new ConnectedInstrumentsService(gam, null, null, NullLoggerFactory.Instance);
            (await DataJobsTests.MainWindowAsync(gam)).TopLevelGroups.Config.UserSettings = (await gam.GetUserSettingsAsync()).First();
            // The tests that follow rely on a later Connect making a panel SelectedInstrument on
            // this view model.
            return (instruments, new ConnectedInstrumentsViewModel(instruments, new UpdateDownloadService()));
        }

        /// <summary>The panel in focus once its load has ended.</summary>
        private static async Task<CurrentInstrumentViewModel> LoadedAsync(ConnectedInstrumentsViewModel panels)
        {
            // The panel is read once before waiting, so a later change of selection doesn't change
            // which panel is awaited.
            var panel = panels.SelectedInstrument;
            // The load counts as ended when IsPopulating is false and either a firmware version or
            // an error has arrived; checking IsPopulating alone could pass before loading began.
            await WaitAsync(() => !panel.IsPopulating && (panel.LatestFirmwareVersion != null || panel.HasErrorOccurred));
            return panel;
        }

        /// <summary>An instrument with a G5000's configuration (004's fixed values, two of them null), the dummy answering the rest.</summary>
        public class G5000Configured : System.Reflection.DispatchProxy
        {
            /// <summary>
            /// Set after DispatchProxy.Create, because the proxy is built through its parameterless
            /// constructor.
            /// </summary>
            internal DummyInstrument Dummy;
            /// <summary>
            /// Used only to answer GetConfigurationAsync.
            /// </summary>
            private readonly OBLAVIK.Instruments.Communications.G5000RNDISProtocol.G5000ProtocolInstrument g5000 = new(NullLoggerFactory.Instance);

            /// <summary>
            /// Routes by method name: GetConfigurationAsync goes to the G5000 protocol instrument
            /// and every other call goes to Dummy, so Dummy must be set before the first call.
            /// method.Invoke wraps a target's exception in TargetInvocationException.
            /// </summary>
            protected override object Invoke(System.Reflection.MethodInfo method, object[] args)
                => method.Invoke(method.Name == nameof(OBLAVIK.Instruments.Communications.IInstrument.GetConfigurationAsync) ? g5000 : Dummy, args);
        }

        [Fact]
        public async Task APanelLoadsAG5000sConfigurationToItsEnd()
        {
            var gam = await SignedInAsync();
            var (dummy, record) = await FindAsync(gam);
            // Create returns the interface type, so the cast goes through object to reach the
            // proxy class and set its Dummy field.
            var g5000 = System.Reflection.DispatchProxy.Create<OBLAVIK.Instruments.Communications.IInstrument, G5000Configured>();
            ((G5000Configured)(object)g5000).Dummy = dummy;
            var found = new Instrument(record);
            // The proxy is attached as the found entry's way of communicating.
            found.AddComunicationsChannel(g5000);
            var (instruments, panels) = await PanelsAsync(gam);

            Assert.True(await instruments.Connect(found));
            var panel = await LoadedAsync(panels);

            // On failure, the panel's ErrorMessage is shown as the assertion text.
            Assert.False(panel.HasErrorOccurred, panel.ErrorMessage);
            Assert.NotEmpty(panel.InstrumentModules);
            // Keeps the panels view model reachable until this point, because the messenger holds
            // it only weakly while the test awaits.
            GC.KeepAlive(panels);
        }

        /// <summary>An instrument whose status gives no battery level (as the INCA's), the dummy answering the rest.</summary>
        public class WithoutBatteryLevel : System.Reflection.DispatchProxy
        {
            internal DummyInstrument Dummy;

            protected override object Invoke(System.Reflection.MethodInfo method, object[] args)
            {
                // Every call goes to Dummy. For a Task<InstrumentStatus> result, Result blocks
                // until the status is ready and clears its BatteryPercentage, then returns the
                // same task, so the caller sees a status with no battery level; other results pass
                // through unchanged.
                var result = method.Invoke(Dummy, args);
                if (result is Task<OBLAVIK.Instruments.Communications.Data.InstrumentStatus> status) status.Result.BatteryPercentage = null;
                return result;
            }
        }

        [Fact]
        public async Task APanelLoadsAnInstrumentWithoutABatteryLevelToItsEnd()
        {
            var gam = await SignedInAsync();
            var (dummy, record) = await FindAsync(gam);
            var instrument = System.Reflection.DispatchProxy.Create<OBLAVIK.Instruments.Communications.IInstrument, WithoutBatteryLevel>();
            ((WithoutBatteryLevel)(object)instrument).Dummy = dummy;
            var found = new Instrument(record);
            found.AddComunicationsChannel(instrument);
            var (instruments, panels) = await PanelsAsync(gam);

            Assert.True(await instruments.Connect(found));
            var panel = await LoadedAsync(panels);

            Assert.False(panel.HasErrorOccurred, panel.ErrorMessage);
            GC.KeepAlive(panels);
        }

        [Fact]
        public async Task AlarmsSavedOnAConnectedInstrumentAreThoseItsNextPanelLists()
        {
            var gam = await SignedInAsync();
            var (dummy, record) = await FindAsync(gam);
            var found = new Instrument(record);
            found.AddComunicationsChannel(dummy);
            var (instruments, panels) = await PanelsAsync(gam);
            Assert.True(await instruments.Connect(found));
            var panel = await LoadedAsync(panels);

            // Alarms: Add, the row's channel and value, Save.
            panel.AddRowCommand.Execute(null);
            // AddRowCommand makes the new row CurrentAlarm, which is then edited like the user
            // would.
            var row = panel.CurrentAlarm;
            row.ChannelId = row.ChannelOptionsSource.First().Id;
            // Entered as the text "7"; after reconnecting, the listed alarm's Value1 must be the
            // number 7.
            row.Value1 = "7";
            // Save has to be enabled once the row has a channel and a value.
            Assert.True(panel.SaveAlarms.CanExecute(null));
            panel.SaveAlarms.Execute(null);
            // The row stops being dirty once the save has finished.
            await WaitAsync(() => !row.IsDirty);
            // The panel's Disconnect, then Connect again.
            Messenger.Default.Send(new DisconnectFromInstrument(), "CONNECTED_INSTRUMENTS");
            Assert.Empty(instruments.ConnectedInstruments);
            Assert.True(await instruments.Connect(found));
            var next = await LoadedAsync(panels);

            // The reconnection builds a new panel, so the alarm it lists must come back from the
            // service, not from the old panel's state.
            Assert.NotSame(panel, next);
            Assert.Equal(7, Assert.Single(next.AlarmsAndTargetsSource).Value.Value1);
            GC.KeepAlive(panels);
        }

        [Fact]
        public async Task ThePanelOfAConnectedMelletorLoadsOnceAndWritesATickedSetting()
        {
            var gam = await SignedInAsync();
            using var device = new MelletorInstrument.MelletorInstrument(Directory.CreateTempSubdirectory().FullName) { SerialNumber = Unique("GP") };
            // Created in the service first, so the alarm update below has an instrument to attach
            // to.
            await gam.CreateInstrumentAsync(new OBLAVIK.Melletor.GasAnalyserManager.Data.Instrument { SerialNumber = device.SerialNumber });
            // An alarm saved for the instrument before, which its panel lists.
            await gam.UpdateInstrumentAlarmsAsync(device.SerialNumber, new List<AlarmTargetSetting> { new AlarmTargetSetting { ChannelId = 1, Type = AlarmTargetTypes.Alarm, Rule = TriggerRules.Above, Value1 = 5 } });
            device.Start();
            var tcp = new System.Net.Sockets.TcpClient();
            tcp.Connect(System.Net.IPAddress.Loopback, device.Port);
            // The instruments list's entry, as the Wi-Fi search leaves it: the record and the way to talk to the instrument.
            var found = new Instrument(await gam.GetInstrumentAsync(device.SerialNumber));
            found.AddComunicationsChannel(new OBLAVIK.Instruments.Communications.MelletorProtocol.MelletorProtocolInstrument(tcp, NullLoggerFactory.Instance) { Information = new OBLAVIK.Instruments.Communications.InstrumentInformation { SerialNumber = device.SerialNumber, ModelName = device.ProductName } });
            var (instruments, panels) = await PanelsAsync(gam);

            var selections = 0;
            // Counts focus changes, to show that Connect selects the panel exactly once.
            Messenger.Default.Register<ConnectedInstrumentFocusChanged>(this, m => selections++);

            // Connect: the instrument is listed and its panel selected once, which loads it once.
            Assert.True(await instruments.Connect(found));
            Assert.Equal(1, selections);
            var panel = await LoadedAsync(panels);
            // The Melletor's delays are writable, so the panel offers them.
            Assert.True(panel.CanSetPowerOffDelayTime && panel.CanSetAutoDimDelayTime);
            // "Auto dim" unticked on the panel: its timer writes it to the instrument.
            panel.IsAutoDimEnabled = false;
            // A second TCP link reads the configuration apart from the panel's link, proving the
            // setting reached the device.
            using var check = new System.Net.Sockets.TcpClient();
            check.Connect(System.Net.IPAddress.Loopback, device.Port);
            var instrument = new OBLAVIK.Instruments.Communications.MelletorProtocol.MelletorProtocolInstrument(check, NullLoggerFactory.Instance);
            // Each poll blocks on Result for a fresh read, until AutoBacklightEnabled reads false
            // or the polls run out.
            await WaitAsync(() => !(bool)instrument.GetConfigurationAsync(default).Result[OBLAVIK.Instruments.Communications.Data.ConfigurationId.AutoBacklightEnabled].Value);
            // Another instrument connected (the dummy), then the Melletor's panel chosen again in the panel's list: it reloads.
            var (dummy, record) = await FindAsync(gam);
            var other = new Instrument(record);
            other.AddComunicationsChannel(dummy);
            await instruments.Connect(other);
            // The source and its handler are set up before the selection, so the end of the reload
            // can't be missed; RunContinuationsAsynchronously keeps the test's continuation out of
            // the PropertyChanged handler.
            var reloaded = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            panel.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(panel.IsPopulating) && !panel.IsPopulating) reloaded.TrySetResult(); };
            panels.SelectedInstrument = panel;
            // Throws a TimeoutException if no reload ends within 30 seconds.
            await reloaded.Task.WaitAsync(TimeSpan.FromSeconds(30));

            // After the reload the single alarm saved before connecting is still the only one, so
            // reloading doesn't add it twice.
            Assert.Single(panel.AlarmsAndTargetsSource);
            GC.KeepAlive(panels);
        }

        [Fact]
        public async Task TechniciansUploadToTheInstrumentInFocus()
        {
            var gam = await SignedInAsync();
            // Unique("Tech ") is "Tech " plus 8 hex digits, so Substring(5) takes just those 8
            // digits as the TechID.
            var name = Unique("Tech ");
            Assert.True((await gam.CreateTechnicianAsync(new Technician { Name = name, TechID = name.Substring(5), Language = "en" })).Value > 0);
            var (dummy, record) = await FindAsync(gam);
            var first = new Instrument(record) { ConnectionState = InstrumentConnectionStates.Connected };
            typeof(Instrument).GetProperty(nameof(Instrument.Communications)).SetValue(first, dummy);
            using var device = new MelletorInstrument.MelletorInstrument(Directory.CreateTempSubdirectory().FullName) { SerialNumber = Unique("GP") };
            var melletor = Connect(device, new OBLAVIK.Melletor.GasAnalyserManager.Data.Instrument { SerialNumber = device.SerialNumber });
            var activity = new DummyInstrumentTests.Activity();
            var instruments = new ConnectedInstrumentsService(gam, activity, null, NullLoggerFactory.Instance);
            // The order matters: the dummy is first and the Melletor second, so the upload has to
            // follow focus, not list position.
            instruments.ConnectedInstruments.Add(first);
            instruments.ConnectedInstruments.Add(melletor);
            // The panel's receiver of the editor's UploadTech; the Melletor, second connected, put in focus from the instruments list.
            var panel = new ConnectedInstrumentsViewModel(instruments, null);
            // Only the selection matters here: setting it on this InstrumentsViewModel puts the
            // Melletor in focus.
            new InstrumentsViewModel(gam, null, instruments).SelectedInstrument = melletor;
            // The Technicians tab, on loading, fills its list and then applies the signed-in user's permissions.
            var editor = new TechnicianEditorViewModel(gam, null, instruments);
            var user = await gam.GetCurrentUser();
            // Initialise is non-public, so it is found by its parameter types and invoked by
            // reflection with the user's id and permissions; its returned Task is awaited.
            await (Task)typeof(TechnicianEditorViewModel).GetMethod("Initialise", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, new[] { typeof(Guid), typeof(List<UserPermission>) }).Invoke(editor, new object[] { user.UserId, user.Role.UserPermissions });

            Assert.True(editor.UploadCommand.CanExecute(null));
            editor.UploadCommand.Execute(null);
            // The upload has ended once the service's communications task has stopped running.
            await WaitAsync(() => !instruments.IsCommunicationsTaskRunning);

            Assert.True(activity.Result == ActivityResults.Success, string.Join("\n", activity.Reports));
            // The technicians are read back over the Melletor's own link, so the new name must
            // have reached the device.
            Assert.Contains(name, (await melletor.Communications.ReadTechniciansAsync(default)).Select(t => t.Name));
            GC.KeepAlive(panel);
        }

        [Fact]
        public async Task LiveLoggingOfAMelletorStoresItsGasValues()
        {
            var gam = await SignedInAsync();
            // A Melletor's channels have no display unit (004).
            using var device = new MelletorInstrument.MelletorInstrument(Directory.CreateTempSubdirectory().FullName) { SerialNumber = Unique("GP") };
            await gam.CreateInstrumentAsync(new OBLAVIK.Melletor.GasAnalyserManager.Data.Instrument { SerialNumber = device.SerialNumber });
            var connected = Connect(device, await gam.GetInstrumentAsync(device.SerialNumber));
            var instruments = new ConnectedInstrumentsService(gam, null, null, NullLoggerFactory.Instance);
            // SaveToDB sends the log to the service; the unique session name keeps this session
            // apart from others.
            var logging = new InstrumentDataLoggingViewModel(instruments, gam, Settings.Load()) { SaveToDB = true, SessionName = Unique("gas") };
            instruments.ConnectedInstruments.Add(connected);
            // Listed after its information, which LoggingInstrumentViewModel asks ten seconds after the connection.
            for (int i = 0; i < 300 && logging.Instruments.Count == 0; i++) await Task.Delay(100);
            Assert.Single(logging.Instruments);
            // Every channel is ticked, so CH4 and CO2 are both logged.
            foreach (var channel in logging.Instruments[0].Channels) channel.IsSelected = true;
            logging.Instruments[0].IsSelectedForDataLog = true;

            // The Data Logging tab's Start: a session in the service and its first log of the instrument's values.
            logging.LogData.Execute(null);
            await WaitAsync(() => logging.LogDataTable.Count > 0);
            // CurrentSession is a non-public field, read by reflection to get the session's Id for
            // the query.
            var session = (ReadingLoggingSession)typeof(InstrumentDataLoggingViewModel).GetField("CurrentSession", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(logging);
            logging.LogData.Execute(null);

            using var db = new SqliteConnection(service.ConnectionString);
            db.Open();
            var query = db.CreateCommand();
            // Joins each logged value to its log master and to its channel, keeping only rows of
            // this session; $s is bound as a parameter.
            query.CommandText = "SELECT c.Name FROM DataLogValues v JOIN DataLogMaster m ON m.Id = v.ReadingId JOIN Channels c ON c.Id = v.ChannelId WHERE m.LoggingSessionId = $s";
            query.Parameters.AddWithValue("$s", session.Id);
            var names = new List<string>();
            using (var reader = query.ExecuteReader()) while (reader.Read()) names.Add(reader.GetString(0));
            Assert.Contains("CH4", names);
            // Both gases must be stored, although the instrument's channels carry no display unit.
            Assert.Contains("CO2", names);
        }

        /// <summary>A reading of CH4 downloaded from the found dummy into a new site, as the readings search finds it.</summary>
        private static async Task<(Reading, int)> StoreReadingAsync(GasAnalyserManagerService gam)
        {
            var (dummy, record) = await FindAsync(gam);
            // The new site has an empty question list, so the reading needs no answers.
            var site = await gam.CreateSiteAsync(new TopLevelGroup { Name = Unique("Readings"), Questions = new List<Question>() });
            var download = new ReadingDownloadActivity { InstrumentSerialNumber = record.SerialNumber, InstrumentId = record.Id, UserId = (await gam.GetCurrentUser()).UserId, UserName = "test", ComputerName = "test", TimeDownloadedUTC = DateTime.UtcNow };
            // The download session is created first, and download.Id is what CreateReadingAsync is
            // then given.
            Assert.True((await gam.CreateDownloadSessionAsync(download)).Value > 0);
            var ch4 = (await gam.GetAllReadingPropertiesAsync()).First(p => p.Name == "CH4");
            // One CH4 value of 3 with Good status, as a UserLinear reading, under a unique sample
            // point label.
            var reading = new Reading { SamplePointLabel = Unique("T"), SiteId = site.Value, TimeStamp = DateTime.Now, DownloadSession = download, Answers = new List<Answer>(), Values = new List<ReadingValue> { new ReadingValue { ChannelId = ch4.ChannelId, Property = ch4, ValueType = ChannelReadingTypes.UserLinear, Value = new ChannelValue { Number = 3, Status = ReadingStatus.Good } } } };
            var readingId = (await gam.CreateReadingAsync(download.Id, reading)).Value;
            // Both are returned: the tag test needs the service's id, and the export test needs
            // the reading itself.
            return (reading, readingId);
        }

        [Fact]
        public async Task TagsAreSavedOnTheReadings()
        {
            var gam = await SignedInAsync();
            var (reading, readingId) = await StoreReadingAsync(gam);

            // Tag readings: the dialog opens on the readings with the sites, and its save is answered.
            (ReadingSet, ReadingTagTypeCollection, List<TagTopLevelOption>) opened = default;
            RequestResult saved = null;
            Messenger.Default.Register<(ReadingSet, ReadingTagTypeCollection, List<TagTopLevelOption>)>(this, MessengerTokens.OpenReadingTagsDialog, o => opened = o);
            Messenger.Default.Register<RequestResult>(this, MessengerTokens.SaveTagActivityComplete, r => saved = r);
            // StartTagReadings asks for the dialog's data, and the reply comes back under
            // OpenReadingTagsDialog.
            Messenger.Default.Send(new ReadingSet { Readings = new List<Reading> { reading } }, MessengerTokens.StartTagReadings);
            await WaitAsync(() => opened.Item3 != null);
            var siteOption = opened.Item3.Single(s => s.Id == reading.SiteId);
            // The first tag type of Text kind is used for the free-text tag.
            var text = opened.Item2.First(t => t.Type == ReadingTagDataType.Text);
            // The save is requested under SaveTagActivity, and its result comes back under
            // SaveTagActivityComplete.
            Messenger.Default.Send(new ReadingTagActivity { TimeStamp = DateTime.Now, SiteId = siteOption.Id, TaggedReadingsIds = new List<long> { readingId }, Tags = new List<ReadingTag> { new ReadingTag { TagType = text, Value = "Gas leak at cap" } } }, MessengerTokens.SaveTagActivity);
            await WaitAsync(() => saved != null);

            // A Value above zero means success; otherwise Message explains the failure.
            Assert.True(saved.Value > 0, saved.Message);
            using var db = service.Database();
            // The reading's TagActivity links it to the saved tags, and exactly one of them must
            // hold the text.
            var tagged = db.ReadingMaster.Find((long)readingId).TagActivity;
            Assert.Equal("Gas leak at cap", db.Tags.Single(t => t.TagActivity == tagged).StringValue);
            // Keeps the client service reachable through the waits, because the weakly holding
            // messenger is what lets it answer these messages.
            GC.KeepAlive(gam);
        }

        [Fact]
        public async Task AnExportIsWrittenWithASavedMapping()
        {
            var gam = await SignedInAsync();
            var (reading, _) = await StoreReadingAsync(gam);
            var folder = Directory.CreateTempSubdirectory().FullName;
            // One Samplepoint column named "ID", which is then added to the mapped columns that
            // the export writes.
            var mapping = new ReadingsExportModel(new List<ExportColumn> { new ExportColumn { Name = "ID", Type = ExportColumnType.Samplepoint } })
            {
                ConfigName = Unique("Map"), FileNameTemplate = "export", SaveLocation = folder, FileType = ExportType.CSV
            };
            mapping.MapColumns.Add(mapping.ReadingColumns[0]);

            string refused = null;
            // An error under DBErrorMessage ends the wait early and becomes the failure text.
            Messenger.Default.Register<string>(this, MessengerTokens.DBErrorMessage, m => refused = m);
            Messenger.Default.Send(mapping, MessengerTokens.SaveReadingsExportMappingsToDB);
            // A successful save sets mapping.Id above zero.
            await WaitAsync(() => mapping.Id > 0 || refused != null);
            Assert.True(refused == null, refused);
            // Saved again with a new location, so the list below must show the same Id with the
            // updated location, not a second mapping.
            mapping.SaveLocation = Path.Combine(folder, "renamed");
            Messenger.Default.Send(mapping, MessengerTokens.SaveReadingsExportMappingsToDB);

            ReadingsExportConfigCollection offered = null;
            Messenger.Default.Register<ReadingsExportConfigCollection>(this, MessengerTokens.GetReadingsExportMappingsComplete, c => offered = c);
            // The request is sent again on each poll, because a reply sent before the update was
            // stored would still show the old location.
            await WaitAsync(() =>
            {
                Messenger.Default.Send("", MessengerTokens.GetReadingsExportMappings);
                return offered?.Any(c => c.Id == mapping.Id && c.SaveLocation == mapping.SaveLocation) == true;
            });
            // Channels holds the mapped column names, with "ID" in quotes.
            Assert.Contains("\"ID\"", offered.Single(c => c.Id == mapping.Id).Channels);

            // The export dialog on the readings found, with the mappings offered: Export writes the file.
            var readings = new List<ReadingModel> { new ReadingModel(reading, new ChannelCollection(), 0, null) };
            // The offered mappings are passed in, and the dialog's Mappings fill asynchronously,
            // hence the wait below.
            var dialog = new ReadingsExportDialogViewModel(gam, (await gam.GetCurrentUser()).UserId, readings, null, offered, new LSGAMExportInstrumentData("2.1.0"), null);
            await WaitAsync(() => dialog.Mappings?.Any(m => m.Id == mapping.Id) == true);
            dialog.Selected = dialog.Mappings.Single(m => m.Id == mapping.Id);
            dialog.Export.Execute(null);
            // The wait ends on success or on a non-empty error, whichever comes first.
            await WaitAsync(() => dialog.IsExportSuccessful || !string.IsNullOrEmpty(dialog.ExportError));
            Assert.True(dialog.IsExportSuccessful, dialog.ExportError);
            // The exported file must contain the reading's unique sample point label.
            Assert.Contains(reading.SamplePointLabel, File.ReadAllText(dialog.ExportFileName));
            GC.KeepAlive(gam);
        }

        [Fact]
        public async Task AGamV1ImportIsStored()
        {
            var gam = await SignedInAsync();
            var site = Unique("GAMV1");
            var root = Directory.CreateTempSubdirectory().FullName;
            // The layout read by the converter: Sites.xml at the root names the site, and a folder
            // of the same name holds Boreholes.xml with group North and boreholes BH1 and BH2.
            Directory.CreateDirectory(Path.Combine(root, site));
            File.WriteAllText(Path.Combine(root, "Sites.xml"), $"<Sites><Site name=\"{site}\"><IDFilter/><Description>d</Description></Site></Sites>");
            File.WriteAllText(Path.Combine(root, site, "Boreholes.xml"), "<BoreholeGroups><Group gname=\"North\"><Borehole ID=\"BH1\"><Questions/><Alarms/></Borehole><Borehole ID=\"BH2\"><Questions/><Alarms/></Borehole></Group></BoreholeGroups>");
            // The converter is given the service's channels.
            var converter = new GAMV1DataConverter(await gam.GetChannelsAsync());
            converter.LoadData(root);
            // The single loaded site is ticked for import.
            converter.Import.SiteGroup.SiteList.Single().IsSelected = true;
            var done = false;
            Messenger.Default.Register<string>(this, MessengerTokens.ImportDataComplete, i => done = true);

            // The import dialog's Import button (SaveToDB) sends ImportDataStart.
            new DataImportDialogViewModel(converter).SaveToDB.Execute(null);
            await WaitAsync(() => done);

            var stored = (await gam.GetSitesAsync()).Single(s => s.Name == site);
            var group = stored.Groups.Single(g => g.Name == "North");
            // The labels are sorted, so the check doesn't depend on the order the service returns
            // them in.
            Assert.Equal(new[] { "BH1", "BH2" }, (await gam.GetSamplePointsForGroupAsync(group.Id)).Select(p => p.Label).OrderBy(l => l));
        }

        private static async Task WaitAsync(Func<bool> done)
        {
            // Polls up to 300 times with 100 ms delays, about 30 seconds in all, and stops as soon
            // as the condition holds.
            for (int i = 0; i < 300 && !done(); i++) await Task.Delay(100);
            // Checked once more, so a condition that became true during the last delay passes and
            // one still false fails the test.
            Assert.True(done());
        }
    }
}
