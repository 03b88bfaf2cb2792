// Stand-in for the Zeroconf package (mDNS / DNS-SD browsing and resolving), which no registry here
// serves. Only the members that 004 calls are here; the multicast DNS queries and answers are
// handed on to the served Makaretu.Dns.Multicast.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Makaretu.Dns;

namespace Zeroconf
{
    /// <summary>How long a domain browse listens for answers.</summary>
    public class BrowseDomainsOptions
    {
        public TimeSpan ScanTime { get; set; } = TimeSpan.FromSeconds(2);
    }

    /// <summary>One advertised service of a host: its port and TXT records.</summary>
    public interface IService
    {
        int Port { get; }
        IReadOnlyList<IReadOnlyDictionary<string, string>> Properties { get; }
    }

    /// <summary>A host that answered, with the services it advertises keyed by service type.</summary>
    public interface IZeroconfHost
    {
        string DisplayName { get; }
        string Id { get; }
        string IPAddress { get; }
        IReadOnlyDictionary<string, IService> Services { get; }
    }

    public static class ZeroconfResolver
    {
        private const string ServicesName = "_services._dns-sd._udp.local";

        /// <summary>Lists the service types answered on the network, each with the addresses that answered it.</summary>
        public static async Task<ILookup<string, string>> BrowseDomainsAsync(BrowseDomainsOptions options = null,
            Action<string, string> callback = null, CancellationToken cancellationToken = default)
        {
            options ??= new BrowseDomainsOptions();
            var found = new List<KeyValuePair<string, string>>();
            await ListenAsync(m => m.SendQuery(ServicesName, DnsClass.IN, DnsType.PTR), (e, records) =>
            {
                foreach (var ptr in records.OfType<PTRRecord>().Where(r => Same(r.Name, ServicesName)))
                {
                    var pair = new KeyValuePair<string, string>(ptr.DomainName.ToString(), e.RemoteEndPoint.Address.ToString());
                    lock (found)
                    {
                        if (found.Contains(pair)) continue;
                        found.Add(pair);
                    }
                    callback?.Invoke(pair.Key, pair.Value);
                }
            }, options.ScanTime, cancellationToken);
            return found.ToLookup(p => p.Key, p => p.Value);
        }

        /// <summary>Resolves the instances of the given service types into hosts with their ports and TXT records.</summary>
        public static async Task<IReadOnlyList<IZeroconfHost>> ResolveAsync(IEnumerable<string> protocols,
            TimeSpan scanTime = default, CancellationToken cancellationToken = default)
        {
            var types = protocols.ToList();
            var instances = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // instance -> service type
            var sources = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // instance -> answering address
            var srv = new Dictionary<string, SRVRecord>(StringComparer.OrdinalIgnoreCase);
            var txt = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            var addresses = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // target host -> address
            await ListenAsync(m => types.ForEach(t => m.SendQuery(t, DnsClass.IN, DnsType.PTR)), (e, records) =>
            {
                lock (instances)
                {
                    foreach (var r in records)
                    {
                        var name = r.Name.ToString();
                        switch (r)
                        {
                            case PTRRecord ptr when types.Any(t => Same(r.Name, t)):
                                instances[ptr.DomainName.ToString()] = types.First(t => Same(r.Name, t));
                                sources[ptr.DomainName.ToString()] = e.RemoteEndPoint.Address.ToString();
                                break;
                            case SRVRecord s: srv[name] = s; break;
                            case TXTRecord t: txt[name] = t.Strings; break;
                            case ARecord a: addresses[name] = a.Address.ToString(); break;
                        }
                    }
                }
            }, scanTime == default ? TimeSpan.FromSeconds(2) : scanTime, cancellationToken);

            var hosts = new Dictionary<string, Host>();
            foreach (var instance in instances)
            {
                srv.TryGetValue(instance.Key, out var s);
                string address = null;
                if (s == null || !addresses.TryGetValue(s.Target.ToString(), out address))
                {
                    address = sources[instance.Key];
                }
                if (!hosts.TryGetValue(address, out var host))
                {
                    hosts[address] = host = new Host { Id = address, IPAddress = address, DisplayName = instance.Key.Split('.')[0] };
                }
                var properties = (txt.TryGetValue(instance.Key, out var strings) ? strings : new List<string>())
                    .Select(x => x.Split('=', 2)).ToDictionary(x => x[0], x => x.Length > 1 ? x[1] : string.Empty);
                host.ServiceList[instance.Value] = new Service
                {
                    Port = s?.Port ?? 0,
                    Properties = new List<IReadOnlyDictionary<string, string>> { properties }
                };
            }
            return hosts.Values.ToList();
        }

        private static bool Same(DomainName name, string text) => name.ToString().TrimEnd('.').Equals(text.TrimEnd('.'), StringComparison.OrdinalIgnoreCase);

        /// <summary>Sends the queries and hands every answer's records to the handler until the scan time is over.</summary>
        private static async Task ListenAsync(Action<MulticastService> query, Action<MessageEventArgs, List<ResourceRecord>> handler,
            TimeSpan scanTime, CancellationToken cancellationToken)
        {
            using var mdns = new MulticastService();
            mdns.AnswerReceived += (s, e) => handler(e, e.Message.Answers.Concat(e.Message.AdditionalRecords).ToList());
            mdns.Start();
            // The queries go out once, at the start of the scan. This differs from the Zeroconf
            // package, whose ResolveAsync sends the query again on retries, so an answer lost on
            // the network is not asked for again here.
            query(mdns);
            await Task.Delay(scanTime, cancellationToken);
            mdns.Stop();
        }

        private class Service : IService
        {
            public int Port { get; set; }
            public IReadOnlyList<IReadOnlyDictionary<string, string>> Properties { get; set; }
        }

        private class Host : IZeroconfHost
        {
            public Dictionary<string, IService> ServiceList { get; } = new Dictionary<string, IService>();
            public string DisplayName { get; set; }
            public string Id { get; set; }
            public string IPAddress { get; set; }
            public IReadOnlyDictionary<string, IService> Services => ServiceList;
        }
    }
}
