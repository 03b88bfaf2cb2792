/*
 * Tests technicians and gas mixes through the service's HTTP routes. A technician's PIN is null in
 * the public by-id read, shown through the Admin route to an administrator, and given as an empty
 * string to an account in the "Users" role. It is kept in storage when an update sends it back
 * null or empty. Gas mixes are read through MixesAsync, and their components come back either as
 * stored or, with onlyppm=true, converted to ppm.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using Xunit;

namespace Service.Tests
{
    /// <summary>Technicians (TechniciansController) and gas mixes (GasMixesController).</summary>
    [Collection("Service")]
    public class TechniciansGasMixesTests
    {
        /// <summary>
        /// Supplied by xUnit through the constructor. It gives the administrator, anonymous and
        /// newly registered clients, and direct database access.
        /// </summary>
        private readonly ServiceFixture service;

        public TechniciansGasMixesTests(ServiceFixture service) => this.service = service;

        [Fact]
        public async Task A_technician_is_created_listed_without_pin_updated_and_deleted()
        {
            var admin = await service.AdministratorAsync();
            // Four hex characters from a new Guid serve as initials. The third test shows that
            // initials already in use are refused.
            var initials = Guid.NewGuid().ToString("N").Substring(0, 4);
            var name = DataJobs.Unique("Tech");

            // CanEditId is sent so the read can check that it comes back as 1.
            var id = await admin.SendAsync<int>(HttpMethod.Post, "api/Technicians", new Technician { Name = name, TechID = initials, TechPin = "4321", CanEditId = 1 });

            // The anonymous client can read a technician by id. The reply is a list, and TechPin
            // in it is null.
            var listed = (await service.Client().GetAsync<List<Technician>>($"api/Technicians/{id}")).Single();
            Assert.Equal(name, listed.Name);
            Assert.Equal(1, listed.CanEditId);
            Assert.Null(listed.TechPin);
            listed.Name = name + " Jr";
            // Saved back as it was read, without its PIN, it keeps the stored one.
            Assert.Equal(1, await admin.SendAsync<int>(HttpMethod.Put, "api/Technicians", listed));
            // The Admin route returns the stored PIN, so the update sent without a PIN kept
            // "4321".
            Assert.Equal("4321", (await admin.GetAsync<List<Technician>>($"api/Technicians/Admin/{id}")).Single().TechPin);
            listed.TechPin = "9999";
            Assert.Equal(1, await admin.SendAsync<int>(HttpMethod.Put, "api/Technicians", listed));
            Assert.Equal(name + " Jr", (await service.Client().GetAsync<List<Technician>>($"api/Technicians/{id}")).Single().Name);

            // The delete answers 1, and the by-id read then gives an empty list rather than an
            // error status.
            Assert.Equal(1, await admin.SendAsync<int>(HttpMethod.Delete, $"api/Technicians/{id}", null));
            Assert.Empty(await service.Client().GetAsync<List<Technician>>($"api/Technicians/{id}"));
        }

        [Fact]
        public async Task Pins_are_shown_only_to_a_role_allowed_to_see_them_and_kept_by_the_others_edits()
        {
            var admin = await service.AdministratorAsync();
            var id = await admin.SendAsync<int>(HttpMethod.Post, "api/Technicians", new Technician { Name = DataJobs.Unique("Pin tech"), TechID = Guid.NewGuid().ToString("N").Substring(0, 4), TechPin = "2468" });
            // Registers and signs in an account in the "Users" role. It may call the Admin route
            // but is shown an empty PIN.
            await service.RegisterAsync("pin-user", "pin-password", "Users");
            var user = await service.SignInAsync("pin-user", "pin-password");

            Assert.Equal("2468", (await admin.GetAsync<List<Technician>>($"api/Technicians/Admin/{id}")).Single().TechPin);
            var seen = (await user.GetAsync<List<Technician>>($"api/Technicians/Admin/{id}")).Single();
            Assert.Equal("", seen.TechPin);
            // The row read straight from the database does not hold the PIN as it was sent.
            using (var db = service.Database())
                Assert.NotEqual("2468", db.Technicians.Find(id).TechPin);

            // The user's edit (as the client's technician editor saves it) sends the empty PIN it was given.
            seen.Name += " renamed";
            Assert.Equal(1, await user.SendAsync<int>(HttpMethod.Put, "api/Technicians", seen));
            // The administrator still reads "2468", so an update carrying an empty PIN leaves the
            // stored one alone.
            Assert.Equal("2468", (await admin.GetAsync<List<Technician>>($"api/Technicians/Admin/{id}")).Single().TechPin);
        }

        [Fact]
        public async Task A_technician_needs_a_name_and_initials_not_in_use()
        {
            var admin = await service.AdministratorAsync();
            var initials = Guid.NewGuid().ToString("N").Substring(0, 4);
            await admin.SendAsync<int>(HttpMethod.Post, "api/Technicians", new Technician { Name = DataJobs.Unique("First"), TechID = initials });

            var same = await admin.SendAsync(HttpMethod.Post, "api/Technicians", new Technician { Name = DataJobs.Unique("Second"), TechID = initials });
            var noInitials = await admin.SendAsync(HttpMethod.Post, "api/Technicians", new Technician { Name = DataJobs.Unique("Third") });

            // Reused initials, even with a different name, are refused with a message naming
            // Initials or Name. A technician sent with no TechID is refused with "must specify an
            // Id".
            Assert.Contains("same Initials or Name", await same.Content.ReadAsStringAsync());
            Assert.Contains("must specify an Id", await noInitials.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// Names the gas only by Id, and the server fills in its name (CH4 for id 1 below). In this
        /// file UoM 3 is the percent unit and 4 the ppm unit, as the conversion checked below
        /// shows.
        /// </summary>
        private static GasMixComponent Component(int gasId, float concentration, int uom) =>
            new GasMixComponent { Gas = new GasComponent { Id = gasId }, Concentration = concentration, UoM = uom };

        /// <summary>
        /// The GasMixes reply is a JSON object. Only its item1 member, the list of mixes, is read,
        /// and filters such as Id and onlyppm travel in the query string.
        /// </summary>
        private static async Task<List<GasMix>> MixesAsync(HttpClient client, string query)
        {
            var answer = await client.GetAsync<JObject>("api/GasMixes" + query);
            return answer["item1"].ToObject<List<GasMix>>();
        }

        [Fact]
        public async Task Gas_mixes_in_percent_and_ppm_are_created_read_in_ppm_updated_and_deleted()
        {
            var admin = await service.AdministratorAsync();
            var percent = new GasMix { MixName = DataJobs.Unique("Landfill cal"), BottleSerial = "B1", ExpiryDate = new DateTime(2030, 1, 1), Components = new List<GasMixComponent> { Component(1, 60, 3), Component(2, 40, 3) } };
            var ppm = new GasMix { MixName = DataJobs.Unique("H2S cal"), BottleSerial = "B2", ExpiryDate = new DateTime(2030, 1, 1), Components = new List<GasMixComponent> { Component(4, 25, 4) } };

            percent.Id = await admin.SendAsync<int>(HttpMethod.Post, "api/GasMixes/Create", percent);
            ppm.Id = await admin.SendAsync<int>(HttpMethod.Post, "api/GasMixes/Create", ppm);

            var asStored = (await MixesAsync(admin, $"?Id={percent.Id}")).Single();
            // Without onlyppm each component keeps the concentration and unit it was sent with.
            Assert.Equal(new[] { (60f, 3), (40f, 3) }, asStored.Components.OrderBy(c => c.Gas.Id).Select(c => (c.Concentration, c.UoM)));
            Assert.Equal("CH4", asStored.Components.Single(c => c.Gas.Id == 1).Gas.Name);
            var inPpm = (await MixesAsync(admin, $"?Id={percent.Id}&onlyppm=true")).Single();
            // With onlyppm=true a percent value is multiplied by 10,000 and its unit becomes 4: 60
            // becomes 600000, and 40 becomes 400000.
            Assert.Equal(new[] { (600000f, 4), (400000f, 4) }, inPpm.Components.OrderBy(c => c.Gas.Id).Select(c => (c.Concentration, c.UoM)));
            var ppmInPpm = (await MixesAsync(admin, $"?Id={ppm.Id}&onlyppm=true")).Single().Components.Single();
            // A component already in ppm comes back unchanged, 25 with unit 4.
            Assert.Equal((25f, 4), (ppmInPpm.Concentration, ppmInPpm.UoM));

            // The update sends a new component list that drops gas 2 and adds gas 3. The read
            // after it holds only gases 1 and 3, each with MixId set to the mix's id.
            percent.Components = new List<GasMixComponent> { Component(1, 50, 3), Component(3, 5, 3) };
            Assert.Equal(HttpStatusCode.OK, (await admin.SendAsync(HttpMethod.Put, "api/GasMixes/Update", percent)).StatusCode);
            var updated = (await MixesAsync(admin, $"?Id={percent.Id}")).Single();
            Assert.Equal(new[] { (1, 50f), (3, 5f) }, updated.Components.OrderBy(c => c.Gas.Id).Select(c => (c.Gas.Id, c.Concentration)));
            Assert.All(updated.Components, c => Assert.Equal(percent.Id, c.MixId));

            // Delete takes the whole mix in the request body, and a read by its Id is empty
            // afterwards.
            Assert.Equal(HttpStatusCode.OK, (await admin.SendAsync(HttpMethod.Delete, "api/GasMixes/Delete", percent)).StatusCode);
            Assert.Empty(await MixesAsync(admin, $"?Id={percent.Id}"));
            // Posting the still-stored ppm mix again is refused with "already exists".
            Assert.Contains("already exists", await (await admin.SendAsync(HttpMethod.Post, "api/GasMixes/Create", ppm)).Content.ReadAsStringAsync());
        }
    }
}
