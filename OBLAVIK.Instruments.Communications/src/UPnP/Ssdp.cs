/*
 * Finds UPnP devices by SSDP: one M-SEARCH datagram goes to the multicast group from a socket on a
 * free local port, and the answers that reach that socket within three seconds are parsed as
 * header lines. An answer counts only if it has a LOCATION header and its ST header equals the
 * search target exactly. Each location is kept once, in arrival order. With no answers the list is
 * empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace OBLAVIK.Instruments.Communications.UPnP
{
    /// <summary>
    /// One answer to an SSDP search: the device description's location.
    /// </summary>
    public class DeviceNotification
    {
        public string Location { get; set; }
    }

    /// <summary>
    /// SSDP (UPnP discovery): sends an M-SEARCH to the multicast group and collects the unicast
    /// answers for the search time.
    /// </summary>
    public class Ssdp
    {
        /// <summary>
        /// The standard SSDP multicast group and port.
        /// </summary>
        private static readonly IPEndPoint MulticastEndPoint = new IPEndPoint(IPAddress.Parse("239.255.255.250"), 1900);

        private static readonly TimeSpan SearchTime = TimeSpan.FromSeconds(3);

        public async Task<IEnumerable<DeviceNotification>> SearchAsync(string searchTarget)
        {
            var found = new List<DeviceNotification>();
            using var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
            // MX asks devices to answer within the same three seconds that the loop below waits.
            var request = Encoding.ASCII.GetBytes("M-SEARCH * HTTP/1.1\r\n" +
                $"HOST: {MulticastEndPoint}\r\nMAN: \"ssdp:discover\"\r\nMX: {(int)SearchTime.TotalSeconds}\r\nST: {searchTarget}\r\n\r\n");
            await udp.SendAsync(request, request.Length, MulticastEndPoint);

            var end = DateTime.UtcNow + SearchTime;
            while (DateTime.UtcNow < end)
            {
                var receive = udp.ReceiveAsync();
                // Each pass races one receive against the time left, and the loop ends when the
                // delay wins; the pending receive is left to end when the socket is disposed.
                if (await Task.WhenAny(receive, Task.Delay(end - DateTime.UtcNow)) != receive)
                {
                    break;
                }
                var headers = new Dictionary<string, string>();
                // The status line is skipped and each line is split at its first colon only, so a
                // value such as a URL with a port keeps its colons; lines with no colon are
                // dropped.
                foreach (var header in Encoding.ASCII.GetString(receive.Result.Buffer).Split("\r\n").Skip(1).Select(l => l.Split(':', 2)).Where(h => h.Length == 2))
                {
                    // Names are upper-cased so that header case does not matter; a repeated header
                    // keeps its last value.
                    headers[header[0].Trim().ToUpperInvariant()] = header[1].Trim();
                }
                // A device that answers more than once with the same location is kept only once.
                if (headers.TryGetValue("LOCATION", out var location) && headers.TryGetValue("ST", out var st)
                    && st == searchTarget && !found.Any(f => f.Location == location))
                {
                    found.Add(new DeviceNotification { Location = location });
                }
            }
            return found;
        }
    }
}
