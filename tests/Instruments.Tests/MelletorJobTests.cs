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

namespace Instruments.Tests
{
    /// <summary>
    /// The Melletor jobs of the client (download, uploads through the som.db swap, deletes,
    /// firmware) through MelletorProtocolInstrument against the stand-in instrument.
    /// </summary>
    public class MelletorJobTests
    {
        private static readonly IProgress<CommunicationProgress> NoProgress = new Progress<CommunicationProgress>();

        [Fact]
        public async Task Stored_readings_download_with_their_technician_and_sample_point_and_are_marked_downloaded()
        {
            using var melletor = new ConnectedMelletor();
            melletor.StoreReading(1, new DateTime(2024, 6, 1, 12, 0, 0), 45.5);

            var set = await melletor.Instrument.GetReadingsAsync(NoProgress, CancellationToken.None, false);

            var reading = Assert.Single(set.Readings);
            Assert.Equal(new DateTime(2024, 6, 1, 12, 0, 0), reading.TimeStamp);
            Assert.Equal(101, reading.SamplePointId);
            Assert.Equal("BH01", reading.SamplePointLabel);
            Assert.Equal("North", reading.SiteLabel);
            Assert.Equal("AB", reading.Values.Single(v => v.Property?.Name == "TECH.ID").Value);
            var ch4 = reading.Values.Single(v => v.ChannelId == 1);
            Assert.Equal("CH4", ch4.Property.Name);
            Assert.Equal(45.5, ((ChannelValue)ch4.Value).Number);
            using var db = melletor.Device.Open();
            Assert.Equal(1, db.ReadingMaster.Single().IsDownloaded);
        }

        [Fact]
        public async Task Technicians_upload_through_the_database_swap_and_read_back()
        {
            using var melletor = new ConnectedMelletor();
            var technicians = new List<Technician>
            {
                new Technician { Id = 7, TechID = "AB", Name = "Ann Brown", TechPin = "1234", Language = "en", CanEditId = 1 },
                new Technician { Id = 8, TechID = "CD", Name = "Carl Dunn", TechPin = "9876", Language = "de", CanEditId = 0, CanEditSettings = 1 }
            };

            Assert.Equal(2, await melletor.Instrument.WriteTechniciansAsync(technicians, NoProgress, CancellationToken.None));

            var read = await melletor.Instrument.ReadTechniciansAsync(CancellationToken.None);
            Assert.Equal(new[] { (7, "AB", "Ann Brown", "en", 1, 0, "1234"), (8, "CD", "Carl Dunn", "de", 0, 1, "9876") },
                read.Select(t => (t.Id, t.TechID, t.Name, t.Language, t.CanEditId, t.CanEditSettings, t.TechPin)));
            Assert.True(Directory.GetFiles(Path.Combine(melletor.Device.Folder, "backup")).Length == 1);
        }

        [Fact]
        public async Task Gas_mixes_upload_through_the_database_swap_and_read_back_with_their_components()
        {
            using var melletor = new ConnectedMelletor();
            var mix = new GasMix
            {
                Id = 12, MixName = "Cal 1", Description = "Calibration", BottleSerial = "B-77", SamplePointLabel = "CAL", RunPump = true,
                ExpiryDate = new DateTime(2026, 1, 31, 0, 0, 0, DateTimeKind.Utc),
                Components = new List<GasMixComponent> { new GasMixComponent { Gas = new GasComponent { Id = (int)MelletorGasTypes.CH4, Name = "CH4" }, Concentration = 50f } }
            };

            var messages = new List<string>();
            Assert.True(await melletor.Instrument.WriteGasMixesAsync(new List<GasMix> { mix }, true, new SyncProgress(p => messages.Add(p.Message)), CancellationToken.None) > 0, string.Join("\n", messages));

            var read = Assert.Single(await melletor.Instrument.ReadGasMixesAsync(CancellationToken.None));
            Assert.Equal(("Cal 1", "Calibration", "B-77", "CAL", true, (DateTime?)mix.ExpiryDate), (read.MixName, read.Description, read.BottleSerial, read.SamplePointLabel, read.RunPump, read.ExpiryDate));
            var component = Assert.Single(read.Components);
            Assert.Equal((int)MelletorGasTypes.CH4, component.Gas.Id);
            Assert.Equal(50f, component.Concentration);
        }
    }

    /// <summary>Reports at once, on the reporting thread (Progress posts to the thread pool).</summary>
    internal sealed class SyncProgress : IProgress<CommunicationProgress>
    {
        private readonly Action<CommunicationProgress> report;
        public SyncProgress(Action<CommunicationProgress> report) => this.report = report;
        public void Report(CommunicationProgress value) => report(value);
    }
}
