/*
 * Drives several smaller endpoint groups of the running service. These are per-user settings and
 * mail account, data-logging sessions, CSV mappings, instruments with alarms and module history,
 * channels and the activity feed. Each test creates its own uniquely named data through the shared
 * fixture, so tests can share one database. InstrumentAsync and Pump are shared builders: the
 * first registers a fresh instrument, the second builds a pump-status value for it. Some checks
 * open the database directly, either to confirm how a value is stored or to insert a change the
 * API cannot create.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using OBLAVIK.Melletor.GasAnalyserManager.DataAccess;
using OBLAVIK.Melletor.GasAnalyserManager.DataExport;
using Xunit;
using Instrument = OBLAVIK.Melletor.GasAnalyserManager.Data.Instrument;
using ReadingLoggingSession = OBLAVIK.Melletor.GasAnalyserManager.Data.ReadingLoggingSession;

namespace Service.Tests
{
    /// <summary>
    /// User settings and e-mail (UserSettingsController), data logging (DataLogController), CSV mappings
    /// (CsvMappingsController), instruments (InstrumentsController), channels (ChannelsController) and the
    /// data activity feed (DataActivityController).
    /// </summary>
    [Collection("Service")]
    public class SettingsLoggingInstrumentsTests
    {
        private readonly ServiceFixture service;

        public SettingsLoggingInstrumentsTests(ServiceFixture service) => this.service = service;

        [Fact]
        public async Task A_user_keeps_settings_and_an_email_account_of_its_own()
        {
            // A separate account in the "Users" role is registered and signed in, so its settings
            // can be compared with the administrator's.
            await service.RegisterAsync("settings-user", "settings-password", "Users");
            var user = await service.SignInAsync("settings-user", "settings-password");

            var defaults = (await user.GetAsync<List<UserSettings>>("api/UserSettings")).Single();
            // A new user starts from the default settings; "celcius" is compared exactly as the
            // service returns it.
            Assert.Equal("celcius", defaults.TemperatureDisplayUnits);
            defaults.TemperatureDisplayUnits = "fahrenheit";
            defaults.SelectedReadingChannels = "1,2";
            Assert.Equal(1, await user.SendAsync<int>(HttpMethod.Put, "api/UserSettings/Update", defaults));
            var saved = (await user.GetAsync<List<UserSettings>>("api/UserSettings")).Single();
            Assert.Equal(("fahrenheit", "1,2"), (saved.TemperatureDisplayUnits, saved.SelectedReadingChannels));
            // The administrator still has the default units, showing that settings are kept per
            // user.
            Assert.Equal("celcius", (await (await service.AdministratorAsync()).GetAsync<List<UserSettings>>("api/UserSettings")).Single().TemperatureDisplayUnits);

            // No mail account has been saved for this user yet, so the server field comes back
            // empty.
            Assert.Equal("", (await user.GetAsync<EmailCredentials>("api/UserSettings/Email")).SMTPServer);
            var mail = new EmailCredentials { EmailAddress = "field@example.com", SMTPServer = "127.0.0.1", Port = 2525, UserId = "field", Password = "mail-secret" };
            Assert.Equal(1, await user.SendAsync<int>(HttpMethod.Put, "api/UserSettings/Update/Email", mail));
            var read = await user.GetAsync<EmailCredentials>("api/UserSettings/Email");
            // Reading the account back through the API returns the password as it was sent.
            Assert.Equal(("127.0.0.1", 2525, "mail-secret"), (read.SMTPServer, read.Port, read.Password));
            using var db = service.Database();
            // The raw password text does not appear in the stored EmailCredentials column, so the
            // account is kept in the database in another form than the one the API returns.
            Assert.DoesNotContain("mail-secret", db.Users.Single(u => u.LoginName == "settings-user").EmailCredentials);
            // The default user id is expected to be a real, non-empty Guid; the logging test uses
            // it as the session owner.
            Assert.NotEqual(Guid.Empty, await service.Client().GetAsync<Guid>("api/UserSettings/Default/Id"));
        }

        private async Task<(HttpClient admin, Instrument instrument)> InstrumentAsync()
        {
            var admin = await service.AdministratorAsync();
            // Spaces are stripped from the unique text so it can serve as a serial number in URL
            // paths.
            var instrument = new Instrument { SerialNumber = DataJobs.Unique("LOG").Replace(" ", ""), ModelCode = 1, ModelName = "G5000", FirmwareVersion = "1.0" };
            // The returned Id is written back so later updates and deletes target this record.
            instrument.Id = await admin.SendAsync<int>(HttpMethod.Post, "api/Instruments/Create", instrument);
            return (admin, instrument);
        }

        /// <summary>
        /// Builds one pump-status reading for the instrument, with on as 1 or 0 and the status
        /// marked Good.
        /// </summary>
        private static DataLogValue Pump(Instrument instrument, double on) => new DataLogValue
        {
            Instrumentid = instrument.Id,
            Property = new ReadingProperty { Name = "Pump", PropertyType = ReadingPropertyTypes.PumpStatus, UoMId = 0 },
            Value = new ChannelValue { Number = on, Status = ReadingStatus.Good }
        };

        [Fact]
        public async Task A_logging_session_starts_logs_pump_status_and_gas_ends_and_is_queried()
        {
            var (admin, instrument) = await InstrumentAsync();
            var name = DataJobs.Unique("Overnight");
            // A fixed start makes every timestamp below exact: logs at +1 and +2 minutes, the end
            // at +3 and a rejected log at +4.
            var start = new DateTime(2024, 7, 1, 20, 0, 0);
            var client = service.Client();

            var session = await client.SendAsync<int>(HttpMethod.Post, "api/DataLog/LogSession/Start", new ReadingLoggingSession
            {
                SessionName = name, StartTime = start, Interval = 60, ComputerName = "BENCH", UserId = await client.GetAsync<Guid>("api/UserSettings/Default/Id"), InstrumentsIDs = new List<int> { instrument.Id }
            });
            var gas = new DataLogValue { Instrumentid = instrument.Id, Property = new ReadingProperty { Name = "CH4", PropertyType = ReadingPropertyTypes.Channel, UoMId = 3 }, Value = new ChannelValue { Number = 5 } };
            // Each LogData call answers the number of values stored: 2 for pump plus gas here, 1
            // for the pump alone next.
            Assert.Equal(2, await client.SendAsync<int>(HttpMethod.Post, $"api/DataLog/LogSession/{session}/LogData", new DataLog { TimeStamp = start.AddMinutes(1), Values = new List<DataLogValue> { Pump(instrument, 1), gas } }));
            Assert.Equal(1, await client.SendAsync<int>(HttpMethod.Post, $"api/DataLog/LogSession/{session}/LogData", new DataLog { TimeStamp = start.AddMinutes(2), Values = new List<DataLogValue> { Pump(instrument, 0) } }));
            Assert.Equal(HttpStatusCode.OK, (await client.SendAsync(HttpMethod.Put, $"api/DataLog/LogSession/{session}/End", start.AddMinutes(3))).StatusCode);

            // Once the session has ended, further logging is refused with an "is closed" message.
            var closed = await client.SendAsync(HttpMethod.Post, $"api/DataLog/LogSession/{session}/LogData", new DataLog { TimeStamp = start.AddMinutes(4), Values = new List<DataLogValue> { Pump(instrument, 1) } });
            Assert.Contains("is closed", await closed.Content.ReadAsStringAsync());
            // The session name is escaped because the unique name contains spaces.
            var logs = await client.GetAsync<List<DataLog>>($"api/DataLog?instrument={instrument.Id}&sessionname={Uri.EscapeDataString(name)}");
            // Logs are sorted by time here because the query's order is not relied on.
            logs = logs.OrderBy(l => l.TimeStamp).ToList();
            // Pump values come back in time order, 1 then 0, still typed as pump status.
            Assert.Equal(new[] { (1.0, ReadingPropertyTypes.PumpStatus), (0.0, ReadingPropertyTypes.PumpStatus) }, logs.Select(l => l.Values.Single(v => v.Property.Name == "Pump")).Select(v => (((ChannelValue)v.Value).Number, v.Property.PropertyType)));
            var ch4 = logs[0].Values.Single(v => v.Property.Name == "CH4");
            Assert.Equal((5.0, ReadingPropertyTypes.Channel, instrument.Id), (((ChannelValue)ch4.Value).Number, ch4.Property.PropertyType, ch4.Instrumentid));
            // From +2 minutes in sortable format, only the +2 log is returned, so the lower bound
            // includes an exact match and excludes the +1 log.
            Assert.Single(await client.GetAsync<List<DataLog>>($"api/DataLog?instrument={instrument.Id}&fromTime={start.AddMinutes(2):s}"));
        }

        [Fact]
        public async Task A_logging_session_needs_instruments_that_exist()
        {
            var client = service.Client();

            // An empty instrument list and a negative id that no instrument can have are each
            // rejected with their own message.
            var none = await client.SendAsync(HttpMethod.Post, "api/DataLog/LogSession/Start", new ReadingLoggingSession { SessionName = "Empty", InstrumentsIDs = new List<int>() });
            var unknown = await client.SendAsync(HttpMethod.Post, "api/DataLog/LogSession/Start", new ReadingLoggingSession { SessionName = "Unknown", InstrumentsIDs = new List<int> { -5 } });

            Assert.Contains("No instruments", await none.Content.ReadAsStringAsync());
            Assert.Contains("do not exist", await unknown.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task Csv_mappings_are_created_listed_updated_and_deleted()
        {
            var client = service.Client();
            // Columns is a JSON array held as a string, and the delimiter starts as a semicolon so
            // the update to a comma can be seen.
            var mapping = new CsvMapping { Name = DataJobs.Unique("Field sheet"), Columns = "[\"Label\",\"CH4\"]", Delimiter = ";", HasHeaders = true };

            mapping.Id = await client.SendAsync<int>(HttpMethod.Post, "api/CsvMappings/Create", mapping);
            Assert.Equal(";", (await client.GetAsync<CsvMappingCollection>($"api/CsvMappings?id={mapping.Id}")).Single().Delimiter);
            mapping.Delimiter = ",";
            Assert.Equal(HttpStatusCode.OK, (await client.SendAsync(HttpMethod.Put, "api/CsvMappings/Update", mapping)).StatusCode);
            Assert.Contains(await client.GetAsync<CsvMappingCollection>("api/CsvMappings"), m => m.Id == mapping.Id && m.Delimiter == ",");
            // Delete takes the whole mapping in the body; a second delete of it answers NotFound.
            Assert.Equal(HttpStatusCode.OK, (await client.SendAsync(HttpMethod.Delete, "api/CsvMappings/Delete", mapping)).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await client.SendAsync(HttpMethod.Delete, "api/CsvMappings/Delete", mapping)).StatusCode);
        }

        [Fact]
        public async Task An_instrument_is_created_found_updated_given_alarms_and_module_history_and_deleted()
        {
            var (admin, instrument) = await InstrumentAsync();

            Assert.Equal("G5000", (await admin.GetAsync<InstrumentList>($"api/Instruments?serialNumber={instrument.SerialNumber}")).Single().ModelName);
            // A serial differing only in case counts as already existing.
            Assert.Contains("already exists", await (await admin.SendAsync(HttpMethod.Post, "api/Instruments/Create", new Instrument { SerialNumber = instrument.SerialNumber.ToLowerInvariant() })).Content.ReadAsStringAsync());
            instrument.ModelName = "G5000 Plus";
            Assert.Equal(1, await admin.SendAsync<int>(HttpMethod.Put, "api/Instruments/Update", instrument));
            var alarms = new List<AlarmTargetSetting> { new AlarmTargetSetting { ChannelId = 1, Value1 = 1.25 } };
            // Alarms are set by serial and stored as JSON text in DefaultAlarms, which is why the
            // read-back below deserialises that field.
            Assert.Equal(1, await admin.SendAsync<int>(HttpMethod.Put, $"api/Instruments/{instrument.SerialNumber}/UpdateAlarms", alarms));
            var found = (await admin.GetAsync<InstrumentList>($"api/Instruments?id={instrument.Id}")).Single();
            Assert.Equal("G5000 Plus", found.ModelName);
            Assert.Equal(1.25, JsonConvert.DeserializeObject<List<AlarmTargetSetting>>(found.DefaultAlarms).Single().Value1);

            var fitted = new DateTime(2024, 1, 1);
            await admin.SendAsync<int>(HttpMethod.Post, $"api/Instruments/{instrument.SerialNumber}/ModuleHistory", new OBLAVIK.Melletor.GasAnalyserManager.Data.InstrumentModulesHistory { new InstrumentModuleRecord { InstrumentSerial = instrument.SerialNumber, Position = 1, ModuleSerial = "M-A", TimeFitted = fitted } });
            // A second module at the same position a day later answers 2. The history then marks
            // only the newer module as currently fitted, so the later fit supersedes the earlier
            // one at that position.
            Assert.Equal(2, await admin.SendAsync<int>(HttpMethod.Post, $"api/Instruments/{instrument.SerialNumber}/ModuleHistory", new OBLAVIK.Melletor.GasAnalyserManager.Data.InstrumentModulesHistory { new InstrumentModuleRecord { InstrumentSerial = instrument.SerialNumber, Position = 1, ModuleSerial = "M-B", TimeFitted = fitted.AddDays(1) } }));
            var history = await admin.GetAsync<OBLAVIK.Melletor.GasAnalyserManager.Data.InstrumentModulesHistory>($"api/Instruments/{instrument.SerialNumber}/ModuleHistory");
            Assert.Equal(new[] { ("M-A", false), ("M-B", true) }, history.OrderBy(m => m.ModuleSerial).Select(m => (m.ModuleSerial, m.CurrentlyFitted)));

            Assert.Equal(1, await admin.SendAsync<int>(HttpMethod.Delete, $"api/Instruments/{instrument.Id}", null));
            // After deletion, the id query returns an empty list rather than an error.
            Assert.Empty(await admin.GetAsync<InstrumentList>($"api/Instruments?id={instrument.Id}"));
        }

        [Fact]
        public async Task Deleting_unused_instruments_keeps_those_with_downloads()
        {
            var (admin, unused) = await InstrumentAsync();
            // The helper from ReadingsTests makes an instrument that has a download; its other
            // results are not needed here.
            var (_, used, _, _, _) = await ReadingsTests.DownloadAsync(service);

            // Deleting the collection removes instruments without downloads. The count is only
            // bounded below because unused instruments from other tests in the shared database may
            // be removed too.
            Assert.True(await admin.SendAsync<int>(HttpMethod.Delete, "api/Instruments", null) >= 1);

            var left = await admin.GetAsync<InstrumentList>("api/Instruments");
            Assert.DoesNotContain(left, i => i.Id == unused.Id);
            Assert.Contains(left, i => i.Id == used.Id);
        }

        [Fact]
        public async Task Channels_and_the_alarmable_ones()
        {
            var client = service.Client();

            var all = await client.GetAsync<ChannelCollection>("api/Channels");
            var one = (await client.GetAsync<ChannelCollection>("api/Channels/2")).Single();
            var alarmable = await client.GetAsync<ChannelCollection>("api/Channels/AlarmTargets");

            Assert.Contains(all, c => c.Name == "Bal");
            // Channel 2 is pinned with its name and unit, and "Bal" is listed among channels but
            // not among alarm targets.
            Assert.Equal(("CO2", "%"), (one.Name, one.UoMName));
            Assert.Contains(alarmable, c => c.Id == 1);
            Assert.DoesNotContain(alarmable, c => c.Name == "Bal");
        }

        [Fact]
        public async Task The_activity_feed_lists_changes_of_other_users_even_without_an_int_id()
        {
            var admin = await service.AdministratorAsync();
            var me = (await admin.GetAsync<UserAccountData>("api/Account/CurrentUser")).UserId;
            var other = Guid.NewGuid();
            // The window starts a minute back in local time and is sent in round-trip format,
            // escaped because that text can hold characters that are unsafe in a query.
            var from = DateTime.Now.AddMinutes(-1);
            var siteId = await admin.SendAsync<int>(HttpMethod.Post, "api/Sites/Create", new TopLevelGroup { Name = DataJobs.Unique("Activity site") });
            using (var db = service.Database())
            {
                // Written straight to the database for a random other user, with only a Guid
                // object id, because no endpoint here produces such a change.
                db.ChangesLog.Add(new ChangesLog { UserId = other, TimeStamp = DateTime.Now, ActivityCode = 2, ObjectTypeId = 11, GuidObjectId = Guid.NewGuid() });
                db.SaveChanges();
            }

            var all = await service.Client().GetAsync<List<DataActivity>>($"api/DataActivity?from={Uri.EscapeDataString(from.ToString("o"))}");
            // Passing user excludes that user's own changes, as the asserts below show, and type
            // restricts the feed to object type 11.
            var notMine = await service.Client().GetAsync<List<DataActivity>>($"api/DataActivity?from={Uri.EscapeDataString(from.ToString("o"))}&user={me}&type=11");

            // Creating the site shows up as the administrator's change, with the new site id and
            // object type 3.
            Assert.Contains(all, a => a.User == me && a.TargetId == siteId && a.TargetType == (ObjectType)3);
            Assert.Equal(other, notMine.Single(a => a.User == other).User);
            Assert.DoesNotContain(notMine, a => a.User == me);
            // A change known only by a Guid is listed with TargetId 0.
            Assert.Equal(0, notMine.Single(a => a.User == other).TargetId);
        }
    }
}
