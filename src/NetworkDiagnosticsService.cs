/*
 * Collects network adapter details and runs name-resolution and ping checks, returning each result
 * as a plain-text report. GetAdapters snapshots every interface into an AdapterSnapshot, turning
 * addresses, MAC and speed into display strings while keeping usable gateways as IPAddress values.
 * FormatAdapterReport renders those snapshots, and ChooseGateway with PingGatewayAsync picks one
 * gateway from the same list to ping. Typed targets pass through TryNormalizeHost before any
 * lookup or ping. No state is kept between calls; each method works only on its arguments and
 * fresh system queries.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace TCPViewerPro;

internal static class NetworkDiagnosticsService
{
    internal static bool TryNormalizeHost(string value, out string host)
    {
        host = (value ?? "").Trim();
        // Trims the input first. It then rejects empty input, anything over 253 characters,
        // embedded whitespace, slashes and a scheme separator, so URLs and paths fail before any
        // parsing. The trimmed text is still assigned to host when the check fails.
        if (host.Length is < 1 or > 253 || host.Any(char.IsWhiteSpace) || host.Contains('/') || host.Contains('\\') || host.Contains("://", StringComparison.Ordinal))
        {
            return false;
        }

        // Accepts a literal IPv4 or IPv6 address, or a name that Uri.CheckHostName classifies as a
        // DNS host name.
        return IPAddress.TryParse(host, out _) || Uri.CheckHostName(host) == UriHostNameType.Dns;
    }

    internal static string FormatSpeed(long bitsPerSecond)
    {
        // Uses decimal thresholds. For example, 2_500_000_000 gives "2.5 Gbps", 100_000_000 gives
        // "100 Mbps", and 500 falls through to "0.5 Kbps".
        if (bitsPerSecond <= 0) return "Unknown";
        if (bitsPerSecond >= 1_000_000_000L) return $"{bitsPerSecond / 1_000_000_000.0:0.##} Gbps";
        if (bitsPerSecond >= 1_000_000L) return $"{bitsPerSecond / 1_000_000.0:0.##} Mbps";
        return $"{bitsPerSecond / 1_000.0:0.##} Kbps";
    }

    internal static IReadOnlyList<AdapterSnapshot> GetAdapters()
    {
        var snapshots = new List<AdapterSnapshot>();
        foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
        {
            try
            {
                IPInterfaceProperties properties = adapter.GetIPProperties();
                // Addresses are deduplicated by their string form, so repeated entries on one
                // interface appear once.
                string[] ipv4 = properties.UnicastAddresses.Select(x => x.Address).Where(x => x.AddressFamily == AddressFamily.InterNetwork).Select(x => x.ToString()).Distinct().ToArray();
                string[] ipv6 = properties.UnicastAddresses.Select(x => x.Address).Where(x => x.AddressFamily == AddressFamily.InterNetworkV6).Select(x => x.ToString()).Distinct().ToArray();
                // Gateways stay as IPAddress values for ChooseGateway and are also joined into the
                // display string below.
                IPAddress[] gateways = properties.GatewayAddresses.Select(x => x.Address).Where(IsUsableGateway).Distinct().ToArray();
                string[] dns = properties.DnsAddresses.Select(x => x.ToString()).Distinct().ToArray();
                byte[] mac = adapter.GetPhysicalAddress().GetAddressBytes();
                // Formats the MAC as colon-separated, two-digit uppercase hex bytes; an empty
                // address becomes "Unavailable".
                string physical = mac.Length == 0 ? "Unavailable" : string.Join(":", mac.Select(x => x.ToString("X2")));
                snapshots.Add(new AdapterSnapshot(adapter.Name, adapter.OperationalStatus.ToString(), adapter.NetworkInterfaceType.ToString(), JoinOrNone(ipv4), JoinOrNone(ipv6), JoinOrNone(gateways.Select(x => x.ToString())), JoinOrNone(dns), physical, FormatSpeed(adapter.Speed), gateways));
            }
            catch (Exception ex) when (ex is NetworkInformationException or InvalidOperationException or NotSupportedException)
            {
                // An adapter whose properties cannot be read is still listed, with placeholder
                // text and no gateways, so ChooseGateway never picks it.
                snapshots.Add(new AdapterSnapshot(adapter.Name, adapter.OperationalStatus.ToString(), adapter.NetworkInterfaceType.ToString(), "Unavailable", "Unavailable", "Unavailable", "Unavailable", "Unavailable", "Unknown", Array.Empty<IPAddress>()));
            }
        }

        // Adapters that are up are listed first, then every adapter is sorted by name, ignoring
        // case.
        return snapshots.OrderBy(x => x.Status == "Up" ? 0 : 1).ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    private static string JoinOrNone(IEnumerable<string> values)
    {
        // Blank entries are dropped, so a list holding only blanks reports "None" rather than an
        // empty field.
        var items = values.Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();
        return items.Length == 0 ? "None" : string.Join(", ", items);
    }

    /// <summary>
    /// Holds the ready-to-print strings plus the filtered gateway addresses that gateway selection
    /// works from.
    /// </summary>
    internal sealed record AdapterSnapshot(string Name, string Status, string Kind, string IPv4, string IPv6, string Gateway, string Dns, string Mac, string Speed, IReadOnlyList<IPAddress> Gateways);

    internal static bool IsUsableGateway(IPAddress address)
    {
        if (IPAddress.IsLoopback(address) || address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any)) return false;
        if (address.AddressFamily == AddressFamily.InterNetwork)
        {
            byte[] b = address.GetAddressBytes();
            return b[0] is > 0 and < 224 && !(b[0] == 169 && b[1] == 254) && !address.Equals(IPAddress.Broadcast);
        }

        // Any IPv6 address that is not multicast is accepted here, and that includes link-local
        // addresses.
        return address.AddressFamily == AddressFamily.InterNetworkV6 && !address.IsIPv6Multicast;
    }

    internal static (AdapterSnapshot Adapter, IPAddress Gateway)? ChooseGateway(IReadOnlyList<AdapterSnapshot> adapters)
    {
        // Only adapters that are up are considered, with Ethernet and Wi-Fi tried first. OrderBy
        // is stable, so the incoming order is kept within each group.
        foreach (AdapterSnapshot adapter in adapters.Where(x => x.Status.Equals("Up", StringComparison.OrdinalIgnoreCase)).OrderBy(x => x.Kind is "Ethernet" or "Wireless80211" ? 0 : 1))
        {
            // Prefers an IPv4 gateway and falls back to IPv6. The first adapter that yields any
            // usable gateway wins.
            IPAddress? gateway = adapter.Gateways.Where(IsUsableGateway).OrderBy(x => x.AddressFamily == AddressFamily.InterNetwork ? 0 : 1).FirstOrDefault();
            if (gateway is not null) return (adapter, gateway);
        }

        return null;
    }

    internal static async Task<string> LookupDnsAsync(string target, CancellationToken cancellation)
    {
        if (!TryNormalizeHost(target, out string host))
        {
            throw new ArgumentException("Enter a hostname or IP address without a URL, path or port.");
        }

        IPAddress[] addresses = await Dns.GetHostAddressesAsync(host).WaitAsync(cancellation);
        var output = new StringBuilder();
        output.AppendLine($"DNS LOOKUP  {host}");
        // This count covers the raw result, while the list below shows each distinct address only
        // once.
        output.AppendLine($"Resolved addresses: {addresses.Length}");
        foreach (IPAddress address in addresses.Distinct())
        {
            output.AppendLine($"  {address.AddressFamily}: {address}");
        }

        if (addresses.Length == 0)
        {
            output.AppendLine("No addresses were returned by the configured system DNS resolver.");
        }

        output.AppendLine("Results come from Windows name resolution; this is not a DNS traffic monitor.");
        return output.ToString().TrimEnd();
    }

    internal static async Task<string> PingAsync(string target, int attempts, CancellationToken cancellation)
    {
        if (!TryNormalizeHost(target, out string host))
        {
            throw new ArgumentException("Enter a hostname or IP address without a URL, path or port.");
        }

        // Rejects any attempt count below 1 or above 4 before DNS or ICMP work starts.
        if (attempts is < 1 or > 4)
        {
            throw new ArgumentOutOfRangeException(nameof(attempts), "Use 1–4 ping attempts.");
        }

        IPAddress address;
        if (IPAddress.TryParse(host, out IPAddress? parsed))
        {
            address = parsed;
        }
        else
        {
            IPAddress[] resolved = await Dns.GetHostAddressesAsync(host).WaitAsync(cancellation);
            // Prefers the first IPv4 result, then any address at all. An empty result throws, so
            // the ping loop always has a target.
            address = resolved.FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork)
                ?? resolved.FirstOrDefault() ?? throw new InvalidOperationException("DNS returned no addresses for the ping target.");
        }

        var output = new StringBuilder();
        output.AppendLine($"PING  {host} ({address})");
        int received = 0;
        var times = new List<long>();
        for (int i = 0; i < attempts; i++)
        {
            // Checks for cancellation before every attempt, so a cancelled run stops between
            // pings.
            cancellation.ThrowIfCancellationRequested();
            // Creates a fresh Ping for each attempt and disposes it at the end of that iteration.
            using var ping = new Ping();
            try
            {
                // Each attempt waits up to 1500 ms. WaitAsync lets cancellation end the wait
                // without waiting for the reply.
                PingReply reply = await ping.SendPingAsync(address, 1500).WaitAsync(cancellation);
                if (reply.Status == IPStatus.Success)
                {
                    received++;
                    times.Add(reply.RoundtripTime);
                    output.AppendLine($"  Reply {i + 1}: {reply.RoundtripTime} ms");
                }
                else
                {
                    output.AppendLine($"  Reply {i + 1}: {reply.Status}");
                }
            }
            catch (PingException ex)
            {
                // Reports the inner exception's message when there is one, since it usually holds
                // the underlying socket error.
                output.AppendLine($"  Reply {i + 1}: {ex.InnerException?.Message ?? ex.Message}");
            }
        }

        // Integer division truncates the loss figure: with 1 of 3 replies received, (2 * 100) / 3
        // gives 66%.
        output.AppendLine($"Received: {received}/{attempts}; loss: {((attempts - received) * 100) / attempts}%");
        if (times.Count > 0)
        {
            // Statistics cover successful replies only. For replies of 10 and 15 ms, this prints
            // 10 / 12.5 / 15.
            output.AppendLine($"Latency min / avg / max: {times.Min()} / {times.Average():0.#} / {times.Max()} ms");
        }

        output.AppendLine("ICMP traffic may be blocked by a firewall; no reply does not prove the host is offline.");
        return output.ToString().TrimEnd();
    }

    internal static async Task<string> PingGatewayAsync(IReadOnlyList<AdapterSnapshot> adapters, CancellationToken cancellation)
    {
        (AdapterSnapshot adapter, IPAddress gateway)? gatewayChoice = ChooseGateway(adapters);
        if (gatewayChoice is null)
        {
            return "GATEWAY CHECK\nNo usable gateway was reported by an active network adapter.";
        }

        (AdapterSnapshot adapter, IPAddress gateway) = gatewayChoice.Value;
        // Sends two attempts to the chosen gateway through the same validation and reporting path
        // as a manual ping.
        string result = await PingAsync(gateway.ToString(), 2, cancellation);
        return "GATEWAY CHECK\nAdapter: " + adapter.Name + "\nTesting the adapter's reported gateway (not necessarily the OS-selected route).\n" + result;
    }

    internal static string FormatAdapterReport(IReadOnlyList<AdapterSnapshot> adapters)
    {
        var output = new StringBuilder();
        output.AppendLine($"NETWORK ADAPTERS  {adapters.Count} found");
        foreach (AdapterSnapshot adapter in adapters)
        {
            output.AppendLine();
            output.AppendLine($"{adapter.Name}  [{adapter.Status}]  {adapter.Kind}");
            output.AppendLine($"  IPv4: {adapter.IPv4}");
            output.AppendLine($"  IPv6: {adapter.IPv6}");
            output.AppendLine($"  Gateway: {adapter.Gateway}");
            output.AppendLine($"  DNS: {adapter.Dns}");
            output.AppendLine($"  MAC: {adapter.Mac}");
            output.AppendLine($"  Link speed: {adapter.Speed} (reported, not a throughput test)");
        }

        // Removes the trailing newline left by the last AppendLine.
        return output.ToString().TrimEnd();
    }
}
