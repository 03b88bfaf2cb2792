/*
 * Finds Melletor instruments on the local network through Zeroconf (DNS-SD) browsing and
 * resolving. Each resolved service that advertises a serial number becomes a
 * MelletorProtocolInstrument, which is passed to the Discovery manager's OnFound. DiscoverAsync
 * stores that manager in a field before MelletorDiscovery runs, so a later call replaces the
 * target for reports. Each service's text properties are merged into one dictionary to read the
 * model name and serial number. The host address and service port become the instrument's
 * connection details. Failures are logged and never thrown, and the task's result is 0 on every
 * path.
 */
namespace OBLAVIK.Instruments.Communications.MelletorProtocol
{
    using System;
    using System.Net;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Collections.Generic;
    using System.Linq;

    using Newtonsoft.Json;

    using Zeroconf;

    using Microsoft.Extensions.Logging;

    using OBLAVIK.Melletor.GasAnalyserManager.Data;

    public class CommonProtocolMelletorDiscovery : IProtocolDiscovery, IDisposable
    {
        /// <summary>
        /// Gets the name of the service.
        /// </summary>
        /// <value>The name of the service.</value>
        string ServiceName => "_oblavik-iq._tcp.local";

        private Discovery discoveryManager;
        private readonly ILogger<MelletorProtocolDiscovery> discoveryLogger;
        private readonly ILoggerFactory loggerFactory;

        public CommonProtocolMelletorDiscovery(ILoggerFactory loggerFactory)
        {
            this.loggerFactory = loggerFactory;
            // Adds a file sink to the caller's factory, so every logger later created from that
            // same factory also writes to this file.
            loggerFactory.AddFile("C:\\temp\\MelletorDiscovery.log");

            discoveryLogger = loggerFactory.CreateLogger<MelletorProtocolDiscovery>();
        }

        /// <summary>
        /// Discovers the asynchronous.
        /// </summary>
        /// <returns>The asynchronous.</returns>
        /// <param name="manager">Manager.</param>
        /// <param name="foundList">Found list.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        public Task<int> DiscoverAsync(Discovery manager, IList<IInstrument> foundList, CancellationToken cancellationToken)
        {
            // Stored so that MelletorDiscovery can report each instrument through OnFound as it is
            // resolved; the found list passed in is never filled.
            this.discoveryManager = manager;

            // Task.Run unwraps the async delegate, so the returned task completes only when
            // discovery finishes; the token cancels the start here and is also passed on to each
            // Zeroconf call.
            return Task.Run(
                () =>
                {
                    return this.MelletorDiscovery(cancellationToken);
                }, 
                cancellationToken
            );
        }
        
        /// <summary>
        /// Browses domains, resolves them to hosts, and reports each qualifying service; an
        /// OperationCanceledException from cancellation is caught by the outer handler and also
        /// yields 0.
        /// </summary>
        async Task<int> MelletorDiscovery(CancellationToken cancellationToken)
        {
            try
            {
                discoveryLogger.LogDebug($"Searching for {this.ServiceName}");
                var responses = await ZeroconfResolver.BrowseDomainsAsync(new BrowseDomainsOptions(),
                                                          null,
                                                          cancellationToken);

                if (responses.Count == 0)
                {
                    discoveryLogger.LogWarning($"No services found for {this.ServiceName}");
                    return 0;
                }

                discoveryLogger.LogInformation($"Found {responses.Count} service(s) for {this.ServiceName}");

                foreach (var key in responses.Select(r => r.Key))
                {
                    discoveryLogger.LogInformation("key: " + key);
                }

                // Resolves every browsed key in a single call; the result is the host list walked
                // below.
                var hosts = await ZeroconfResolver.ResolveAsync(responses.Select(r => r.Key), cancellationToken: cancellationToken);

                foreach (var host in hosts)
                {
                    discoveryLogger.LogInformation("response display name " + host.DisplayName);
                    discoveryLogger.LogInformation("response id " + host.Id);

                    foreach (var servicekvp in host.Services)
                    {
                        discoveryLogger.LogInformation("service key " + servicekvp.Key);

                        // Taken from the host, so every service on one host shares this address.
                        var ipAddress = host.IPAddress;
                        discoveryLogger.LogInformation("IP Address " + ipAddress);

                        // create a dictionary from the properties
                        var tmp = new Dictionary<string, string>();
                        // Properties can arrive as several dictionaries; a key repeated later
                        // overwrites the earlier value, so {dev_sn=A} then {dev_sn=B} leaves B.
                        foreach (IReadOnlyDictionary<string, string> dictionary in servicekvp.Value.Properties)
                        {
                            foreach (var kvp in dictionary)
                            {
                                discoveryLogger.LogInformation("KVP.Key " + kvp.Key + " KVP.Value " + kvp.Value);

                                tmp[kvp.Key] = kvp.Value;
                            }
                        }
                        // A missing product_name yields an empty model name, but the instrument is
                        // still reported.
                        var productname = tmp.TryGetValue("product_name", out var model) ? model : string.Empty;
                        discoveryLogger.LogInformation("model of product name " + productname);
                        
                        var sn = tmp.TryGetValue("dev_sn", out var serialNumber) ? serialNumber : string.Empty;
                        // Without a serial number the service is skipped and only logged.
                        if (!string.IsNullOrEmpty(sn))
                        {
                            discoveryLogger.LogInformation("sn " + sn);

                            discoveryLogger.LogInformation("service.Value.Port " + servicekvp.Value.Port.ToString());

                            try
                            {
                                discoveryLogger.LogInformation("Before OnFound");

                                // IPAddress.Parse throws on a malformed address; the inner catch
                                // logs it, and the loop goes on to the remaining services and
                                // hosts.
                                discoveryManager.OnFound(new MelletorProtocolInstrument(IPAddress.Parse(ipAddress), this.loggerFactory)
                                {
                                    Information = new InstrumentInformation
                                    {
                                        Platform = HardwarePlatform.Melletor,
                                        Port = servicekvp.Value.Port.ToString(),
                                        ModelName = productname,
                                        SerialNumber = sn
                                    },
                                    IsConnected = false
                                });

                                discoveryLogger.LogInformation("After OnFound");
                            }
                            catch (Exception ee)
                            {
                                discoveryLogger.LogError("ResolveCallback Exception: " + ee.Message);
                            }
                        }
                        else
                        {
                            discoveryLogger.LogInformation("sn is empty. Can't connect to device.");
                            discoveryLogger.LogInformation("IP Address for empty sn: " + ipAddress);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                discoveryLogger.LogError("Search exception: " + e.Message);
            }

            return 0;
        }
        /// <summary>
        /// Holds nothing to release; the stored manager and the logger factory are left alone.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
