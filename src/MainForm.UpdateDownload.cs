/*
 * Part of the main window: fixed paths for per-user settings files, the data shapes behind the
 * connection grid and saved layout, small event handlers for refresh, update checks and closing,
 * and the update download routine. An update moves through one ordered path: stream into a fresh
 * staging folder under size limits, compare SHA-256, check the executable header, compare signing
 * certificates with the running copy, then start the staged file with apply-update arguments and
 * close. Any exception along that path deletes the staged file and is rethrown.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Drawing.Imaging;
using Microsoft.Win32;

namespace TCPViewerPro;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Each settings group has its own JSON file in the same per-user folder under local
    /// application data.
    /// </summary>
    static readonly string ColorSettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TCPViewerPro", "colors.json");

    static readonly string TableLayoutPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TCPViewerPro", "table-layout.json");

    static readonly string ThemePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TCPViewerPro", "theme.json");

    static readonly string UpdatePreferencesPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TCPViewerPro", "update-settings.json");

    static readonly Font ActivityStateFont = new("Segoe UI Semibold", 9f);

    /// <summary>
    /// One client, created once, serves every update request.
    /// </summary>
    static readonly HttpClient UpdateHttp = CreateUpdateHttpClient();

    async Task DownloadAndStageUpdateAsync(AvailableRelease release, string repo)
    {
        string? stagedPath = null;
        try
        {
            var updatesRoot = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "TCPViewerPro", "Updates");
            // Version, process id and a new GUID together keep attempts apart; version 2.1.0 run
            // from process 4120 stages under Updates\v2.1.0\4120-followed by 32 hex digits.
            var stagingDir = Path.Combine(updatesRoot, "v" + release.Version,
                Environment.ProcessId + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(stagingDir);
            stagedPath = Path.Combine(stagingDir, "TCPViewerPro.exe");

            SetUpdateStatus("Downloading " + release.Tag + "...");
            // Reading headers first allows the Content-Length check before any body bytes arrive,
            // and the body is then streamed to disk instead of buffered whole.
            using (var response = await UpdateHttp.GetAsync(release.AssetUrl,
                HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                // A response without Content-Length passes here; the copy loop still enforces the
                // size.
                if (response.Content.Headers.ContentLength is long length
                    && length != release.Size)
                    throw new InvalidOperationException("Release size does not match the published asset.");

                using var input = await response.Content.ReadAsStreamAsync();
                using var output = new FileStream(stagedPath,
                    FileMode.Create, FileAccess.Write, FileShare.None, 65536, true);
                var buffer = new byte[64 * 1024];
                long total = 0;
                while (true)
                {
                    int read = await input.ReadAsync(buffer);
                    if (read == 0) break;
                    total += read;
                    // The running total is checked before each write, so an oversized body stops
                    // early; with Size 10,000,000, a chunk taking total to 10,065,536 throws and
                    // is never written. The 400,000,000-byte cap applies even if Size is larger.
                    if (total > release.Size || total > 400_000_000L)
                        throw new InvalidOperationException("Download exceeds the expected release size.");
                    await output.WriteAsync(buffer.AsMemory(0, read));
                }
                // A body that ends short of the published size is rejected.
                if (total != release.Size) throw new InvalidOperationException("Download is incomplete.");
            }

            SetUpdateStatus("Checking downloaded SHA-256...");
            // The file is reopened after the write stream is disposed, so the hash covers exactly
            // what is on disk; ToHexString yields uppercase, hence the case-insensitive compare.
            using (var input = File.OpenRead(stagedPath))
            {
                var hash = Convert.ToHexString(await SHA256.HashDataAsync(input));
                if (!hash.Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Checksum mismatch. Update aborted.");
            }

            // Require MZ magic before handing the file to Process.Start.
            using (var input = File.OpenRead(stagedPath))
            {
                if (input.ReadByte() != 'M' || input.ReadByte() != 'Z')
                    throw new InvalidOperationException("Downloaded update is not a Windows executable.");
            }

            var applyingPath = Application.ExecutablePath;
            var currentSignature = SignatureVerifier.Check(applyingPath);
            var stagedSignature = SignatureVerifier.Check(stagedPath);
            // A category starting with "Verified", in any letter case, counts as trusted.
            bool currentTrusted = currentSignature.Category
                .StartsWith("Verified", StringComparison.OrdinalIgnoreCase);
            // A verified running copy allows no prompt: the update must also be verified and carry
            // the same certificate fingerprint, or the routine throws.
            if (currentTrusted)
            {
                if (!stagedSignature.Category.StartsWith("Verified", StringComparison.OrdinalIgnoreCase)
                    || !SecurityGuards.SameSignerFingerprint(
                        currentSignature.CertificateFingerprintSha256,
                        stagedSignature.CertificateFingerprintSha256))
                    throw new InvalidOperationException(
                        "The update's verified signing certificate does not match the installed application. " +
                        "Automatic update blocked; certificate rotation requires a separately verified manual upgrade.");
            }
            // With an unverified running copy the user decides; any answer but Yes returns without
            // an exception, so the catch block does not run and the staged file stays.
            if (!currentTrusted && MessageBox.Show(this,
                "The currently installed application is not publisher-verified.\n" +
                "The new release's SHA-256 matches github.com/" + repo +
                ", but that alone cannot prove the developer's identity.\n\n" +
                "New release signature: " + stagedSignature.Category +
                "\nOnly continue if this is a GitHub repository you trust.\n\nInstall anyway?",
                "Unverified update publisher", MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning) != DialogResult.Yes)
                return;

            // Each ArgumentList entry is quoted separately, passing the current executable path,
            // expected hash and this process id to the staged copy, which runs from its own
            // folder.
            var startInfo = new ProcessStartInfo(stagedPath)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(stagedPath)!
            };
            foreach (var argument in new[] { "--apply-update", applyingPath, release.Sha256, Environment.ProcessId.ToString() })
                startInfo.ArgumentList.Add(argument);
            _ = Process.Start(startInfo) ?? throw new InvalidOperationException("Could not launch the staged updater.");

            SetUpdateStatus("Installing update and restarting...");
            // The status is set before closing so it shows while the staged process takes over.
            Close();
        }
        catch
        {
            // stagedPath is still null only if failure came before the staging folder was created;
            // a cleanup error goes to debug output so the original exception is what propagates.
            if (stagedPath is not null)
            {
                try { File.Delete(stagedPath); } catch (Exception cleanupError) { Debug.WriteLine(cleanupError); }
            }
            throw;
        }
    }

    /// <summary>
    /// Serialized color settings; Colors may be absent, and HighlightExe stays true when the JSON
    /// omits it.
    /// </summary>
    sealed class ColorSettingsData
    {
        public Dictionary<string, int>? Colors { get; set; }
        public bool HighlightExe { get; set; } = true;
    }

    /// <summary>
    /// One observed connection event, stamped with the time it was seen.
    /// </summary>
    sealed record ConnectionActivity(
        DateTime SeenAt,
        string Process,
        int Pid,
        string RemoteAddress,
        int RemotePort,
        string State,
        string AddressScope);

    /// <summary>
    /// One grid row; publisher and signature fields keep their placeholder text until metadata is
    /// filled in.
    /// </summary>
    sealed class ConnectionRow
    {
        public string Protocol { get; set; } = "";
        public int Pid { get; set; }
        public string Process { get; set; } = "";
        public string LocalAddress { get; set; } = "";
        public int LocalPort { get; set; }
        public string RemoteAddress { get; set; } = "";
        public int RemotePort { get; set; }
        public string State { get; set; } = "";
        public string Path { get; set; } = "";
        public string Company { get; set; } = "Unknown";
        public string PublisherCategory { get; set; } = "Unavailable";
        public string Signer { get; set; } = "Unknown";
        public string SignatureStatus { get; set; } = "Not checked";
        public string SignatureDetail { get; set; } = "";
        public DateTime ProcessStartedUtc { get; set; } = DateTime.MinValue;
        public string Group { get; set; } = "";

        public string Key => $"{Protocol}|{Pid}|{LocalAddress}:{LocalPort}|{RemoteAddress}:{RemotePort}|{State}";
    }

    sealed record ProcessMetadata(string Name, string Path, string Company, string Category,
        string Signer, string SignatureStatus, string SignatureDetail, long Length,
        DateTime WriteTimeUtc, DateTime StartTimeUtc);

    /// <summary>
    /// Saved placement of one column; a column with no stored Visible value is shown.
    /// </summary>
    sealed class ColumnLayout
    {
        public int Order { get; set; }
        public int Width { get; set; }
        public bool Visible { get; set; } = true;
    }

    /// <summary>
    /// Column layouts for both grids, keyed by string, plus the grouping choice; both dictionaries
    /// start empty, never null, on a new instance.
    /// </summary>
    sealed class TableLayoutSettings
    {
        public Dictionary<string, ColumnLayout> Connections { get; set; } = new();
        public Dictionary<string, ColumnLayout> Processes { get; set; } = new();
        public bool GroupByProcess { get; set; }
    }

    readonly partial record struct ThemePalette(
        Color Background, Color Panel, Color Raised, Color Accent, Color SecondaryAccent,
        Color Muted, Color GridLine, Color AlternateRow, Color SelectedRow, Color DarkButton);

    /// <summary>
    /// Runs RefreshData(false) on each event it is attached to.
    /// </summary>
    void RefreshOnTick(object? sender, EventArgs e) => RefreshData(false);
    /// <summary>
    /// Refreshes at once, then starts the timer, so the first refresh does not wait a full
    /// interval.
    /// </summary>
    void RefreshAndStartTimer(object? sender, EventArgs e)
    {
        RefreshData(false);
        timer.Start();
    }

    /// <summary>
    /// async void lets the update check run as an event handler without blocking the UI thread.
    /// </summary>
    async void AutoCheckForUpdatesOnShown(object? sender, EventArgs e) => await AutoCheckForUpdatesAsync();

    /// <summary>
    /// Both timers stop before the layout is saved, so neither fires during or after the final
    /// save.
    /// </summary>
    void StopTimersAndSaveLayout(object? sender, FormClosingEventArgs e)
    {
        timer.Stop();
        layoutSaveTimer.Stop();
        SaveTableLayoutSettings();
    }
}
