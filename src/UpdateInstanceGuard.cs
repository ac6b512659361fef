/*
 * Tells whether other running copies of an executable would stop an update from replacing it,
 * and names the mutex that lets two updaters of one file take turns.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace TCPViewerPro;

internal static class UpdateInstanceGuard
{
    /// <summary>
    /// Compares full paths ignoring case; a blank or invalid path never matches.
    /// </summary>
    internal static bool SameExePath(string? a, string? b)
    {
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
        try { return Path.GetFullPath(a).Equals(Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    /// <summary>
    /// The IDs of running processes other than excludedPid whose image is exePath.
    /// </summary>
    internal static IReadOnlyList<int> FindOtherRunningCopies(string exePath, int excludedPid)
    {
        var copies = new List<int>();
        foreach (var process in Process.GetProcesses())
        {
            using (process)
                if (process.Id != excludedPid && SameExePath(MainForm.TryReadImagePath(process.Id), exePath))
                    copies.Add(process.Id);
        }
        return copies;
    }

    internal static string BlockingMessage(IReadOnlyList<int> copies, string exeName) =>
        $"{copies.Count} other running {(copies.Count == 1 ? "copy" : "copies")} of {exeName} (PID {string.Join(", ", copies)}) " +
        "must be closed before this file can be updated.\n\nClose those windows, then try again.";

    /// <summary>
    /// Derived from the full path ignoring case, so every updater of one file asks for the same
    /// name.
    /// </summary>
    internal static string MutexNameForExecutable(string path) =>
        "TCPViewerPro_Update_" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(path).ToUpperInvariant())));
}
