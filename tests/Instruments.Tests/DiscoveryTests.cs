/*
 * Advertises two instruments over mDNS on loopback, one with a serial number and one without, then
 * runs a WiFi discovery and collects what it reports until it signals that searching has stopped.
 * Only the instrument with a serial number should be reported. It should come back as an
 * unconnected MelletorProtocolInstrument carrying the advertised serial, product name and port.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Makaretu.Dns;
using Microsoft.Extensions.Logging.Abstractions;
using OBLAVIK.Instruments.Communications;
using OBLAVIK.Instruments.Communications.MelletorProtocol;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using Xunit;

namespace Instruments.Tests
{
    /// <summary>
    /// Discovery of Melletor instruments over mDNS, as the client starts it, with the instruments
    /// advertised on this machine by Makaretu.Dns.Multicast.
    /// </summary>
    public class DiscoveryTests
    {
        [Fact]
        public async Task A_Wifi_search_reports_each_advertised_instrument_with_a_serial_number()
        {
            // A random serial keeps this instrument apart from any other instrument seen on the
            // network.
            var serial = "GP" + Guid.NewGuid().ToString("N").Substring(0, 6);
            var instrument = new ServiceProfile("IQ-" + serial, "_oblavik-iq._tcp", 19701, new[] { IPAddress.Loopback });
            instrument.AddProperty("dev_sn", serial);
            instrument.AddProperty("product_name", "Melletor Pro");
            // An instance without a serial number can't be reported.
            var nameless = new ServiceProfile("IQ-NOSN-" + serial, "_oblavik-iq._tcp", 19702, new[] { IPAddress.Loopback });
            using var advertiser = new ServiceDiscovery();
            advertiser.Advertise(instrument);
            advertiser.Advertise(nameless);

            var discovery = new Discovery(NullLoggerFactory.Instance);
            var found = new BlockingCollection<IInstrument>();
            discovery.Found += (sender, i) => found.Add(i);
            // Completing the collection when searching ends is what lets the consuming enumeration
            // below finish.
            discovery.Searching += (sender, searching) => { if (!searching) found.CompleteAdding(); };
            discovery.BeginSearch(DiscoveryType.MelletorWIFI);

            // Also keeps anything reported on the nameless instance's port, so a report of that
            // instance would make the single-item check fail. The blocking enumeration runs on a
            // pool thread.
            var ours = await Task.Run(() => found.GetConsumingEnumerable().Where(i => i.Information.SerialNumber == serial || i.Information.Port == "19702").ToList());
            var reported = Assert.Single(ours);
            Assert.IsType<MelletorProtocolInstrument>(reported);
            Assert.Equal(serial, reported.Information.SerialNumber);
            Assert.Equal("Melletor Pro", reported.Information.ModelName);
            Assert.Equal("19701", reported.Information.Port);
            Assert.Equal(HardwarePlatform.Melletor, reported.Information.Platform);
            Assert.False(reported.IsConnected);
        }
    }
}
