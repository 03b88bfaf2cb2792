/*
 * Exercises reading tags and readings export configurations through the service's HTTP API as the
 * administrator. Where the API returns only counts, the stored rows are checked directly in the
 * shared test database. The tag tests start from the instrument, download session, site and group
 * that ReadingsTests.DownloadAsync creates, while the export test builds its own configurations
 * under unique names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using Xunit;

namespace Service.Tests
{
    /// <summary>Reading tags (ReadingTagsController) and the readings export configurations (ReadingsExportController).</summary>
    [Collection("Service")]
    public class ReadingTagsExportTests
    {
        private readonly ServiceFixture service;

        public ReadingTagsExportTests(ServiceFixture service) => this.service = service;

        [Fact]
        public async Task Tag_types_are_listed_and_a_tag_activity_tags_readings()
        {
            var (admin, instrument, session, siteId, groupId) = await ReadingsTests.DownloadAsync(service);
            // Uploads one reading so that it can be tagged.
            var readingId = await admin.SendAsync<long>(HttpMethod.Post, $"api/Readings/DownloadActivity/{session}/CreateReading/0",
                ReadingsTests.Reading("T1", siteId, groupId, new DateTime(2024, 6, 1, 8, 0, 0), ReadingsTests.Gas(1, 3, 5)));

            var types = await admin.GetAsync<ReadingTagTypeCollection>("api/ReadingTags/TagTypes");
            var weather = (await admin.GetAsync<ReadingTagTypeCollection>("api/ReadingTags/TagTypes/2")).Single();
            // The three tag types are listed by id 1 to 3, and type 2 offers the options Dry and
            // Wet.
            Assert.Equal(new[] { "Comment", "Weather", "Barometric" }, types.OrderBy(t => t.Id).Select(t => t.Name));
            Assert.Equal(new[] { "Dry", "Wet" }, weather.Data.Select(o => o.Value));

            // Tags one reading with a text tag of type 1 and a number tag of type 3; the call
            // answers with a count, expected to be 3.
            var rows = await admin.SendAsync<int>(HttpMethod.Post, "api/ReadingTags/TagActivity/Create", new ReadingTagActivity
            {
                TimeStamp = DateTime.UtcNow, InstrumentId = instrument.Id, SiteId = siteId,
                TaggedReadingsIds = new List<long> { readingId },
                Tags = new List<ReadingTag>
                {
                    new ReadingTag { TagType = types.Single(t => t.Id == 1), Value = "Gas leak at cap" },
                    new ReadingTag { TagType = types.Single(t => t.Id == 3), Value = 1013.5 }
                }
            });

            Assert.Equal(3, rows);
            using var db = service.Database();
            // The reading points to the tag activity created for it.
            var activityId = db.ReadingMaster.Find(readingId).TagActivity.Value;
            // Ordering by data type is expected to put the text tag first and the number tag
            // second.
            var tags = db.Tags.Where(t => t.TagActivity == activityId).OrderBy(t => t.TagDataType).ToList();
            Assert.Equal("Gas leak at cap", tags[0].StringValue);
            Assert.Equal(1013.5, tags[1].NumberValue.Value, 3);
        }

        [Fact]
        public async Task A_tag_value_that_cannot_be_stored_leaves_no_tag_activity()
        {
            var (admin, instrument, _, siteId, _) = await ReadingsTests.DownloadAsync(service);
            var barometric = (await admin.GetAsync<ReadingTagTypeCollection>("api/ReadingTags/TagTypes/3")).Single();
            // Counts activities first, so the check below shows that the failed request added
            // none.
            int before;
            using (var db = service.Database())
                before = db.TagActivities.Count();

            // A text value for the numeric barometric type cannot be stored.
            var response = await admin.SendAsync(HttpMethod.Post, "api/ReadingTags/TagActivity/Create", new ReadingTagActivity
            {
                TimeStamp = DateTime.UtcNow, InstrumentId = instrument.Id, SiteId = siteId,
                TaggedReadingsIds = new List<long>(),
                Tags = new List<ReadingTag> { new ReadingTag { TagType = barometric, Value = "not a number" } }
            });

            // The whole activity is refused with 400 rather than saved without its tag.
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            using (var db = service.Database())
                Assert.Equal(before, db.TagActivities.Count());
        }

        [Fact]
        public async Task Export_configurations_are_created_listed_for_their_user_or_shared_updated_and_deleted()
        {
            var admin = await service.AdministratorAsync();
            // The current user's id, so that mine is listed as its own.
            var me = (await admin.GetAsync<UserAccountData>("api/Account/CurrentUser")).UserId;
            var other = Guid.NewGuid();
            // Builds three configurations: one owned by the current user, one shared by another
            // user and one private to that other user.
            var mine = new ReadingsExportConfig { ConfigName = DataJobs.Unique("Mine"), FileNameTemplate = "{site}.csv", SaveLocation = "exports", Channels = "1,2,3", FileType = 1, User = me };
            var shared = new ReadingsExportConfig { ConfigName = DataJobs.Unique("Shared"), FileNameTemplate = "{date}.csv", SaveLocation = "", Channels = "1", Shared = true, User = other };
            var private_ = new ReadingsExportConfig { ConfigName = DataJobs.Unique("Private"), FileNameTemplate = "{date}.csv", SaveLocation = "", Channels = "1", User = other };

            mine.Id = await admin.SendAsync<int>(HttpMethod.Post, "api/ReadingsExport/Create", mine);
            shared.Id = await admin.SendAsync<int>(HttpMethod.Post, "api/ReadingsExport/Create", shared);
            private_.Id = await admin.SendAsync<int>(HttpMethod.Post, "api/ReadingsExport/Create", private_);

            // Listing for the current user returns its own and shared configurations, but not
            // another user's private one.
            var listed = await admin.GetAsync<ReadingsExportConfigCollection>($"api/ReadingsExport?user={me}");
            Assert.Equal("1,2,3", listed.Single(c => c.Id == mine.Id).Channels);
            Assert.Contains(listed, c => c.Id == shared.Id);
            Assert.DoesNotContain(listed, c => c.Id == private_.Id);

            mine.Channels = "1,7";
            // The update replaces the channel list, as the next listing shows.
            Assert.Equal(HttpStatusCode.OK, (await admin.SendAsync(HttpMethod.Put, "api/ReadingsExport/Update", mine)).StatusCode);
            Assert.Equal("1,7", (await admin.GetAsync<ReadingsExportConfigCollection>($"api/ReadingsExport?user={me}")).Single(c => c.Id == mine.Id).Channels);
            Assert.Equal(HttpStatusCode.OK, (await admin.DeleteAsync($"api/ReadingsExport/{mine.Id}")).StatusCode);
            // Deleting an id that is already gone answers 404.
            Assert.Equal(HttpStatusCode.NotFound, (await admin.DeleteAsync($"api/ReadingsExport/{mine.Id}")).StatusCode);
            // Without a user filter the deleted configuration is still absent.
            Assert.DoesNotContain(await admin.GetAsync<ReadingsExportConfigCollection>("api/ReadingsExport"), c => c.Id == mine.Id);
        }
    }
}
