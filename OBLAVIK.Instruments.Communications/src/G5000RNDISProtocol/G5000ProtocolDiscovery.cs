using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace OBLAVIK.Instruments.Communications.G5000RNDISProtocol
{
    public class G5000ProtocolDiscovery : IProtocolDiscovery
    {
        #region Private members

        Discovery discovery;
        readonly ILogger<G5000ProtocolDiscovery> discoveryLogger;
        readonly ILoggerFactory loggerFactory;
        readonly ILogger<G5000ProtocolInstrument> g5000logger;

        private int upnpSearchIdentifier { get; set; }

        #endregion

        /// <summary>
        /// Set by the cancellation callbacks below; the waits themselves use the token's
        /// WaitHandle.
        /// </summary>
        ManualResetEvent waitCancel = new ManualResetEvent(false);

        public G5000ProtocolDiscovery(ILoggerFactory loggerFactory)
        {
            this.loggerFactory = loggerFactory;
            discoveryLogger = loggerFactory.CreateLogger<G5000ProtocolDiscovery>();
        }


        /// <summary>
        /// Runs a single search and reports each connected instrument through
        /// discoveryManager.OnFound. It then blocks the calling thread until the token is cancelled
        /// and returns 0.
        /// </summary>
        public async Task<int> DiscoverAsync(Discovery discoveryManager, IList<IInstrument> foundList, CancellationToken cancellationToken)
        {
            
            this.discovery = discoveryManager;

            discoveryLogger.LogDebug("G5000ProtocolDiscovery started SSDP search");
            UPnP.Ssdp ssdp = new UPnP.Ssdp();

            var resultList = await ssdp.SearchAsync("urn:schemas-upnp-org:service:ga5k:1");
            foreach (UPnP.DeviceNotification result in resultList)
            {
                discoveryLogger.LogDebug("G5000ProtocolDiscovery found {location}", result.Location);

                System.Uri _device = new System.Uri(result.Location);

                G5000ProtocolInstrument instrument = new G5000ProtocolInstrument("http://" + _device.Host + "/ga5k/", loggerFactory);
                if (!await instrument.ConnectAsync(true))
                {
                    continue;
                }
                discovery.OnFound(instrument);

            }

            cancellationToken.Register(() =>
            {
                waitCancel.Set();
            });

            cancellationToken.WaitHandle.WaitOne();

            discoveryLogger.LogDebug("G5000ProtocolDiscovery ended SSDP search");
            return 0;

        }


        /// <summary>
        /// Loops until a device whose Information.SerialNumber equals serialNumber connects, or
        /// until cancellation. Each pass searches, probes every device, then waits up to 5 seconds.
        /// It returns null only when cancelled, so with CancellationToken.None it keeps searching.
        /// </summary>
        public async Task<G5000ProtocolInstrument> DiscoverAsync(string serialNumber, CancellationToken cancellationToken)
        {
            UPnP.Ssdp ssdp = new UPnP.Ssdp();

            while (true)
            {
                IEnumerable<UPnP.DeviceNotification> devices = null;
                try
                {
                    devices = await ssdp.SearchAsync("urn:schemas-upnp-org:service:ga5k:1");
                }
                catch (Exception ex)
                {
                    // Wait briefly and try the search again
                    await Task.Delay(500);
                    // A failed search is retried once after 500 ms; if the retry throws too, the
                    // exception leaves this method.
                    devices = await ssdp.SearchAsync("urn:schemas-upnp-org:service:ga5k:1");
                }

                foreach (UPnP.DeviceNotification result in devices)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return null;
                    }

                    System.Uri _device = new System.Uri(result.Location);

                    G5000ProtocolInstrument instrument = new G5000ProtocolInstrument("http://" + _device.Host + "/ga5k/", loggerFactory);
                    // Because of &&, the serial number is compared only after ConnectAsync(true)
                    // succeeds. The match then gets a second ConnectAsync call, with no argument,
                    // before it is returned.
                    if (await instrument.ConnectAsync(true) && instrument.Information.SerialNumber == serialNumber)
                    {
                        await instrument.ConnectAsync();

                        return instrument;
                    }
                }

                cancellationToken.Register(() =>
                {
                    waitCancel.Set();
                });

                // Blocks the thread for up to 5 seconds before the next search, returning early
                // once the token is cancelled.
                cancellationToken.WaitHandle.WaitOne(5000);

                if (cancellationToken.IsCancellationRequested)
                {
                    return null;
                }

            }

        }



    }
}
