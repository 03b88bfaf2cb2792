/*
 * Runs each client job against an instrument hosted in a local folder. Every test builds a
 * ConnectedMelletor, seeds or inspects the instrument database directly through Device.Open(),
 * calls one MelletorProtocolInstrument method, then checks both the objects returned and the rows
 * left on the instrument. Uploads are confirmed by reading back over the protocol or by querying
 * the device database. Downloads are confirmed by the mapped fields and the IsDownloaded flag.
 * SyncProgress collects messages and cancels on the reporting thread, and its text becomes the
 * assertion message when an upload fails. Site() builds the group hierarchy that the sample point
 * and route uploads share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OBLAVIK.Instruments.Communications;
using OBLAVIK.Instruments.Communications.MelletorProtocol.Data;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using Xunit;
using Models = OBLAVIK.Instruments.Melletor.Models;

namespace Instruments.Tests
{
    /// <summary>
    /// The Melletor jobs of the client (download, uploads through the som.db swap, deletes,
    /// firmware) through MelletorProtocolInstrument against the stand-in instrument.
    /// </summary>
    public class MelletorJobTests
    {
        /// <summary>
        /// A Progress&lt;T&gt; without a handler, passed where a test ignores progress, so reports
        /// to it do nothing.
        /// </summary>
        private static readonly IProgress<CommunicationProgress> NoProgress = new Progress<CommunicationProgress>();

        [Fact]
        public async Task Stored_readings_download_with_their_technician_and_sample_point_and_are_marked_downloaded()
        {
            // Each test owns its ConnectedMelletor. Disposing it disconnects and deletes the
            // instrument folder, so no rows carry over to another test.
            using var melletor = new ConnectedMelletor();
            melletor.StoreReading(1, new DateTime(2024, 6, 1, 12, 0, 0), 45.5);
            // A reading deleted on the instrument is downloaded once, then removed.
            melletor.StoreReading(2, new DateTime(2024, 6, 1, 13, 0, 0), 47.5);
            // Edits the instrument database before the download: reading 2 is flagged deleted, and
            // reading 1 gets an answer (question 1, answer row 5 for sample point row 1, with one
            // string value).
            using (var db = melletor.Device.Open())
            {
                db.ReadingMaster.Find(2L).IsDeleted = 1;
                db.Question.Add(new Models.Question { QuestionId = 1, Type = (long)QuestionTypes.Alphanumeric, Prompt = "Weather" });
                db.Answers.Add(new Models.Answers { Id = 5, SamplePointId = 1, TimeStampLow32 = 1717243200, ReadingId = 1 });
                db.AnswersString.Add(new Models.AnswersString { Id = 1, AnswerId = 5, QuestionId = 1, StringValue = "Dry" });
                // SpAnswerId ties reading 1 to answer row 5. Without it the reading downloads with
                // no answers and the single-answer check below fails.
                db.ReadingMaster.Find(1L).SpAnswerId = 5;
                db.SaveChanges();
            }

            // The false last argument is passed as shown. The checks below rely on the readings
            // coming back in stored order, reading 1 first.
            var set = await melletor.Instrument.GetReadingsAsync(NoProgress, CancellationToken.None, false);

            // Both readings come back, and only the second carries the deleted flag.
            Assert.Equal(new[] { false, true }, set.Readings.Select(r => r.Isdeleted));
            var reading = set.Readings[0];
            Assert.Equal(new DateTime(2024, 6, 1, 12, 0, 0), reading.TimeStamp);
            // The reading reports the sample point's own id 101, not the row key 1 that
            // ReadingMaster stores. The labels come from the seeded site and sample point rows.
            Assert.Equal(101, reading.SamplePointId);
            Assert.Equal("BH01", reading.SamplePointLabel);
            Assert.Equal("North", reading.SiteLabel);
            // The technician's short name arrives as a reading value under the property TECH.ID,
            // alongside the channel values.
            Assert.Equal("AB", reading.Values.Single(v => v.Property?.Name == "TECH.ID").Value);
            var ch4 = reading.Values.Single(v => v.ChannelId == 1);
            Assert.Equal("CH4", ch4.Property.Name);
            // Channel values are boxed as ChannelValue, and Number carries the stored double.
            Assert.Equal(45.5, ((ChannelValue)ch4.Value).Number);
            var answer = Assert.Single(reading.Answers);
            Assert.Equal(("Weather", "Dry"), (answer.Question.Prompt, Assert.Single(answer.Text)));
            // Single() also proves that reading 2's row is gone and that the remaining row was
            // flagged as downloaded.
            using (var db = melletor.Device.Open())
                Assert.Equal(1, db.ReadingMaster.Single().IsDownloaded);
        }

        [Fact]
        public async Task A_download_cancelled_part_way_returns_every_reading_it_marked_downloaded()
        {
            using var melletor = new ConnectedMelletor();
            melletor.StoreReading(1, new DateTime(2024, 6, 1, 12, 0, 0), 45.5);
            melletor.StoreReading(2, new DateTime(2024, 6, 1, 13, 0, 0), 47.5);
            using var cancel = new CancellationTokenSource();
            // The second reading's progress report cancels the download.
            var progress = new SyncProgress(p => { if (p.State == ProgressStates.Transferring && p.Stage == 1) cancel.Cancel(); });

            // Cancelling inside the second reading's report does not throw here; the call still
            // returns a set.
            var set = await melletor.Instrument.GetReadingsAsync(progress, cancel.Token, false);

            using var db = melletor.Device.Open();
            // The set and the database must agree: every row marked downloaded on the instrument
            // has to be in the returned set, here both of them.
            Assert.Equal(2, set.Readings.Count);
            Assert.Equal(2, db.ReadingMaster.Count(r => r.IsDownloaded == 1));
        }

        [Fact]
        public async Task Technicians_upload_through_the_database_swap_and_read_back()
        {
            using var melletor = new ConnectedMelletor();
            // The second technician differs in every flag and field, so a swapped or dropped
            // column shows up on read-back.
            var technicians = new List<Technician>
            {
                new Technician { Id = 7, TechID = "AB", Name = "Ann Brown", TechPin = "1234", Language = "en", CanEditId = 1 },
                new Technician { Id = 8, TechID = "CD", Name = "Carl Dunn", TechPin = "9876", Language = "de", CanEditId = 0, CanEditSettings = 1 }
            };

            // The write returns the number of technicians written.
            Assert.Equal(2, await melletor.Instrument.WriteTechniciansAsync(technicians, NoProgress, CancellationToken.None));

            var read = await melletor.Instrument.ReadTechniciansAsync(CancellationToken.None);
            // The tuples compare id, short id, name, language, both edit flags and the pin in one
            // assertion.
            Assert.Equal(new[] { (7, "AB", "Ann Brown", "en", 1, 0, "1234"), (8, "CD", "Carl Dunn", "de", 0, 1, "9876") },
                read.Select(t => (t.Id, t.TechID, t.Name, t.Language, t.CanEditId, t.CanEditSettings, t.TechPin)));
            // One upload leaves exactly one file in the backup directory of the instrument folder.
            Assert.True(Directory.GetFiles(Path.Combine(melletor.Device.Folder, "backup")).Length == 1);
        }

        [Fact]
        public async Task Gas_mixes_upload_through_the_database_swap_and_read_back_with_their_components()
        {
            using var melletor = new ConnectedMelletor();
            // One mix with a single CH4 component at 50; the expiry date is given as Utc.
            var mix = new GasMix
            {
                Id = 12, MixName = "Cal 1", Description = "Calibration", BottleSerial = "B-77", SamplePointLabel = "CAL", RunPump = true,
                ExpiryDate = new DateTime(2026, 1, 31, 0, 0, 0, DateTimeKind.Utc),
                Components = new List<GasMixComponent> { new GasMixComponent { Gas = new GasComponent { Id = (int)MelletorGasTypes.CH4, Name = "CH4" }, Concentration = 50f } }
            };

            var messages = new List<string>();
            // Gas mix upload reports success as a positive result. The collected progress messages
            // explain a failure.
            Assert.True(await melletor.Instrument.WriteGasMixesAsync(new List<GasMix> { mix }, true, new SyncProgress(p => messages.Add(p.Message)), CancellationToken.None) > 0, string.Join("\n", messages));

            var read = Assert.Single(await melletor.Instrument.ReadGasMixesAsync(CancellationToken.None));
            // The cast to DateTime? makes the tuple types match the nullable ExpiryDate read back.
            Assert.Equal(("Cal 1", "Calibration", "B-77", "CAL", true, (DateTime?)mix.ExpiryDate), (read.MixName, read.Description, read.BottleSerial, read.SamplePointLabel, read.RunPump, read.ExpiryDate));
            var component = Assert.Single(read.Components);
            // The component's gas is identified by the CH4 gas type value as its id.
            Assert.Equal((int)MelletorGasTypes.CH4, component.Gas.Id);
            Assert.Equal(50f, component.Concentration);
        }

        /// <summary>Site North (1), group Wells (2), sample points BH01 (101) and BH02 (102), the first with a question.</summary>
        private static TopLevelGroup Site()
        {
            // A new hierarchy is built on every call, so a test can add alarms or questions to its
            // copy without affecting other tests.
            var site = new TopLevelGroup { Id = 1, Name = "North", Groups = new SecondLevelGroupList() };
            var wells = new SecondLevelGroup { Id = 2, ParentId = 1, Name = "Wells", SamplePoints = new SamplePointCollection() };
            site.Groups.Add(wells);
            // Only BH01 carries a question: a numeric depth question ranged 0 to 50.
            wells.SamplePoints.Add(new SamplePoint { Id = 101, Label = "BH01", ParentTopLevelGroupId = 1, ParentSecondLevelGroupId = 2, QuestionList = new List<Question> { new NumericQuestion { Prompt = "Depth", Min = 0, Max = 50 } } });
            wells.SamplePoints.Add(new SamplePoint { Id = 102, Label = "BH02", ParentTopLevelGroupId = 1, ParentSecondLevelGroupId = 2 });
            return site;
        }

        [Fact]
        public async Task Sample_points_upload_with_their_questions_through_the_database_swap()
        {
            using var melletor = new ConnectedMelletor();

            var messages = new List<string>();
            // Sample point upload reports success as 0, unlike the gas mix upload.
            Assert.True(0 == await melletor.Instrument.WriteSamplePointConfigurationAsync(new TopLevelGroupList { Site() }, new SyncProgress(p => messages.Add(p.Message)), CancellationToken.None), string.Join("\n", messages));

            using var db = melletor.Device.Open();
            // Device rows keep their own Id key, while SamplePointId holds the client ids 101 and
            // 102.
            Assert.Equal(new long?[] { 101, 102 }, db.SamplePoints.OrderBy(sp => sp.SamplePointId).Select(sp => sp.SamplePointId));
            Assert.Equal(("North", "Wells"), (db.TopLevelGroup.Single().Name, db.SecondLevelGroup.Single().Name));
            // SpquestionUsage links a question and a sample point by row keys. The checks map
            // QuestionId to its prompt and SamplePointId (a row Id) back to client id 101.
            var usage = db.SpquestionUsage.Single();
            Assert.Equal("Depth", db.Question.Single(q => q.QuestionId == usage.QuestionId).Prompt);
            Assert.Equal(101, db.SamplePoints.Single(sp => sp.Id == usage.SamplePointId).SamplePointId);
        }

        [Fact]
        public async Task A_sample_point_alarm_sent_twice_is_stored_once()
        {
            using var melletor = new ConnectedMelletor();
            var site = Site();
            // Gives BH02 (index 1) a CH4 alarm that triggers above 5.
            site.Groups[0].SamplePoints[1].ChannelAlarmList = new List<AlarmTargetSetting> { new AlarmTargetSetting { ChannelId = (int)ChannelTypes.CH4, Type = AlarmTargetTypes.Alarm, Rule = TriggerRules.Above, Value1 = 5 } };

            Assert.Equal(0, await melletor.Instrument.WriteSamplePointConfigurationAsync(new TopLevelGroupList { site }, NoProgress, CancellationToken.None));
            // The same configuration is uploaded a second time unchanged.
            Assert.Equal(0, await melletor.Instrument.WriteSamplePointConfigurationAsync(new TopLevelGroupList { site }, NoProgress, CancellationToken.None));

            using var db = melletor.Device.Open();
            // Single() fails if the second upload added another alarm row. The stored
            // SamplePointId is the client id 102.
            Assert.Equal(102, db.SpecificAlarm.Single().SamplePointId);
        }

        [Fact]
        public async Task A_site_choice_question_without_options_uploads_with_its_site()
        {
            using var melletor = new ConnectedMelletor();
            var site = Site();
            // A single-choice question with no options, attached to the site rather than to a
            // sample point.
            site.Questions = new List<Question> { new SingleChoiceQuestion { Prompt = "Weather" } };

            var messages = new List<string>();
            Assert.True(0 == await melletor.Instrument.WriteSamplePointConfigurationAsync(new TopLevelGroupList { site }, new SyncProgress(p => messages.Add(p.Message)), CancellationToken.None), string.Join("\n", messages));

            using var db = melletor.Device.Open();
            // The question is stored through SiteQuestionUsage, looked up here by its QuestionId.
            var usage = db.SiteQuestionUsage.Single();
            Assert.Equal("Weather", db.Question.Single(q => q.QuestionId == usage.QuestionId).Prompt);
        }

        [Fact]
        public async Task Routes_upload_with_their_members_through_the_database_swap()
        {
            using var melletor = new ConnectedMelletor();
            var site = Site();
            var wells = site.Groups[0];
            // The items are deliberately in reverse id order: 102 first, then 101.
            var route = new SamplingRoute { Id = 5, Name = "Round", List = new System.Collections.ObjectModel.ObservableCollection<RouteItem>() };
            route.List.Add(new RouteItem { Order = 1, TopLevelGroupId = 1, TopLevelGroup = site, SecondLevelGroupId = 2, SecondLevelGroup = wells, SamplePointId = 102, SamplePoint = wells.SamplePoints[1] });
            route.List.Add(new RouteItem { Order = 2, TopLevelGroupId = 1, TopLevelGroup = site, SecondLevelGroupId = 2, SecondLevelGroup = wells, SamplePointId = 101, SamplePoint = wells.SamplePoints[0] });

            Assert.Equal(0, await melletor.Instrument.WriteRoutesAsync(new List<SamplingRoute> { route }, NoProgress, CancellationToken.None));

            using var db = melletor.Device.Open();
            var stored = db.Routes.Single();
            Assert.Equal((5L, "Round"), (stored.RouteId, stored.Name));
            // Sequence follows each item's Order, not the sample point id. Each RouteItems row
            // reaches its client id through the SamplePoint navigation.
            Assert.Equal(new long?[] { 102, 101 }, db.RouteItems.OrderBy(ri => ri.Sequence).Select(ri => ri.SamplePoint.SamplePointId));
        }

        [Fact]
        public async Task A_whole_site_route_item_stores_its_sample_points_in_sequence()
        {
            using var melletor = new ConnectedMelletor();
            var route = new SamplingRoute { Id = 6, Name = "Site round", List = new System.Collections.ObjectModel.ObservableCollection<RouteItem>() };
            // The item names only the site, with no group or sample point.
            route.List.Add(new RouteItem { Order = 1, TopLevelGroupId = 1, TopLevelGroup = Site() });

            Assert.Equal(0, await melletor.Instrument.WriteRoutesAsync(new List<SamplingRoute> { route }, NoProgress, CancellationToken.None));

            using var db = melletor.Device.Open();
            // The site item expands into one row per sample point: two rows, numbered from 0 even
            // though Order started at 1.
            Assert.Equal(new long[] { 0, 1 }, db.RouteItems.OrderBy(ri => ri.Sequence).Select(ri => ri.Sequence));
        }

        [Fact]
        public async Task Alarms_upload_through_the_database_swap()
        {
            using var melletor = new ConnectedMelletor();
            // The same alarm shape as a sample point alarm, but sent as a generic alarm with no
            // sample point.
            var alarms = new List<AlarmTargetSetting> { new AlarmTargetSetting { ChannelId = (int)ChannelTypes.CH4, Type = AlarmTargetTypes.Alarm, Rule = TriggerRules.Above, Value1 = 5 } };

            // Generic alarm upload reports success as a positive result.
            Assert.True(await melletor.Instrument.WriteGenericAlarmsAsync(alarms, NoProgress, CancellationToken.None) > 0);

            using var db = melletor.Device.Open();
            var alarm = db.GenericAlarm.Single();
            // The stored fields are longs, and Value1 is nullable, hence .Value.
            Assert.Equal(((long)ChannelTypes.CH4, (long)TriggerRules.Above, 5.0), (alarm.ChannelId, alarm.TriggerRules, alarm.Value1.Value));
        }

        [Fact]
        public async Task Readings_and_sample_points_delete_through_the_database_swap()
        {
            using var melletor = new ConnectedMelletor();
            melletor.StoreReading(1, new DateTime(2024, 6, 1, 12, 0, 0), 45.5);

            // Deleting readings removes the master and detail rows but keeps the one sample point
            // that StoreReading created.
            Assert.Equal(0, await melletor.Instrument.DeleteReadings(NoProgress, CancellationToken.None));
            using (var db = melletor.Device.Open())
                Assert.Equal((0, 0, 1), (db.ReadingMaster.Count(), db.ReadingDetails.Count(), db.SamplePoints.Count()));

            // Sample points are deleted by a separate call, after the readings.
            Assert.Equal(0, await melletor.Instrument.DeleteSamplePoints(NoProgress, CancellationToken.None));
            using (var db = melletor.Device.Open())
                Assert.Equal(0, db.SamplePoints.Count());
        }

        [Fact]
        public async Task A_firmware_update_uploads_its_package_and_starts_the_update()
        {
            using var melletor = new ConnectedMelletor();
            // The updater joins its paths with a backslash (Windows); here that is part of each file name.
            string folder = Path.Combine(melletor.Device.Folder, "..", Path.GetFileName(melletor.Device.Folder) + "-update") + "/";
            Directory.CreateDirectory(folder);
            // The manifest lists one file, app.bin, at version 1.3.0 with wildcard brand and
            // model.
            File.WriteAllText(folder + "\\manifest.xml", "<updates version=\"1.3.0\"><file name=\"app.bin\" version=\"1.3.0\" brand=\"*\" model=\"*\" type=\"5\" commandtype=\"0\" /></updates>");
            // A 5000-byte package; the byte cast wraps, so the values repeat 0 to 255.
            File.WriteAllBytes(folder + "\\app.bin", Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray());
            // Instrument.Information is filled from the instrument before the update is prepared.
            melletor.Instrument.Information = await melletor.Instrument.GetInformationAsync(CancellationToken.None);
            var update = await melletor.Instrument.PrepareForFirmwareUpdateAsync(new FirmwareUpdateConfiguration(), CancellationToken.None);
            var completed = new TaskCompletionSource<FirmwareUpdateCompletionEventArgs>();
            // Completed is subscribed before Start so the result cannot be missed. TrySetResult
            // ignores a second completion.
            update.Completed += (sender, e) => completed.TrySetResult(e);

            update.Start(folder);

            // WaitAsync throws a TimeoutException if the update has not completed within 60 s.
            var result = await completed.Task.WaitAsync(TimeSpan.FromSeconds(60));
            Assert.True(result.Reason == FirmwareUpdateReasons.Success, result.Message);
            Assert.NotNull(melletor.Device.UpdateStarted);
            // After the update the instrument reports the manifest's version.
            Assert.Equal("1.3.0", (await melletor.Instrument.GetInformationAsync(CancellationToken.None)).FirmwareVersion);
            Directory.Delete(folder, true);
        }
    }

    /// <summary>Reports at once, on the reporting thread (Progress posts to the thread pool).</summary>
    internal sealed class SyncProgress : IProgress<CommunicationProgress>
    {
        /// <summary>
        /// The handler, run for every report.
        /// </summary>
        private readonly Action<CommunicationProgress> report;
        public SyncProgress(Action<CommunicationProgress> report) => this.report = report;
        /// <summary>
        /// Calls the handler synchronously, so a Cancel issued in it has happened before the
        /// reporter continues.
        /// </summary>
        public void Report(CommunicationProgress value) => report(value);
    }
}
