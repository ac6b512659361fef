/*
 * Runs a short connectivity check and turns each probe into a plain-language HealthItem.
 * CheckAsync reads the adapters, pings the chosen gateway twice and a fixed public address three
 * times, then resolves example.com. Each probe yields one item: TryPingAsync and SummarizePing
 * build the ping items, and SummarizeDns builds the lookup item. Ping failures, DNS socket errors
 * and argument errors become Attention items, while cancellation of the caller's token is
 * rethrown. HealthResult gathers the items, derives an overall headline from their levels, and
 * formats a copyable text report.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace TCPViewerPro;

/// <summary>Low-frequency, bounded control-plane reachability checks for the plain-language health panel.</summary>
internal static class NetworkHealthService
{
    internal enum HealthLevel { Good, Attention, Unknown }
    internal sealed record HealthItem(string Name, HealthLevel Level, string Headline, string Explanation, string Details);
    internal sealed record HealthResult(IReadOnlyList<HealthItem> Items, IReadOnlyList<NetworkDiagnosticsService.AdapterSnapshot> Adapters, DateTime CheckedAt)
    {
        /// <summary>
        /// Levels are checked in order. If every item is Good, the checks passed. Otherwise any
        /// Attention item wins. A mix of only Good and Unknown, such as a missing gateway with the
        /// other checks passing, gives "More information is needed". An empty list counts as all
        /// Good.
        /// </summary>
        internal string Headline => Items.All(x => x.Level == HealthLevel.Good) ? "These connection checks passed" : Items.Any(x => x.Level == HealthLevel.Attention) ? "Some results need attention" : "More information is needed";
        /// <summary>
        /// Only separates the all-Good case from every other case, so Unknown and Attention results
        /// share the same text.
        /// </summary>
        internal string Explanation => Items.All(x => x.Level == HealthLevel.Good) ? "Your gateway, test server and DNS lookup responded. This is a snapshot, not a full internet speed or security test." : "See the checks below for what worked and what to try next. A failed ping may simply be blocked by a firewall.";
        internal string ToReport()
        {
            var b = new StringBuilder();
            b.AppendLine("SIMPLE NETWORK HEALTH CHECK");
            b.AppendLine($"Checked: {CheckedAt:yyyy-MM-dd HH:mm:ss}");
            b.AppendLine(Headline);
            b.AppendLine(Explanation);
            foreach(var item in Items){ b.AppendLine(); b.AppendLine($"{item.Name} [{item.Level}] — {item.Headline}"); b.AppendLine(item.Explanation); b.AppendLine(item.Details); }
            b.AppendLine(); b.AppendLine("Interpretation: ping only measures ICMP reachability; a silent host may still be online.");
            // TrimEnd removes the line break left by the last AppendLine.
            return b.ToString().TrimEnd();
        }
    }

    /// <summary>
    /// Replies holds the round-trip times of the successful probes only, so its count compared with
    /// sent decides the level. Sent must be at least 1, and replies can never outnumber sent.
    /// </summary>
    internal static HealthItem SummarizePing(string name, string target, int sent, IReadOnlyList<long> replies)
    {
        if(sent < 1) throw new ArgumentOutOfRangeException(nameof(sent));
        if(replies.Count > sent) throw new ArgumentException("More replies than probes.");
        // Average is only computed on this branch, where replies.Count equals sent and is at least
        // 1, so the list is never empty. For example, replies 10, 12 and 14 give "12 ms".
        if(replies.Count == sent) return new(name, HealthLevel.Good, $"Responded to all {sent} tests", name=="Internet test"?"The internet test server replied. This does not measure download speed or guarantee every website works.":"The selected network gateway replied. Your local router connection passed this test.", $"Target: {target}; replies: {replies.Count}/{sent}; average: {replies.Average():0.#} ms; loss: 0%.");
        // Only the exact name "Internet test" gets the internet wording; any other name is
        // described as a gateway.
        string explanation = name=="Internet test"?"Some requests did not get a reply. Check Wi-Fi, retry, or test a website. Some networks block ping.":"Your gateway did not answer every request. Check the local connection, but remember routers may block ping.";
        // Loss uses integer division and truncates. For example, 1 reply out of 3 gives 200/3,
        // shown as 66%.
        return new(name, HealthLevel.Attention, replies.Count==0?"No ping replies received":"Some ping requests timed out", explanation, $"Target: {target}; replies: {replies.Count}/{sent}; loss: {(sent-replies.Count)*100/sent}%.");
    }
    /// <summary>
    /// A non-null problem takes precedence over the address count, so a failed lookup always
    /// reports the failure text.
    /// </summary>
    internal static HealthItem SummarizeDns(int addressCount, string? problem = null)
        => problem is not null ? new HealthItem("Website names", HealthLevel.Attention, "Website name lookup failed", "This computer could not resolve the test name. Check your DNS settings or try again.", "DNS test: example.com; reason: "+problem)
         : addressCount == 0 ? new HealthItem("Website names", HealthLevel.Attention, "No addresses returned", "Your DNS lookup returned no addresses. Check network and DNS settings.", "DNS test: example.com; 0 addresses.")
         : new HealthItem("Website names", HealthLevel.Good, "Website name lookup worked", "Windows successfully looked up a website address using its configured DNS resolver.", $"DNS test: example.com; addresses returned: {addressCount}.");

    internal static async Task<HealthResult> CheckAsync(CancellationToken cancellationToken)
    {
        // The cancellation token passed to Task.Run only stops a task that has not started yet.
        // The check on the next line catches a cancellation that arrives while the adapters are
        // being read.
        var adapters = await Task.Run(NetworkDiagnosticsService.GetAdapters, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        var results = new List<HealthItem>(3);
        var gateway = NetworkDiagnosticsService.ChooseGateway(adapters);
        // A missing gateway is Unknown rather than Attention. Unless another check needs
        // attention, the overall headline then becomes "More information is needed".
        if(gateway is null) results.Add(new("Local router", HealthLevel.Unknown, "No active gateway found", "Windows did not report a usable gateway. Check whether Wi-Fi or Ethernet is connected.", "No reported default gateway on an active adapter."));
        else results.Add(await TryPingAsync("Local router", gateway.Value.Gateway, 2, cancellationToken, "Adapter: " + gateway.Value.Adapter.Name));
        results.Add(await TryPingAsync("Internet test", IPAddress.Parse(Environment.GetEnvironmentVariable("TCPVIEWERPRO_INTERNET_TEST_ADDRESS") ?? "1.1.1.1"), 3, cancellationToken, "Cloudflare public IP; ICMP only"));
        cancellationToken.ThrowIfCancellationRequested();
        // Cancellation is rethrown only when it comes from this token. Socket and argument errors
        // become an Attention item carrying the error message, and other exceptions propagate to
        // the caller.
        try { var addresses = await Dns.GetHostAddressesAsync("example.com").WaitAsync(cancellationToken); results.Add(SummarizeDns(addresses.Length)); }
        catch(OperationCanceledException) when(cancellationToken.IsCancellationRequested) { throw; }
        catch(Exception ex) when(ex is SocketException or ArgumentException) { results.Add(SummarizeDns(0, ex.Message)); }
        return new(results, adapters, DateTime.Now);
    }
    /// <summary>
    /// Sends the probes one after another, each with a new Ping and a 1500 ms timeout. Any
    /// non-Success status counts as a lost reply. WaitAsync lets cancellation abandon a ping that
    /// is still pending.
    /// </summary>
    private static async Task<HealthItem> TryPingAsync(string name, IPAddress address, int attempts, CancellationToken token, string context)
    {
        var times = new List<long>();
        try
        {
            for (int i = 0; i < attempts; i++)
            {
                token.ThrowIfCancellationRequested();
                using var ping = new Ping();
                var reply = await ping.SendPingAsync(address, 1500).WaitAsync(token);
                if(reply.Status==IPStatus.Success) times.Add(reply.RoundtripTime);
            }
            var result = SummarizePing(name, address.ToString(), attempts, times);
            // The with-expression copies the record, appending the caller's context to its
            // Details.
            return result with { Details = result.Details + " " + context };
        }
        catch(OperationCanceledException) when(token.IsCancellationRequested) { throw; }
        catch(PingException ex) { return new(name, HealthLevel.Attention, "Ping could not complete", "The network or firewall may be preventing the test; this does not prove the device is offline.", $"Target: {address}. {context}. {ex.Message}"); }
    }
}
