using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OBLAVIK.Instruments.Communications;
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
    }
}
