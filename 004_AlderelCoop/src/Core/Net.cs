/*
 * Network helpers for the launcher: a timed TCP reachability probe, parsing of a typed server
 * address, and a list of this PC's usable IPv4 addresses with VPN-looking ones first. LocalAddress
 * is the plain record that list holds. IsVpn classifies each address from its adapter's type,
 * name, description and leading bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace AlderelCoop.Core
{
    public class LocalAddress
    {
        public string Address { get; set; }
        public string Label { get; set; }      // the network adapter's name
        public bool IsVpn { get; set; }
    }

    public static class Net
    {
        /// True when a TCP connection to host:port opens within the timeout.
        public static async Task<bool> CanConnect(string host, int port, int timeoutMs)
        {
            using (var c = new TcpClient())
            {
                try
                {
                    var connect = c.ConnectAsync(host, port);
                    // When the delay finishes first, false is returned straight away; the pending
                    // connect is left running and the client is disposed as the using block ends.
                    if (await Task.WhenAny(connect, Task.Delay(timeoutMs)) != connect) return false;
                    await connect;
                    return c.Connected;
                }
                catch
                {
                    // Refused, unresolvable or otherwise failed connects all count as unreachable
                    // instead of throwing.
                    return false;
                }
            }
        }

        /// "host" or "host:port"; the port defaults to 6969.
        public static bool TryParseEndpoint(string text, out string host, out int port)
        {
            host = null;
            port = 6969;
            var t = (text ?? "").Trim();
            // Only text after the last colon is read as a port: "example.org:8080" gives host
            // example.org and port 8080.
            int colon = t.LastIndexOf(':');
            if (colon >= 0)
            {
                // A non-numeric or out-of-range port resets port to 6969 and fails the whole
                // parse, so "host:70000" returns false.
                if (!int.TryParse(t.Substring(colon + 1), out port) || port < 1 || port > 65535) { port = 6969; return false; }
                t = t.Substring(0, colon);
            }
            if (t.Length == 0 || t.Any(char.IsWhiteSpace)) return false;
            // The rest must be an IP literal or a valid DNS host name; anything else leaves host
            // null.
            if (!IPAddress.TryParse(t, out _) && Uri.CheckHostName(t) != UriHostNameType.Dns) return false;
            host = t;
            return true;
        }

        /// This PC's IPv4 addresses on adapters that are up, VPN adapters first.
        public static List<LocalAddress> LocalAddresses()
        {
            var list = new List<LocalAddress>();
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Adapters that are down and loopback adapters are skipped before their addresses
                // are looked at.
                if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                foreach (var ua in nic.GetIPProperties().UnicastAddresses)
                {
                    if (ua.Address.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(ua.Address)) continue;
                    var b = ua.Address.GetAddressBytes();
                    if (b[0] == 169 && b[1] == 254) continue;   // no DHCP answer: nobody can reach it
                    list.Add(new LocalAddress { Address = ua.Address.ToString(), Label = nic.Name, IsVpn = IsVpn(nic, b) });
                }
            }
            // LINQ ordering is stable, so VPN entries move to the front while each group keeps
            // adapter order.
            return list.OrderByDescending(a => a.IsVpn).ToList();
        }

        static bool IsVpn(NetworkInterface nic, byte[] b)
        {
            var name = (nic.Name + " " + nic.Description).ToLowerInvariant();
            return nic.NetworkInterfaceType == NetworkInterfaceType.Ppp || nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel
                || new[] { "vpn", "radmin", "hamachi", "zerotier", "tailscale", "wireguard" }.Any(name.Contains)
                || b[0] == 26 || b[0] == 25 || (b[0] == 100 && b[1] >= 64 && b[1] < 128);
        }
    }
}
