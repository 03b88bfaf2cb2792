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
    /// <summary>Readings downloaded from an instrument, and the search that finds them again (ReadingsController).</summary>
    [Collection("Service")]
    public class ReadingsTests
    {
        private readonly ServiceFixture service;

        public ReadingsTests(ServiceFixture service) => this.service = service;

        /// <summary>An instrument, a download session of it and a site with a group, as the client makes them before uploading readings.</summary>
        public static async Task<(HttpClient admin, Instrument instrument, long session, int siteId, int groupId)> DownloadAsync(ServiceFixture service)
        {
            var admin = await service.AdministratorAsync();
            var instrument = new Instrument { SerialNumber = DataJobs.Unique("GA").Replace(" ", ""), ModelCode = 1, ModelName = "GA5000", FirmwareVersion = "1.2" };
            instrument.Id = await admin.SendAsync<int>(HttpMethod.Post, "api/Instruments/Create", instrument);
            var user = await admin.GetAsync<UserAccountData>("api/Account/CurrentUser");
            var session = await admin.SendAsync<long>(HttpMethod.Post, "api/Readings/DownloadActivity/Create", new ReadingDownloadActivity
            {
                InstrumentSerialNumber = instrument.SerialNumber, ComputerName = "BENCH", UserId = user.UserId, TimeDownloadedUTC = DateTime.UtcNow
            });
            var siteId = await admin.SendAsync<int>(HttpMethod.Post, "api/Sites/Create", new TopLevelGroup { Name = DataJobs.Unique("Readings site") });
            var groupId = await admin.SendAsync<int>(HttpMethod.Post, $"api/Sites/{siteId}/Groups/Create", new SecondLevelGroup { Name = "Boreholes" });
            return (admin, instrument, session, siteId, groupId);
        }

        public static ReadingValue Gas(int channelId, int uom, double number) => new ReadingValue
        {
            Property = new ReadingProperty { PropertyType = ReadingPropertyTypes.Channel, ChannelId = channelId, UoMId = uom },
            Value = new ChannelValue { Number = number, Status = ReadingStatus.Good }
        };

        public static Reading Reading(string label, int siteId, int groupId, DateTime time, params ReadingValue[] values) => new Reading
        {
            SamplePointLabel = label, SiteId = siteId, ParentSLGId = groupId, TimeStamp = time, Values = values.ToList()
        };

        private static async Task<ReadingSet> QueryAsync(HttpClient client, ReadingsQuery query) =>
            await client.SendAsync<ReadingSet>(HttpMethod.Post, "api/Readings/Query", query);

        private static double Value(Reading reading, int channelId) =>
            ((ChannelValue)reading.Values.Single(v => v.ChannelId == channelId).Value).Number;

        [Fact]
        public async Task A_downloaded_reading_is_stored_converted_calculated_with_its_answers_and_found_again()
        {
            var (admin, instrument, session, siteId, groupId) = await DownloadAsync(service);
            var reading = Reading("BH1", siteId, groupId, new DateTime(2024, 5, 1, 10, 0, 0),
                Gas(1, 3, 50), Gas(2, 4, 350000), Gas(3, 3, 2),
                new ReadingValue { Property = new ReadingProperty { PropertyType = ReadingPropertyTypes.Text, Name = "Operator note" }, Value = "Cloudy" });
            reading.Answers = new List<Answer> { new Answer { Question = new AnsweredQuestion { ID = 1, Prompt = "Cap secure?" }, Text = new List<string> { "Yes" } } };

            var readingId = await admin.SendAsync<long>(HttpMethod.Post, $"api/Readings/DownloadActivity/{session}/CreateReading/1", reading);

            var found = (await QueryAsync(admin, new ReadingsQuery { Downloadid = session })).Readings.Single();
            Assert.Equal(readingId, found.Id);
            Assert.Equal(("BH1", siteId, groupId), (found.SamplePointLabel, found.SiteId, found.ParentSLGId));
            Assert.Equal(instrument.SerialNumber, found.DownloadSession.InstrumentSerialNumber);
            Assert.Equal("admin", found.DownloadSession.UserName);
            Assert.Equal(35, Value(found, 2), 3);
            Assert.Equal(13, Value(found, 7), 3);
            Assert.Equal(13 - 2 * 3.78, Value(found, 8), 3);
            Assert.Equal(50 / 35.0, Value(found, 9), 3);
            Assert.Equal("Cloudy", found.Values.Single(v => v.Property?.Name == "Operator note").Value);
            Assert.Equal("Yes", found.Values.Single(v => v.Property?.Name == "Cap secure?").Value);
            Assert.Equal("Bal", found.Values.Single(v => v.ChannelId == 7).Property.Name);

            var properties = await admin.GetAsync<List<ReadingProperty>>("api/Readings/Properties");
            Assert.Contains(properties, p => p.Name == "Operator note" && p.PropertyType == ReadingPropertyTypes.Text);
            Assert.Contains(properties, p => p.ChannelId == 2 && p.UoMName == "%");
            var instruments = await admin.GetAsync<InstrumentList>($"api/Readings/DownloadActivity/Instruments?session={session}");
            Assert.Equal(instrument.SerialNumber, instruments.Single().SerialNumber);
        }

        [Fact]
        public async Task A_reading_moves_to_another_point_and_gets_its_calculated_channels_later()
        {
            var (admin, _, session, siteId, groupId) = await DownloadAsync(service);
            var readingId = await admin.SendAsync<long>(HttpMethod.Post, $"api/Readings/DownloadActivity/{session}/CreateReading/0",
                Reading("BH2", siteId, groupId, new DateTime(2024, 5, 2, 9, 0, 0), Gas(1, 3, 20)));
            var other = await admin.SendAsync<int>(HttpMethod.Post, "api/SamplePoints/Create", new SamplePoint { Label = "BH3", ParentTopLevelGroupId = siteId, ParentSecondLevelGroupId = groupId });

            Assert.Equal(HttpStatusCode.OK, (await admin.SendAsync(HttpMethod.Put, $"api/Readings/Update/{readingId}", other)).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await admin.SendAsync(HttpMethod.Put, $"api/Readings/Update/{readingId}/CalculatedChannels", new List<float> { 20, 30, 5 })).StatusCode);

            var found = (await QueryAsync(admin, new ReadingsQuery { Downloadid = session })).Readings.Single();
            Assert.Equal(other, found.SamplePointId);
            Assert.Equal(45, Value(found, 7), 3);
            Assert.Equal(HttpStatusCode.NotFound, (await admin.SendAsync(HttpMethod.Put, "api/Readings/Update/999999", other)).StatusCode);
        }

        [Fact]
        public async Task A_reading_is_taken_once_per_point_and_time_and_needs_a_known_instrument()
        {
            var (admin, _, session, siteId, groupId) = await DownloadAsync(service);
            var time = new DateTime(2024, 5, 3, 9, 0, 0);
            await admin.SendAsync<long>(HttpMethod.Post, $"api/Readings/DownloadActivity/{session}/CreateReading/0", Reading("BH4", siteId, groupId, time, Gas(1, 3, 1)));

            var again = await admin.SendAsync(HttpMethod.Post, $"api/Readings/DownloadActivity/{session}/CreateReading/0", Reading("BH4", siteId, groupId, time, Gas(1, 3, 2)));
            var unknown = await admin.SendAsync(HttpMethod.Post, "api/Readings/DownloadActivity/Create", new ReadingDownloadActivity { InstrumentSerialNumber = "NO-SUCH-SERIAL" });

            Assert.Contains("already exists", await again.Content.ReadAsStringAsync());
            Assert.Contains("does not exist", await unknown.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task The_search_filters_by_time_point_instrument_and_channel()
        {
            var (admin, instrument, session, siteId, groupId) = await DownloadAsync(service);
            var early = new DateTime(2023, 1, 1, 8, 0, 0);
            var late = new DateTime(2023, 1, 5, 8, 0, 0);
            await admin.SendAsync<long>(HttpMethod.Post, $"api/Readings/DownloadActivity/{session}/CreateReading/0", Reading("F1", siteId, groupId, early, Gas(1, 3, 10), Gas(3, 3, 20)));
            await admin.SendAsync<long>(HttpMethod.Post, $"api/Readings/DownloadActivity/{session}/CreateReading/0", Reading("F2", siteId, groupId, late, Gas(1, 3, 11), Gas(3, 3, 21)));
            var f2 = (await admin.GetAsync<SamplePointCollection>($"api/SamplePoints?siteId={siteId}")).Single(p => p.Label == "F2").Id;

            var byTime = await QueryAsync(admin, new ReadingsQuery { instrument = instrument.Id, FromTime = early, ToTime = early.AddDays(1) });
            var byPoint = await QueryAsync(admin, new ReadingsQuery { instrument = instrument.Id, SPIdFilters = new List<int> { f2 } });
            var byChannel = await QueryAsync(admin, new ReadingsQuery { instrument = instrument.Id, ChannelFilters = new List<int> { 3 } });
            var otherInstrument = await QueryAsync(admin, new ReadingsQuery { instrument = -1 });

            Assert.Equal("F1", byTime.Readings.Single().SamplePointLabel);
            Assert.Equal("F2", byPoint.Readings.Single().SamplePointLabel);
            Assert.Equal(new[] { "F1", "F2" }, byChannel.Readings.Select(r => r.SamplePointLabel));
            Assert.All(byChannel.Readings, r => Assert.Equal(3, r.Values.Single().ChannelId));
            Assert.Equal(3, byChannel.PropertyList.Single().ChannelId);
            Assert.Empty(otherInstrument.Readings);
        }
    }
}
