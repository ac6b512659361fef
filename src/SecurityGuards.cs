/*
 * Static checks run before acting on processes, remote addresses, update downloads and exported
 * cells. On missing or malformed input each one gives the cautious answer: the process check
 * treats the process as critical, the snapshot match returns false, and the URL and manifest
 * checks reject anything outside a narrow pattern. The only shared state is the fixed set of
 * process names.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace TCPViewerPro;

internal static class SecurityGuards
{
    private static readonly HashSet<string> CriticalProcessNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "system", "idle", "smss", "csrss", "wininit", "winlogon", "lsass",
        "lsaiso", "services", "svchost", "fontdrvhost", "registry",
        "secure system", "memory compression"
    };

    /// <summary>
    /// Returns true, meaning protect, for a blank name, a listed name with or without ".exe", a
    /// blank path, or a path under the Windows folder. For example, "LSASS.EXE" becomes "LSASS" and
    /// matches ignoring case.
    /// </summary>
    internal static bool IsCriticalWindowsProcess(string name, string? path)
    {
        if(string.IsNullOrWhiteSpace(name)) return true;
        var normalized = name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name[..^4] : name;
        if(CriticalProcessNames.Contains(normalized)) return true;
        if(string.IsNullOrWhiteSpace(path)) return true;
        var systemRoot = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // If the Windows folder cannot be found, a process whose name is not listed counts as not
        // critical.
        if(systemRoot.Length == 0) return false;
        try
        {
            // The trailing separator keeps a sibling folder such as "C:\WindowsApps" from matching
            // the root "C:\Windows".
            var root = Path.GetFullPath(systemRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
        catch { return true; }
    }

    internal static bool IsSameProcessSnapshot(string expectedName, string? expectedPath, DateTime expectedStartUtc,
        string currentName, string? currentPath, DateTime currentStartUtc)
    {
        // A missing path or a MinValue start time means the process identity cannot be confirmed,
        // so the check returns false. It never passes by default.
        if(string.IsNullOrWhiteSpace(expectedName) || string.IsNullOrWhiteSpace(expectedPath) ||
           string.IsNullOrWhiteSpace(currentPath) || expectedStartUtc == DateTime.MinValue ||
           currentStartUtc == DateTime.MinValue) return false;
        try
        {
            return expectedName.Equals(currentName, StringComparison.OrdinalIgnoreCase)
                && Path.GetFullPath(expectedPath).Equals(Path.GetFullPath(currentPath), StringComparison.OrdinalIgnoreCase)
                && expectedStartUtc.ToUniversalTime() == currentStartUtc.ToUniversalTime();
        }
        catch { return false; }
    }

    internal static bool IsBlockableRemoteAddress(IPAddress address)
    {
        if(address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        if(IPAddress.IsLoopback(address)) return false;
        if(address.AddressFamily == AddressFamily.InterNetwork)
        {
            var b = address.GetAddressBytes();
            return b[0] > 0 && b[0] < 224 && !(b[0] == 169 && b[1] == 254);
        }
        return address.AddressFamily == AddressFamily.InterNetworkV6
            && !address.Equals(IPAddress.IPv6Any) && !address.IsIPv6Multicast
            && !address.IsIPv6LinkLocal && !address.IsIPv6SiteLocal;
    }

    /// <summary>
    /// True for 10/8, 172.16/12, 192.168/16, the 100.64/10 shared range and IPv6 fc00::/7
    /// unique-local addresses.
    /// </summary>
    internal static bool IsPrivateOrSharedAddress(IPAddress address)
    {
        if(address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        if(address.AddressFamily == AddressFamily.InterNetwork)
        {
            var b = address.GetAddressBytes();
            return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
                || (b[0] == 192 && b[1] == 168) || (b[0] == 100 && b[1] >= 64 && b[1] <= 127);
        }
        // Masking with 0xfe matches both fc and fd. For example, fd12:: has first byte 0xfd, and
        // 0xfd & 0xfe is 0xfc.
        return address.AddressFamily == AddressFamily.InterNetworkV6 && (address.GetAddressBytes()[0] & 0xfe) == 0xfc;
    }

    /// <summary>
    /// Accepts only https on github.com at the default port, with no user info, query or fragment.
    /// The path must be exactly "/owner/name/releases/download/vX.Y.Z/file", compared ignoring
    /// case, and file must be one of the two fixed names.
    /// </summary>
    internal static bool IsExpectedReleaseAssetUrl(string? url, string repo, string tag, string file)
    {
        if(string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(repo) || string.IsNullOrWhiteSpace(tag)) return false;
        if(!Regex.IsMatch(repo, @"\A[A-Za-z0-9][A-Za-z0-9_.-]{0,99}/[A-Za-z0-9][A-Za-z0-9_.-]{0,99}\z")) return false;
        if(!Regex.IsMatch(tag, @"\Av[0-9]+\.[0-9]+\.[0-9]+\z")) return false;
        if(file != "TCPViewerPro.exe" && file != "TCPViewerPro.exe.sha256") return false;
        if(!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
        return uri.Scheme == Uri.UriSchemeHttps && uri.Host.Equals("github.com", StringComparison.OrdinalIgnoreCase)
            && uri.IsDefaultPort && uri.UserInfo.Length == 0 && uri.Query.Length == 0 && uri.Fragment.Length == 0
            && uri.AbsolutePath.Equals($"/{repo}/releases/download/{tag}/{file}", StringComparison.OrdinalIgnoreCase);
    }

    internal static string? ReadReleaseSha256Manifest(string? content)
    {
        // The 4096-character cap is applied before the regex runs.
        if(content is null || content.Length > 4096) return null;
        // Matches exactly one line made of the hash, whitespace, an optional "*" binary-mode
        // marker, the executable name and at most one line ending. The returned hash is
        // lowercased.
        var match = Regex.Match(content, @"\A[ \t]*(?<hash>[a-fA-F0-9]{64})[ \t]+\*?TCPViewerPro\.exe[ \t]*(?:\r?\n)?\z",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        return match.Success ? match.Groups["hash"].Value.ToLowerInvariant() : null;
    }

    /// <summary>
    /// Null, wrong-length or non-hex values never match. Equal values that differ only in case do
    /// match.
    /// </summary>
    internal static bool SameSignerFingerprint(string? before, string? after)
        => before is { Length: 64 } && after is { Length: 64 }
           && Regex.IsMatch(before, @"\A[a-fA-F0-9]{64}\z") && Regex.IsMatch(after, @"\A[a-fA-F0-9]{64}\z")
           && before.Equals(after, StringComparison.OrdinalIgnoreCase);

    internal static string ProtectCsvFormula(string value)
    {
        if(value.Length == 0) return value;
        var trimmed = value.TrimStart(' ', '\t', '\r', '\n');
        // An apostrophe is added when the first non-whitespace character is =, +, - or @. The
        // original leading whitespace is kept. For example, " =SUM(A1)" becomes "' =SUM(A1)", and
        // "-5" is prefixed too.
        return trimmed.Length > 0 && "=+-@".Contains(trimmed[0]) ? "'" + value : value;
    }
}
