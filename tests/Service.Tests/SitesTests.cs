/*
 * Exercises the sites routes over HTTP with a signed-in administrator client from the fixture: a
 * site is sent as a TopLevelGroup, its groups as SecondLevelGroups, and sample points are created
 * under both. Each test builds its own site from a DataJobs.Unique name, then checks what the
 * list, names and by-id routes return, the counts that updates and deletes answer, and the status
 * codes for refused input. Site names are checked for uniqueness, so the tests rely on the
 * generated names not matching any stored site.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using Xunit;

namespace Service.Tests
{
    /// <summary>Sites and groups (SitesController).</summary>
    [Collection("Service")]
    public class SitesTests
    {
        /// <summary>
        /// xUnit passes the fixture in through the constructor; the tests take both signed-in and
        /// anonymous clients from it.
        /// </summary>
        private readonly ServiceFixture service;

        public SitesTests(ServiceFixture service) => this.service = service;

        /// <summary>
        /// Builds one site with one question, one group and one point, and reads each back by a
        /// different route before renaming and deleting. Each Single() also asserts that exactly
        /// one entry matched.
        /// </summary>
        [Fact]
        public async Task A_site_and_its_group_are_created_listed_updated_and_deleted()
        {
            var admin = await service.AdministratorAsync();
            var name = DataJobs.Unique("North Landfill");
            var question = new AlphanumericQuestion { Prompt = "Weather" };

            var siteId = await admin.SendAsync<int>(HttpMethod.Post, "api/Sites/Create", new TopLevelGroup { Name = name, Questions = new List<Question> { question } });
            var groupId = await admin.SendAsync<int>(HttpMethod.Post, $"api/Sites/{siteId}/Groups/Create", new SecondLevelGroup { Name = "Cell 1" });
            var pointId = await admin.SendAsync<int>(HttpMethod.Post, "api/SamplePoints/Create", new SamplePoint { Label = "BH01", ParentTopLevelGroupId = siteId, ParentSecondLevelGroupId = groupId });

            // With levels=2 the listing carries each site's questions and groups. The later read
            // without it checks only the name.
            var all = await admin.GetAsync<TopLevelGroupList>("api/Sites?levels=2");
            var site = all.Single(s => s.Id == siteId);
            Assert.Equal("Weather", site.Questions.Single().Prompt);
            Assert.Equal(groupId, site.Groups.Single().Id);
            Assert.Contains(name, await admin.GetAsync<List<string>>("api/Sites/SitesNames"));
            Assert.Equal(name, (await admin.GetAsync<TopLevelGroupList>($"api/Sites/{siteId}?levels=2")).Single().Name);
            Assert.Equal("Cell 1", (await admin.GetAsync<SecondLevelGroupList>($"api/Sites/{siteId}/Groups")).Single().Name);
            Assert.Contains((await admin.GetAsync<SecondLevelGroupList>("api/Sites/Groups")), g => g.Id == groupId && g.ParentId == siteId);
            // A GET whose JSON body is an array of labels returns the site's points with those
            // labels. Here "BH01" finds the one point created above.
            var byLabel = await admin.SendAsync<SamplePointCollection>(HttpMethod.Get, $"api/Sites/{siteId}/SamplePoints", new[] { "BH01" });
            Assert.Equal(pointId, byLabel.Single().Id);

            // The site as read is edited and sent whole, so its questions and groups go along with
            // the new name.
            site.Name = name + " renamed";
            // Both update routes answer 1 for the one record changed.
            Assert.Equal(1, await admin.SendAsync<int>(HttpMethod.Put, "api/Sites/Update", site));
            Assert.Equal(1, await admin.SendAsync<int>(HttpMethod.Put, $"api/Sites/{siteId}/Groups/{groupId}/Update", new SecondLevelGroup { Id = groupId, ParentId = siteId, Name = "Cell 1A" }));
            Assert.Equal(name + " renamed", (await admin.GetAsync<TopLevelGroupList>($"api/Sites/{siteId}")).Single().Name);
            Assert.Equal("Cell 1A", (await admin.GetAsync<SecondLevelGroupList>($"api/Sites/{siteId}/Groups")).Single().Name);

            // For this site with one group and one point the delete answers 3. Afterwards the
            // by-id read is 404, the listing leaves the site out, and a points query for its old
            // ids finds nothing.
            Assert.Equal(3, await admin.SendAsync<int>(HttpMethod.Delete, $"api/Sites/{siteId}/Delete", null));
            Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"api/Sites/{siteId}")).StatusCode);
            Assert.DoesNotContain(await admin.GetAsync<TopLevelGroupList>("api/Sites"), s => s.Id == siteId);
            Assert.Empty(await admin.GetAsync<SamplePointCollection>($"api/SamplePoints?siteId={siteId}&groupId={groupId}"));
        }

        /// <summary>
        /// Site and group names are compared without regard to case: the upper-cased site name and
        /// "EAST" against "East" are both refused with 400, the group with "already exists". A
        /// create that sets Id is refused as well.
        /// </summary>
        [Fact]
        public async Task Names_are_unique_among_live_sites_and_groups_whatever_their_case()
        {
            var admin = await service.AdministratorAsync();
            var name = DataJobs.Unique("Quarry");
            var siteId = await admin.SendAsync<int>(HttpMethod.Post, "api/Sites/Create", new TopLevelGroup { Name = name });
            await admin.SendAsync<int>(HttpMethod.Post, $"api/Sites/{siteId}/Groups/Create", new SecondLevelGroup { Name = "East" });

            var sameSite = await admin.SendAsync(HttpMethod.Post, "api/Sites/Create", new TopLevelGroup { Name = name.ToUpperInvariant() });
            var sameGroup = await admin.SendAsync(HttpMethod.Post, $"api/Sites/{siteId}/Groups/Create", new SecondLevelGroup { Name = "EAST" });
            var withId = await admin.SendAsync(HttpMethod.Post, "api/Sites/Create", new TopLevelGroup { Id = 5, Name = DataJobs.Unique("Other") });

            Assert.Equal(HttpStatusCode.BadRequest, sameSite.StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, sameGroup.StatusCode);
            Assert.Contains("already exists", await sameGroup.Content.ReadAsStringAsync());
            Assert.Equal(HttpStatusCode.BadRequest, withId.StatusCode);

            // Once the site is deleted its name can be used again. The new id is larger than the
            // old one, so a new row was made.
            await admin.SendAsync<int>(HttpMethod.Delete, $"api/Sites/{siteId}/Delete", null);
            Assert.True(await admin.SendAsync<int>(HttpMethod.Post, "api/Sites/Create", new TopLevelGroup { Name = name }) > siteId);
        }

        /// <summary>
        /// Two groups, each with one point. Deleting "Gone" answers 2, for the group and its point,
        /// while "Kept" and K1 stay under the site.
        /// </summary>
        [Fact]
        public async Task Deleting_a_group_deletes_its_points_and_keeps_the_site()
        {
            var admin = await service.AdministratorAsync();
            var siteId = await admin.SendAsync<int>(HttpMethod.Post, "api/Sites/Create", new TopLevelGroup { Name = DataJobs.Unique("Works") });
            var kept = await admin.SendAsync<int>(HttpMethod.Post, $"api/Sites/{siteId}/Groups/Create", new SecondLevelGroup { Name = "Kept" });
            var gone = await admin.SendAsync<int>(HttpMethod.Post, $"api/Sites/{siteId}/Groups/Create", new SecondLevelGroup { Name = "Gone" });
            await admin.SendAsync<int>(HttpMethod.Post, "api/SamplePoints/Create", new SamplePoint { Label = "K1", ParentTopLevelGroupId = siteId, ParentSecondLevelGroupId = kept });
            await admin.SendAsync<int>(HttpMethod.Post, "api/SamplePoints/Create", new SamplePoint { Label = "G1", ParentTopLevelGroupId = siteId, ParentSecondLevelGroupId = gone });

            Assert.Equal(2, await admin.SendAsync<int>(HttpMethod.Delete, $"api/Sites/{siteId}/Groups/{gone}/Delete", null));

            Assert.Equal(kept, (await admin.GetAsync<SecondLevelGroupList>($"api/Sites/{siteId}/Groups")).Single().Id);
            Assert.Equal("K1", (await admin.GetAsync<SamplePointCollection>($"api/SamplePoints?siteId={siteId}")).Single().Label);
            // service.Client() sends no sign-in, so the site delete is answered 401.
            Assert.Equal(HttpStatusCode.Unauthorized, (await service.Client().SendAsync(HttpMethod.Delete, $"api/Sites/{siteId}/Delete", null)).StatusCode);
        }
    }
}
