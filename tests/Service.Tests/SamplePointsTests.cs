/*
 * Drives the sample-point and point-profile endpoints of the running service. SiteAsync gives each
 * test a fresh site and group, so counts and label clashes depend only on what that test creates.
 * The tests cover create, read, update and delete of a point with typed property values. They also
 * check that labels are unique per site regardless of case and that a point needs its group.
 * Finally they pin the fixed placeholder point and the default profile as read through the
 * fixture's plain client.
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
    /// <summary>Sample points and their profiles (SamplePointsController, SamplePointSetupController).</summary>
    [Collection("Service")]
    public class SamplePointsTests
    {
        private readonly ServiceFixture service;

        public SamplePointsTests(ServiceFixture service) => this.service = service;

        /// <summary>
        /// Returns the administrator client with the ids so callers reuse one signed-in session;
        /// the unique site name means a second call makes a second site, which the label test
        /// relies on.
        /// </summary>
        private async Task<(HttpClient admin, int siteId, int groupId)> SiteAsync()
        {
            var admin = await service.AdministratorAsync();
            var siteId = await admin.SendAsync<int>(HttpMethod.Post, "api/Sites/Create", new TopLevelGroup { Name = DataJobs.Unique("Points site") });
            var groupId = await admin.SendAsync<int>(HttpMethod.Post, $"api/Sites/{siteId}/Groups/Create", new SecondLevelGroup { Name = "Group" });
            return (admin, siteId, groupId);
        }

        [Fact]
        public async Task A_point_with_properties_is_created_read_updated_and_deleted()
        {
            var (admin, siteId, groupId) = await SiteAsync();
            // The new group has no points yet, so the existence check starts false.
            Assert.False(await admin.GetAsync<bool>($"api/SamplePoints/IsExistsSamplePoints/{siteId}/{groupId}"));

            // The two property values carry different types, a string and a double, through the
            // same Value member.
            var id = await admin.SendAsync<int>(HttpMethod.Post, "api/SamplePoints/Create", new SamplePoint
            {
                Label = "GW1", Order = 1, ParentTopLevelGroupId = siteId, ParentSecondLevelGroupId = groupId,
                PropertyList = new List<SamplePointPropertyValue>
                {
                    new SamplePointPropertyValue { PropertyTypeId = 3, PropertyDataTypeId = 3, Value = "By the gate" },
                    new SamplePointPropertyValue { PropertyTypeId = 5, PropertyDataTypeId = 1, Value = 51.5 }
                }
            });

            Assert.True(await admin.GetAsync<bool>($"api/SamplePoints/IsExistsSamplePoints/{siteId}/{groupId}"));
            // Querying by site and group finds exactly this point, because the group is new.
            Assert.Equal(id, (await admin.GetAsync<SamplePointCollection>($"api/SamplePoints?siteId={siteId}&groupId={groupId}")).Single().Id);
            var point = await admin.GetAsync<SamplePoint>($"api/SamplePoints/{id}");
            Assert.Equal("By the gate", point.PropertyList.Single(p => p.PropertyTypeId == 3).Value);
            // Value is converted rather than compared directly, since after the JSON round trip
            // the number need not come back as a double.
            Assert.Equal(51.5, System.Convert.ToDouble(point.PropertyList.Single(p => p.PropertyTypeId == 5).Value));

            point.Label = "GW1a";
            // After one property is removed and the other edited, the update replaces the list, so
            // only one property remains when it is read back.
            point.PropertyList.RemoveAll(p => p.PropertyTypeId == 5);
            point.PropertyList.Single().Value = "Behind the gate";
            Assert.Equal(HttpStatusCode.OK, (await admin.SendAsync(HttpMethod.Put, "api/SamplePoints/Update", point)).StatusCode);
            var updated = await admin.GetAsync<SamplePoint>($"api/SamplePoints/{id}");
            Assert.Equal("GW1a", updated.Label);
            Assert.Equal("Behind the gate", updated.PropertyList.Single().Value);

            Assert.Equal(HttpStatusCode.OK, (await admin.SendAsync(HttpMethod.Delete, $"api/SamplePoints/Delete/{id}", null)).StatusCode);
            // A second delete of the same id answers NotFound, so delete is not idempotent.
            Assert.Equal(HttpStatusCode.NotFound, (await admin.SendAsync(HttpMethod.Delete, $"api/SamplePoints/Delete/{id}", null)).StatusCode);
            // With its only point gone, the group reports no points again.
            Assert.False(await admin.GetAsync<bool>($"api/SamplePoints/IsExistsSamplePoints/{siteId}/{groupId}"));
        }

        [Fact]
        public async Task A_label_is_taken_once_per_site_and_a_point_needs_its_site_and_group()
        {
            var (admin, siteId, groupId) = await SiteAsync();
            var other = await SiteAsync();
            var first = await admin.SendAsync<int>(HttpMethod.Post, "api/SamplePoints/Create", new SamplePoint { Label = "LG1", ParentTopLevelGroupId = siteId, ParentSecondLevelGroupId = groupId });

            // "lg1" differs from "LG1" only in case and is rejected in the same site.
            var again = await admin.SendAsync(HttpMethod.Post, "api/SamplePoints/Create", new SamplePoint { Label = "lg1", ParentTopLevelGroupId = siteId, ParentSecondLevelGroupId = groupId });
            // ParentSecondLevelGroupId is left unset, which the service rejects with its "No
            // second level group" message.
            var noGroup = await admin.SendAsync(HttpMethod.Post, "api/SamplePoints/Create", new SamplePoint { Label = "LG2", ParentTopLevelGroupId = siteId });
            // The same label in another site is accepted with a new id, so uniqueness is scoped to
            // the site.
            var elsewhere = await admin.SendAsync<int>(HttpMethod.Post, "api/SamplePoints/Create", new SamplePoint { Label = "LG1", ParentTopLevelGroupId = other.siteId, ParentSecondLevelGroupId = other.groupId });
            var second = await admin.SendAsync<int>(HttpMethod.Post, "api/SamplePoints/Create", new SamplePoint { Label = "LG3", ParentTopLevelGroupId = siteId, ParentSecondLevelGroupId = groupId });
            var renamed = await admin.GetAsync<SamplePoint>($"api/SamplePoints/{second}");
            // Renaming an existing point onto a taken label checks that Update enforces the same
            // rule as Create.
            renamed.Label = "LG1";

            Assert.Contains("already exists", await again.Content.ReadAsStringAsync());
            Assert.Contains("No second level group", await noGroup.Content.ReadAsStringAsync());
            Assert.NotEqual(first, elsewhere);
            Assert.Equal(HttpStatusCode.BadRequest, (await admin.SendAsync(HttpMethod.Put, "api/SamplePoints/Update", renamed)).StatusCode);
        }

        [Fact]
        public async Task NoID_point_and_the_default_profile()
        {
            var client = service.Client();

            // Reads the fixed placeholder point, whose label and parent site the asserts pin.
            var noId = await client.GetAsync<SamplePoint>("api/SamplePoints/NoID");
            var profiles = await client.GetAsync<List<SamplePointProfile>>("api/SamplePointSetup/Profiles");
            var profile = (await client.GetAsync<List<SamplePointProfile>>("api/SamplePointSetup/Profiles/1")).Single();

            Assert.Equal("********", noId.Label);
            Assert.Equal(1, noId.ParentTopLevelGroupId);
            Assert.Contains(profiles, p => p.Id == 1);
            Assert.Equal("Default", profile.Description);
            // The default profile's property count and the name of property 8 are pinned against
            // the seeded data.
            Assert.Equal(17, profile.PropertyList.Count);
            Assert.Equal("OrificeDiameter", profile.PropertyList.Single(p => p.Id == 8).Name);
        }
    }
}
