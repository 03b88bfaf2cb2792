/*
 * Drives the sampling-route endpoints of the running service through the shared "Service" fixture,
 * which hands out signed-in administrator clients. The lifecycle test builds its own site with two
 * groups and four points. That lets a route refer to a whole group in one item and to a single
 * point in another. It then checks listing, resolving into sample points, replacing and deleting
 * the route. The second test pins the error text returned when a new route has a taken name, a
 * preset Id, no name or no member list.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using Xunit;

namespace Service.Tests
{
    /// <summary>Sampling routes (RoutesController).</summary>
    [Collection("Service")]
    public class RoutesTests
    {
        /// <summary>
        /// xUnit injects the one fixture shared by every class in the "Service" collection, and
        /// classes in one collection do not run in parallel with each other.
        /// </summary>
        private readonly ServiceFixture service;

        public RoutesTests(ServiceFixture service) => this.service = service;

        [Fact]
        public async Task A_route_is_created_listed_resolved_updated_and_deleted()
        {
            // The site gets "Whole group" with W1 and W2 and "One point" with P1 and P2; only P1's
            // id is kept because the route names that point explicitly.
            var admin = await service.AdministratorAsync();
            var siteId = await admin.SendAsync<int>(HttpMethod.Post, "api/Sites/Create", new TopLevelGroup { Name = DataJobs.Unique("Route site") });
            var whole = await admin.SendAsync<int>(HttpMethod.Post, $"api/Sites/{siteId}/Groups/Create", new SecondLevelGroup { Name = "Whole group" });
            var part = await admin.SendAsync<int>(HttpMethod.Post, $"api/Sites/{siteId}/Groups/Create", new SecondLevelGroup { Name = "One point" });
            foreach (var label in new[] { "W1", "W2" })
                await admin.SendAsync<int>(HttpMethod.Post, "api/SamplePoints/Create", new SamplePoint { Label = label, ParentTopLevelGroupId = siteId, ParentSecondLevelGroupId = whole });
            var chosen = await admin.SendAsync<int>(HttpMethod.Post, "api/SamplePoints/Create", new SamplePoint { Label = "P1", ParentTopLevelGroupId = siteId, ParentSecondLevelGroupId = part });
            await admin.SendAsync<int>(HttpMethod.Post, "api/SamplePoints/Create", new SamplePoint { Label = "P2", ParentTopLevelGroupId = siteId, ParentSecondLevelGroupId = part });
            // A unique name stops repeated runs against the same database from tripping the
            // duplicate-name rule tested below.
            var name = DataJobs.Unique("Monday round");

            // Item 1 has no SamplePointId, so it stands for the whole group; item 2 names one
            // point, P1, of the other group.
            var routeId = await admin.SendAsync<int>(HttpMethod.Post, "api/Routes", new SamplingRoute
            {
                Name = name,
                List = new ObservableCollection<RouteItem>
                {
                    new RouteItem { Order = 1, TopLevelGroupId = siteId, SecondLevelGroupId = whole },
                    new RouteItem { Order = 2, TopLevelGroupId = siteId, SecondLevelGroupId = part, SamplePointId = chosen }
                }
            });

            // With getMembers=true the route comes back with its items, and Single asserts that
            // the id filter matched exactly one route.
            var listed = (await admin.GetAsync<List<SamplingRoute>>($"api/Routes/{routeId}?getMembers=true")).Single();
            Assert.Equal(name, listed.Name);
            // Ordering by Order yields item 1 with a null point, then item 2 with P1.
            Assert.Equal(new int?[] { null, chosen }, listed.List.OrderBy(i => i.Order).Select(i => i.SamplePointId));
            // The plain listing without getMembers leaves List null rather than loading the items.
            Assert.Null((await admin.GetAsync<List<SamplingRoute>>("api/Routes")).Single(r => r.Id == routeId).List);

            // Resolving expands the items into groups and points, so the whole group yields W1 and
            // W2 while the other group yields P1 but not P2.
            var resolved = (await admin.GetAsync<TopLevelGroupList>($"api/Routes/Resolved/{routeId}")).Single();
            Assert.Equal(new[] { "W1", "W2" }, resolved.Groups.Single(g => g.Id == whole).SamplePoints.Select(p => p.Label).OrderBy(l => l));
            Assert.Equal("P1", resolved.Groups.Single(g => g.Id == part).SamplePoints.Single().Label);

            listed.Name = name + " (east)";
            // The replacement item carries only the site, so resolving it covers the whole site: 2
            // points in each group gives the 4 checked below.
            listed.List = new ObservableCollection<RouteItem> { new RouteItem { Order = 1, TopLevelGroupId = siteId } };
            // The update answers 4, the count this test pins for the replacement.
            Assert.Equal(4, await admin.SendAsync<int>(HttpMethod.Put, "api/Routes", listed));
            var wholeSite = (await admin.GetAsync<TopLevelGroupList>($"api/Routes/Resolved/{routeId}")).Single();
            Assert.Equal(4, wholeSite.Groups.Sum(g => g.SamplePoints.Count));

            // Delete answers 1, and the same id query afterwards returns an empty list rather than
            // an error.
            Assert.Equal(1, await admin.SendAsync<int>(HttpMethod.Delete, $"api/Routes/{routeId}", null));
            Assert.Empty(await admin.GetAsync<List<SamplingRoute>>($"api/Routes/{routeId}"));
        }

        [Fact]
        public async Task A_new_route_needs_members_a_name_no_id_and_a_name_not_in_use()
        {
            var admin = await service.AdministratorAsync();
            var name = DataJobs.Unique("Route");
            // The first route, with an empty list, occupies the name so the lower-cased copy below
            // collides with it.
            await admin.SendAsync<int>(HttpMethod.Post, "api/Routes", new SamplingRoute { Name = name, List = new ObservableCollection<RouteItem>() });

            // Only the case differs, so name comparison is expected to ignore case.
            var same = await admin.SendAsync(HttpMethod.Post, "api/Routes", new SamplingRoute { Name = name.ToLowerInvariant(), List = new ObservableCollection<RouteItem>() });
            var withId = await admin.SendAsync(HttpMethod.Post, "api/Routes", new SamplingRoute { Id = 3, Name = DataJobs.Unique("Route"), List = new ObservableCollection<RouteItem>() });
            var noName = await admin.SendAsync(HttpMethod.Post, "api/Routes", new SamplingRoute { List = new ObservableCollection<RouteItem>() });
            // A null List is rejected as "not specified", whereas the empty list at the start is
            // accepted.
            var noList = await admin.SendAsync(HttpMethod.Post, "api/Routes", new SamplingRoute { Name = DataJobs.Unique("Route") });

            // The responses are matched on text fragments, so rewording the service's messages
            // breaks these asserts.
            Assert.Contains("same name", await same.Content.ReadAsStringAsync());
            Assert.Contains("Id of 0", await withId.Content.ReadAsStringAsync());
            Assert.Contains("specify a Name", await noName.Content.ReadAsStringAsync());
            Assert.Contains("not specified", await noList.Content.ReadAsStringAsync());
        }
    }
}
