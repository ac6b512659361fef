/*
 * Keeps one of three colour palettes in the form's colour fields, saves the choice as JSON, and
 * repaints the main window, its grids and any open inspector dialogs by mapping each old palette
 * colour to its new counterpart. It also loads and saves update preferences and builds the update
 * settings controls. It asks the configured GitHub repository for its latest release, throttling
 * automatic checks per executable path and version. Release metadata is read with byte limits, a
 * strict tag format, expected asset URLs and a required SHA-256 digest. Once the user approves and
 * no other copy of the same EXE is running, the release goes to DownloadAndStageUpdateAsync.
 */
using System.Text.Json;
using System.Drawing.Drawing2D;
using System.Net;
using System.Net.Security;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace TCPViewerPro;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Any name other than BlueTheme or DarkTheme, including an unknown string, gets the green
    /// palette. SetPalette copies the first six colours into the live fields, and CurrentPalette
    /// reads the last four straight from this table.
    /// </summary>
    private static ThemePalette PaletteFor(string name) => name switch
    {
        BlueTheme => new ThemePalette(Color.FromArgb(12, 17, 29), Color.FromArgb(20, 29, 46), Color.FromArgb(25, 38, 59),
            Color.FromArgb(0, 210, 255), Color.FromArgb(66, 220, 160), Color.FromArgb(145, 164, 190),
            Color.FromArgb(38, 53, 75), Color.FromArgb(17, 25, 40), Color.FromArgb(31, 72, 94), Color.FromArgb(7, 20, 32)),
        DarkTheme => new ThemePalette(Color.FromArgb(12, 14, 19), Color.FromArgb(22, 25, 32), Color.FromArgb(32, 36, 46),
            Color.FromArgb(141, 184, 250), Color.FromArgb(109, 222, 178), Color.FromArgb(169, 181, 200),
            Color.FromArgb(48, 54, 66), Color.FromArgb(26, 30, 38), Color.FromArgb(45, 68, 99), Color.FromArgb(14, 20, 30)),
        _ => new ThemePalette(Color.FromArgb(7, 20, 13), Color.FromArgb(13, 35, 24), Color.FromArgb(22, 54, 37),
            Color.FromArgb(67, 235, 135), Color.FromArgb(154, 244, 105), Color.FromArgb(146, 181, 160),
            Color.FromArgb(32, 75, 49), Color.FromArgb(10, 27, 18), Color.FromArgb(24, 78, 48), Color.FromArgb(5, 35, 20))
    };

    /// <summary>
    /// The first six colours come from the live fields, not the table, so this describes what
    /// controls are actually painted with. ApplyTheme must call it before SetPalette to capture the
    /// old colours.
    /// </summary>
    private ThemePalette CurrentPalette() =>
        new(bg, panel, raisedPanel, accent, green, muted,
            PaletteFor(activeTheme).GridLine, PaletteFor(activeTheme).AlternateRow,
            PaletteFor(activeTheme).SelectedRow, PaletteFor(activeTheme).DarkButton);

    /// <summary>
    /// Does not check the name: an unknown name loads green colours but is still stored as
    /// activeTheme. LoadThemeSettings and ApplyTheme filter names first. It only sets fields and
    /// does not repaint existing controls.
    /// </summary>
    private void SetPalette(string name)
    {
        var palette = PaletteFor(name);
        bg = palette.Background; panel = palette.Panel; raisedPanel = palette.Raised;
        accent = palette.Accent; green = palette.SecondaryAccent; muted = palette.Muted;
        activeTheme = name;
    }

    private void LoadThemeSettings()
    {
        // A missing file, unreadable JSON or a null Theme all leave this green default in place.
        string selected = GreenTheme;
        try
        {
            if (File.Exists(ThemePath))
            {
                var data = JsonSerializer.Deserialize<ThemeSettingsData>(File.ReadAllText(ThemePath));
                selected = data?.Theme ?? GreenTheme;
            }
        }
        catch { /* fall back to the green theme */ }

        // A stored value other than Blue or Dark, such as an edited or misspelled name, falls back
        // to green.
        SetPalette(selected is BlueTheme or DarkTheme ? selected : GreenTheme);
    }

    private void SaveThemeSettings()
    {
        try
        {
            // CreateDirectory does nothing if the folder already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(ThemePath)!);
            var data = new ThemeSettingsData { Theme = activeTheme };
            File.WriteAllText(ThemePath, JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            // A failed save only warns. The theme stays applied in memory for this session.
            MessageBox.Show(this, $"Unable to save theme preference:\n{ex.Message}", "Theme Settings",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void ApplyTheme(string name)
    {
        if (name is not (GreenTheme or BlueTheme or DarkTheme)) return;
        // Reapplying the current theme would make before equal after, so this returns without
        // saving or repainting.
        if (activeTheme == name) return;
        // RemapColor recognises palette colours by exact value, so the old palette must be
        // captured before SetPalette overwrites the fields.
        var before = CurrentPalette();
        SetPalette(name);
        var after = CurrentPalette();
        // Saved before repainting. A save failure shows its warning and recolouring still
        // continues.
        SaveThemeSettings();

        SuspendLayout();
        try
        {
            RecolorTree(this, before, after);
            ApplyGridPalette(grid, after);
            ApplyGridPalette(processGrid, after);
            // Iterates over a copy, so the dialog list can change during recolouring without
            // breaking the loop.
            foreach (var dialog in openInspectorDialogs.ToArray())
            {
                // Disposed dialogs may still be listed. Touching their properties would throw.
                if (dialog.IsDisposed) continue;
                dialog.SuspendLayout();
                try
                {
                    RecolorTree(dialog, before, after);
                    dialog.Invalidate(true);
                }
                finally
                {
                    dialog.ResumeLayout(true);
                }
            }

            // ToolStrip items are not in any Controls collection, so RecolorTree never reaches
            // them. Here only items that use the old muted colour are moved to the new one.
            foreach (var control in Descendants(this))
                if (control is ToolStrip toolStrip)
                    foreach (ToolStripItem item in toolStrip.Items)
                        if (item.ForeColor == before.Muted) item.ForeColor = after.Muted;
            UpdateNavSelection();
            Invalidate(true);
        }
        finally
        {
            ResumeLayout(true);
        }
    }

    /// <summary>
    /// Walks the tree depth-first and lazily, yielding each child before that child's own
    /// descendants.
    /// </summary>
    private static IEnumerable<Control> Descendants(Control root)
    {
        foreach (Control child in root.Controls)
        {
            yield return child;
            foreach (Control grandchild in Descendants(child)) yield return grandchild;
        }
    }

    /// <summary>
    /// Buttons titled "CHANGE COLOR" keep their own colours, but their children are still walked.
    /// Example: a panel whose BackColor equals the old Panel colour gets the new Panel colour,
    /// while a custom colour such as Color.Red is left alone.
    /// </summary>
    private void RecolorTree(Control control, ThemePalette before, ThemePalette after)
    {
        if (control is not Button colorButton || colorButton.Text != "CHANGE COLOR")
        {
            control.BackColor = RemapColor(control.BackColor, before, after);
            control.ForeColor = RemapColor(control.ForeColor, before, after);
            if (control is Button button)
                button.FlatAppearance.MouseOverBackColor = RemapColor(button.FlatAppearance.MouseOverBackColor, before, after);
        }
        // Grid cell styles are not covered by BackColor/ForeColor, so each DataGridView gets the
        // full grid palette.
        if (control is DataGridView view) ApplyGridPalette(view, after);
        foreach (Control child in control.Controls) RecolorTree(child, before, after);
    }

    /// <summary>
    /// Checks run in this order and the first match wins. Example, green to blue: (7,20,13) becomes
    /// (12,17,29), and anything outside the old palette comes back unchanged. System.Drawing colour
    /// equality also compares named-colour state, so a known colour such as Color.White never
    /// matches these FromArgb values.
    /// </summary>
    private static Color RemapColor(Color value, ThemePalette from, ThemePalette to)
    {
        if (value == from.Background) return to.Background;
        if (value == from.Panel) return to.Panel;
        if (value == from.Raised) return to.Raised;
        if (value == from.Accent) return to.Accent;
        if (value == from.SecondaryAccent) return to.SecondaryAccent;
        if (value == from.Muted) return to.Muted;
        if (value == from.DarkButton) return to.DarkButton;
        if (value == from.GridLine) return to.GridLine;
        if (value == from.AlternateRow) return to.AlternateRow;
        if (value == from.SelectedRow) return to.SelectedRow;
        return value;
    }

    /// <summary>
    /// Sets absolute colours from the target palette rather than remapping. Cell text stays
    /// Gainsboro and selected text stays white in every theme.
    /// </summary>
    private static void ApplyGridPalette(DataGridView view, ThemePalette theme)
    {
        view.BackgroundColor = theme.Background; view.GridColor = theme.GridLine;
        view.ColumnHeadersDefaultCellStyle.BackColor = theme.Raised;
        view.ColumnHeadersDefaultCellStyle.ForeColor = theme.Accent;
        view.DefaultCellStyle.BackColor = theme.Panel;
        view.DefaultCellStyle.ForeColor = Color.Gainsboro;
        view.DefaultCellStyle.SelectionBackColor = theme.SelectedRow;
        view.DefaultCellStyle.SelectionForeColor = Color.White;
        view.AlternatingRowsDefaultCellStyle.BackColor = theme.AlternateRow;
        view.RowHeadersDefaultCellStyle.BackColor = theme.Raised;
        view.Invalidate();
    }

    private static HttpClient CreateUpdateHttpClient()
    {
        // Redirects are followed automatically, and each request gets a 45-second timeout.
        var handler = new HttpClientHandler { AllowAutoRedirect = true };
        var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(45) };
        // The GitHub API requires a User-Agent header. The assembly version is used, or 6.4.2 when
        // the assembly has no version.
        http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue(
            "TCPViewerPro",
            typeof(MainForm).Assembly.GetName().Version?.ToString(3) ?? "6.4.2"));
        http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/vnd.github+json"));
        return http;
    }

    private void LoadUpdatePreferences()
    {
        try
        {
            // A missing file leaves the current in-memory preferences unchanged.
            if (!File.Exists(UpdatePreferencesPath)) return;
            var loaded = JsonSerializer.Deserialize<UpdatePreferences>(File.ReadAllText(UpdatePreferencesPath));
            if (loaded is null) return;
            // Fields are copied one by one into the existing updatePrefs object, with null strings
            // turned into empty strings. Any read or parse error is swallowed and keeps the
            // current values.
            updatePrefs.Repository = loaded.Repository ?? "";
            updatePrefs.AutoCheck = loaded.AutoCheck;
            updatePrefs.LastCheckedUtc = loaded.LastCheckedUtc;
            updatePrefs.LastCheckedExecutablePath = loaded.LastCheckedExecutablePath ?? "";
            updatePrefs.LastCheckedExecutableVersion = loaded.LastCheckedExecutableVersion ?? "";
        }
        catch { }
    }

    private void SaveUpdatePreferences()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(UpdatePreferencesPath)!);
            File.WriteAllText(UpdatePreferencesPath, JsonSerializer.Serialize(updatePrefs,
                new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"Could not save update settings:\n{ex.Message}", "Update settings",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void BuildUpdateSettingsSection(FlowLayoutPanel scroll)
    {
        scroll.Controls.Add(new Label
        {
            Text = "APPLICATION UPDATES",
            Font = new Font("Segoe UI Semibold", 17f),
            ForeColor = accent,
            AutoSize = true,
            Margin = new Padding(4, 13, 4, 8)
        });
        // Controls are added in display order because the FlowLayoutPanel lays them out in
        // sequence.
        scroll.Controls.Add(new Label
        {
            Text = "Automatically check GitHub Releases when launching the app (at most once every 24 hours per running copy/version). Installing always requires your approval.",
            ForeColor = muted,
            Width = 580, Height = 42,
            Margin = new Padding(4, 0, 4, 6)
        });
        scroll.Controls.Add(new Label
        {
            Text = "GitHub update repository (owner/repository):",
            ForeColor = Color.White,
            AutoSize = true,
            Margin = new Padding(4, 4, 4, 5)
        });
        var repoBox = new TextBox
        {
            Text = updatePrefs.Repository,
            Width = 340,
            BackColor = raisedPanel,
            ForeColor = Color.White,
            BorderStyle = BorderStyle.FixedSingle,
            PlaceholderText = "example-owner/tcp-viewer-pro",
            Margin = new Padding(4, 0, 4, 7)
        };
        scroll.Controls.Add(repoBox);

        var autoBox = new CheckBox
        {
            Text = "Automatically check when the app starts",
            Checked = updatePrefs.AutoCheck,
            ForeColor = Color.White,
            AutoSize = true,
            Margin = new Padding(7, 4, 4, 9)
        };
        // The checkbox saves immediately, while the repository text only takes effect through SAVE
        // SOURCE.
        autoBox.CheckedChanged += (_, _) => { updatePrefs.AutoCheck = autoBox.Checked; SaveUpdatePreferences(); };
        scroll.Controls.Add(autoBox);

        scroll.Controls.Add(new Label
        {
            Text = "Multiple copies: only the EXE you opened will update. Other downloaded EXEs remain unchanged. Close any other windows using the same EXE before installing.",
            ForeColor = muted,
            Width = 600, Height = 42,
            Margin = new Padding(6, 0, 4, 10)
        });

        var buttons = new FlowLayoutPanel { Width = 490, Height = 43, WrapContents = false, BackColor = panel, Margin = new Padding(4,2,4,6) };
        var save = new Button { Text = "SAVE SOURCE", Width = 132, Height = 32, BackColor = raisedPanel, ForeColor = accent, FlatStyle = FlatStyle.Flat };
        save.FlatAppearance.BorderSize = 0;
        save.Click += (_, _) =>
        {
            var repo = repoBox.Text.Trim();
            // An empty repository is allowed and disables updates, because ValidRepo rejects ""
            // and both check paths return early.
            if (repo.Length > 0 && !ValidRepo(repo))
            {
                MessageBox.Show(this, "Enter a GitHub repository as owner/repository, with no URL or spaces.",
                    "Invalid update source", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            updatePrefs.Repository = repo;
            // Resetting to MinValue makes UtcNow minus this value far exceed 24 hours, so the next
            // launch is not throttled for the new source.
            updatePrefs.LastCheckedUtc = DateTimeOffset.MinValue;
            SaveUpdatePreferences();
            SetUpdateStatus(repo.Length == 0
                ? "Update source disabled. No automatic network requests will be made."
                : $"Saved: {repo}. Click CHECK NOW to search for a new release.");
        };
        var check = new Button { Text = "CHECK NOW", Width = 132, Height = 32, BackColor = raisedPanel, ForeColor = green, FlatStyle = FlatStyle.Flat };
        check.FlatAppearance.BorderSize = 0;
        check.Click += async (_, _) =>
        {
            // The check only ever uses the saved repository, never unsaved text in the box.
            if (repoBox.Text.Trim() != updatePrefs.Repository) { MessageBox.Show(this, "Click SAVE SOURCE first to save the repository you entered."); return; }
            await CheckForUpdatesAsync(false);
        };
        buttons.Controls.Add(save);
        buttons.Controls.Add(check);
        scroll.Controls.Add(buttons);
        // Kept in a field so SetUpdateStatus can update it later.
        updateStatusLabel = new Label
        {
            Text = updatePrefs.Repository.Length == 0
                ? "Not configured. Enter the GitHub repository that will publish your EXE releases."
                : "Release source: " + updatePrefs.Repository,
            ForeColor = muted,
            Height = 36, Width = 600,
            Margin = new Padding(5,0,4,12)
        };
        scroll.Controls.Add(updateStatusLabel);
    }

    private static bool ValidRepo(string repo)
        => Regex.IsMatch(repo, @"\A[A-Za-z0-9][A-Za-z0-9_.-]{0,99}/[A-Za-z0-9][A-Za-z0-9_.-]{0,99}\z");

    private void SetUpdateStatus(string message)
    {
        // Before the settings section exists, or after its label is disposed, the message is
        // dropped.
        if (updateStatusLabel is not null && !updateStatusLabel.IsDisposed) updateStatusLabel.Text = message;
    }

    private async Task AutoCheckForUpdatesAsync()
    {
        // Auto-check is skipped when it is turned off or the saved repository is invalid,
        // including when it is empty.
        if (!updatePrefs.AutoCheck || !ValidRepo(updatePrefs.Repository)) return;
        // The full path is compared with the saved path through UpdateInstanceGuard.SameExePath.
        // Example: the same path and version checked 10 hours ago returns here, but the same path
        // with a newer installed version goes on to check.
        var executablePath = Path.GetFullPath(Application.ExecutablePath);
        var version = (typeof(MainForm).Assembly.GetName().Version ?? new Version(0, 0)).ToString();
        // The 24-hour throttle is scoped to the running EXE and installed
        // version. A different copy or release is always allowed to prompt.
        if (UpdateInstanceGuard.SameExePath(executablePath, updatePrefs.LastCheckedExecutablePath) &&
            updatePrefs.LastCheckedExecutableVersion.Equals(version, StringComparison.Ordinal) &&
            DateTimeOffset.UtcNow - updatePrefs.LastCheckedUtc < TimeSpan.FromHours(24))
            return;
        await CheckForUpdatesAsync(true);
    }

    private async Task CheckForUpdatesAsync(bool silent)
    {
        // A call made while a check is running returns at once. For example, clicking CHECK NOW
        // during the startup auto-check does nothing.
        if (isCheckingUpdates) return;
        var repo = updatePrefs.Repository;
        if (!ValidRepo(repo))
        {
            // silent suppresses message boxes only. The status label is still updated.
            if (!silent) MessageBox.Show(this, "Set a valid GitHub owner/repository in SETTINGS first.",
                "Updates not configured", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        isCheckingUpdates = true;
        SetUpdateStatus("Checking for new releases...");
        try
        {
            var release = await FindLatestReleaseAsync(repo);
            // The throttle record is written only after the release was fetched, because failures
            // throw before this point. A failed check is therefore retried on the next launch.
            updatePrefs.LastCheckedUtc = DateTimeOffset.UtcNow;
            updatePrefs.LastCheckedExecutablePath = Path.GetFullPath(Application.ExecutablePath);
            updatePrefs.LastCheckedExecutableVersion = (typeof(MainForm).Assembly.GetName().Version ?? new Version(0, 0)).ToString();
            SaveUpdatePreferences();
            var installed = typeof(MainForm).Assembly.GetName().Version ?? new Version(0, 0);
            if (release.Version <= installed)
            {
                SetUpdateStatus($"Up to date (installed {installed}; latest {release.Version}).");
                if (!silent) MessageBox.Show(this, "You're running the latest published version.", "No update needed",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            SetUpdateStatus($"Update available: v{release.Version}. Install when you're ready.");
            // Release notes are cut to 500 characters so the dialog stays a bounded size.
            var notes = release.Notes.Length > 500 ? release.Notes.Substring(0, 500) + "..." : release.Notes;
            var targetExe = Application.ExecutablePath;
            var answer = MessageBox.Show(this,
                $"New TCP Viewer Pro release: {release.Tag}\n" +
                $"Installed: {installed}\n\n" +
                $"Publisher: github.com/{repo}\n\n" +
                $"{notes}\n\n" +
                $"This file will be updated:\n{targetExe}\n\n" +
                "Other downloaded copies are NOT updated. The app will restart. " +
                "Only trust release repositories controlled by the developer.",
                "Update available", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            // Any answer other than Yes stops here, before anything is downloaded.
            if (answer != DialogResult.Yes) return;

            // The current process ID is excluded. Any other match blocks installing.
            var conflicts = UpdateInstanceGuard.FindOtherRunningCopies(Application.ExecutablePath, Environment.ProcessId);
            if (conflicts.Count > 0)
            {
                var exeName = Path.GetFileName(Application.ExecutablePath);
                var blockMessage = UpdateInstanceGuard.BlockingMessage(conflicts, exeName);
                SetUpdateStatus("Close other windows using this executable before installing.");
                MessageBox.Show(this, blockMessage, "Other copy still running",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            await DownloadAndStageUpdateAsync(release, repo);
        }
        catch (Exception ex)
        {
            // Network errors, timeouts and JSON missing an expected property all end up here.
            SetUpdateStatus("Update check failed: " + ex.Message);
            if (!silent) MessageBox.Show(this, "Update failed:\n" + ex.Message, "Update checker",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally { isCheckingUpdates = false; }
    }

    /// <summary>
    /// Throws InvalidOperationException for any release that fails the format, URL, size or digest
    /// rules, and CheckForUpdatesAsync reports it.
    /// </summary>
    private static async Task<AvailableRelease> FindLatestReleaseAsync(string repo)
    {
        var url = new Uri($"https://api.github.com/repos/{repo}/releases/latest");
        using var response = await UpdateHttp.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        if (response.StatusCode == HttpStatusCode.NotFound)
            throw new InvalidOperationException("No public GitHub release found for that repository.");
        response.EnsureSuccessStatusCode();
        // The API body is capped at 1 MiB before parsing.
        var data = await ReadBoundedContentAsync(response.Content, 1024 * 1024);
        using var doc = JsonDocument.Parse(data);
        var root = doc.RootElement;
        var tag = root.GetProperty("tag_name").GetString() ?? "";
        // The tag must be "v" followed by three numeric parts. "v1.4.0" becomes Version 1.4.0,
        // while "v1.4" and "v1.4.0-beta" fail the pattern. TryParse also rejects parts too large
        // for an int, such as v99999999999.0.0.
        if (!Regex.IsMatch(tag, @"\Av[0-9]+\.[0-9]+\.[0-9]+\z") || !Version.TryParse(tag[1..], out var version))
            throw new InvalidOperationException("Latest release tag must be exactly vMAJOR.MINOR.PATCH.");

        var notes = root.TryGetProperty("body", out var body) ? body.GetString() ?? "" : "";
        JsonElement? exeAsset = null;
        JsonElement? shaAsset = null;
        // Asset names are matched exactly, ignoring case. If a name appears twice, the last one
        // wins.
        foreach (var candidate in root.GetProperty("assets").EnumerateArray())
        {
            var name = candidate.GetProperty("name").GetString() ?? "";
            if (name.Equals("TCPViewerPro.exe", StringComparison.OrdinalIgnoreCase))
                exeAsset = candidate;
            if (name.Equals("TCPViewerPro.exe.sha256", StringComparison.OrdinalIgnoreCase))
                shaAsset = candidate;
        }
        if (exeAsset is null) throw new InvalidOperationException("Latest release does not contain TCPViewerPro.exe.");
        var exe = exeAsset.Value;
        var downloadUrl = exe.GetProperty("browser_download_url").GetString() ?? "";
        ValidateReleaseUrl(downloadUrl, repo, tag, "TCPViewerPro.exe");
        var size = exe.GetProperty("size").GetInt64();
        // The size reported by the API must be 50,000 to 400,000,000 bytes inclusive, so 49,999 is
        // rejected.
        if (size is < 50_000 or > 400_000_000) throw new InvalidOperationException("Unexpected update executable size.");

        var digest = exe.TryGetProperty("digest", out var digestProperty) ? digestProperty.GetString() ?? "" : "";
        // Only a "sha256:" prefix is accepted, and it is stripped: "sha256:ab12…" becomes "ab12…".
        // Any other prefix leaves the digest empty.
        var sha256 = digest.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase) ? digest[7..] : "";
        // The .sha256 asset is fetched only when the API digest is missing or malformed. It is
        // read up to 4096 bytes, and a null result from the manifest parser becomes "".
        if (!ValidSha256(sha256) && shaAsset is not null)
        {
            var shaUrl = shaAsset.Value.GetProperty("browser_download_url").GetString() ?? "";
            ValidateReleaseUrl(shaUrl, repo, tag, "TCPViewerPro.exe.sha256");
            using var shaResponse = await UpdateHttp.GetAsync(shaUrl);
            shaResponse.EnsureSuccessStatusCode();
            var shaData = await ReadBoundedContentAsync(shaResponse.Content, 4096);
            sha256 = SecurityGuards.ReadReleaseSha256Manifest(System.Text.Encoding.UTF8.GetString(shaData)) ?? "";
        }
        // Without a 64-hex-digit digest the release is refused, whichever source supplied it.
        if (!ValidSha256(sha256)) throw new InvalidOperationException("Release is missing a usable SHA-256 digest. Include the GitHub asset digest or TCPViewerPro.exe.sha256.");

        return new AvailableRelease(version, tag, downloadUrl, sha256, size, notes);
    }

    /// <summary>
    /// Turns a rejected asset URL into an exception, so the release is never used.
    /// </summary>
    private static void ValidateReleaseUrl(string url, string repo, string tag, string filename)
    {
        if (!SecurityGuards.IsExpectedReleaseAssetUrl(url, repo, tag, filename))
            throw new InvalidOperationException(
                "Release URL is not the expected GitHub asset for this repository, tag and filename.");
    }

    /// <summary>
    /// There are two limits. A declared Content-Length over the limit fails before reading, and a
    /// running total catches bodies whose header is absent or understated. With a limit of 4096,
    /// reading 4096 bytes and then 1 more throws, while exactly 4096 is allowed.
    /// </summary>
    private static async Task<byte[]> ReadBoundedContentAsync(HttpContent content, int limit)
    {
        if (content.Headers.ContentLength is { } length && length > limit)
            throw new InvalidOperationException("GitHub response is larger than expected.");
        using var stream = await content.ReadAsStreamAsync();
        using var data = new MemoryStream();
        var buffer = new byte[8192];
        while (true)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length));
            if (read == 0) break;
            if (data.Length + read > limit) throw new InvalidOperationException("GitHub response exceeds allowed size.");
            data.Write(buffer, 0, read);
        }
        return data.ToArray();
    }

    /// <summary>
    /// Exactly 64 hexadecimal digits in either case are required. An empty string fails.
    /// </summary>
    private static bool ValidSha256(string sha)
        => Regex.IsMatch(sha, @"\A[0-9a-fA-F]{64}\z");

}
