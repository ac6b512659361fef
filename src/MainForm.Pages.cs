/*
 * The Security Center, Connection History, Settings and About pages, the simple health check view
 * of the diagnostics page, the connection-state colours kept as JSON at ColorSettingsPath, and the
 * keyboard shortcuts.
 */
using System.Text.Json;

namespace TCPViewerPro;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// The grid is added before the header: the last added control docks first, so the header
    /// takes the top strip and the grid fills the rest.
    /// </summary>
    private TabPage BuildSecurityCenterPage()
    {
        // The security and history pages call the same helpers and differ only in five things: the
        // grid passed in, the filter choices, the flag given to RenderActivityGrid (true here,
        // false on the history page), the export name, and showClear.
        var page = Page("SECURITY CENTER");
        ConfigureActivityGrid(securityActivityGrid);
        page.Controls.Add(securityActivityGrid);
        page.Controls.Add(CreateActivityHeader("SECURITY CENTER",
            "Connections first seen in this session, by remote address type. Observations stay on this computer.",
            securityActivitySearch, "Search application, PID, address…", securityActivityScope,
            ["ALL ADDRESSES", "PUBLIC ADDRESSES", "PRIVATE / LOCAL", "OTHER ADDRESSES"],
            securityActivityCount, securityActivitySummary,
            () => RenderActivityGrid(securityActivityGrid, true),
            () => ExportActivityCsv(securityActivityGrid, "Security_Observations"),
            () => CopyActivitySelection(securityActivityGrid)));
        return page;
    }

    private TabPage BuildConnectionHistoryPage()
    {
        var page = Page("CONNECTION HISTORY");
        ConfigureActivityGrid(historyActivityGrid);
        page.Controls.Add(historyActivityGrid);
        // Only this page passes showClear: true.
        page.Controls.Add(CreateActivityHeader("CONNECTION HISTORY",
            "Every new TCP connection seen by a refresh, newest first, with its state at that moment.",
            historyActivitySearch, "Search application, PID, address, state…", historyActivityState,
            ["ALL STATES", "ESTABLISHED", "TIME-WAIT", "SYN-SENT", "OTHER STATES"],
            historyActivityCount, historyActivitySummary,
            () => RenderActivityGrid(historyActivityGrid, false),
            () => ExportActivityCsv(historyActivityGrid, "Connection_History"),
            () => CopyActivitySelection(historyActivityGrid), showClear: true));
        return page;
    }

    private TabPage BuildColorSettingsPage()
    {
        var page = Page("SETTINGS");
        var scroll = new FlowLayoutPanel { Dock = DockStyle.Fill, BackColor = panel, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(18, 10, 18, 12) };
        scroll.Controls.Add(new Label { Text = "APPEARANCE", Font = new Font("Segoe UI Semibold", 17f), ForeColor = accent, AutoSize = true, Margin = new Padding(4, 4, 4, 8) });
        scroll.Controls.Add(new Label { Text = "Theme (applied at once and kept for the next start):", ForeColor = Color.White, AutoSize = true, Margin = new Padding(4, 4, 4, 5) });
        // DropDownList allows only the three listed names. SelectedItem is set before
        // SelectedIndexChanged is subscribed, so building the page does not call ApplyTheme.
        var themes = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220, BackColor = raisedPanel, ForeColor = Color.White, Margin = new Padding(4, 0, 4, 14) };
        themes.Items.AddRange([GreenTheme, BlueTheme, DarkTheme]);
        themes.SelectedItem = activeTheme;
        themes.SelectedIndexChanged += (_, _) => ApplyTheme(themes.Text);
        scroll.Controls.Add(themes);

        scroll.Controls.Add(new Label { Text = "CONNECTION STATE COLORS", Font = new Font("Consolas", 9, FontStyle.Bold), ForeColor = accent, AutoSize = true, Margin = new Padding(4, 6, 4, 6) });
        // There is one row per dictionary key, six with the defaults. LoadColorSettings only
        // overwrites existing keys and never adds one, so the count does not grow.
        foreach (var state in connectionColors.Keys.ToList())
        {
            var row = new FlowLayoutPanel { Width = 420, Height = 40, WrapContents = false, BackColor = panel, Margin = new Padding(4, 0, 4, 2) };
            row.Controls.Add(new Label { Text = state, ForeColor = Color.White, Width = 150, Height = 34, TextAlign = ContentAlignment.MiddleLeft });
            // RecolorTree leaves buttons titled CHANGE COLOR alone, so each keeps its state colour
            // through theme changes.
            var change = Button("CHANGE COLOR", connectionColors[state], Color.FromArgb(20, 25, 35));
            // Each handler keeps its own state, because the foreach variable is fresh on every
            // pass. Cancelling the dialog changes nothing and writes nothing.
            change.Click += (_, _) =>
            {
                using var dialog = new ColorDialog { Color = connectionColors[state], FullOpen = true };
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // The chained assignment gives the button and the dictionary the same colour.
                // SaveColorSettings then writes the file and invalidates the grids, so
                // FormatConnectionCell repaints with the new colour.
                connectionColors[state] = change.BackColor = dialog.Color;
                SaveColorSettings();
            };
            row.Controls.Add(change);
            scroll.Controls.Add(row);
        }
        var highlight = new CheckBox { Text = "Highlight EXE names in the connection grid", Checked = highlightExe, ForeColor = Color.White, AutoSize = true, Margin = new Padding(7, 8, 4, 10) };
        // Every toggle rewrites the whole settings file, colours included.
        highlight.CheckedChanged += (_, _) => { highlightExe = highlight.Checked; SaveColorSettings(); };
        scroll.Controls.Add(highlight);
        BuildUpdateSettingsSection(scroll);
        page.Controls.Add(scroll);
        return page;
    }

    /// <summary>
    /// Saved colours are ARGB integers laid over the defaults; a state the program does not colour
    /// is ignored, and a missing or unreadable file keeps the defaults.
    /// </summary>
    private void LoadColorSettings()
    {
        try
        {
            if (!File.Exists(ColorSettingsPath)) return;
            var data = JsonSerializer.Deserialize<ColorSettingsData>(File.ReadAllText(ColorSettingsPath));
            if (data is null) return;
            foreach (var saved in data.Colors ?? new())
                if (connectionColors.ContainsKey(saved.Key)) connectionColors[saved.Key] = Color.FromArgb(saved.Value);
            highlightExe = data.HighlightExe;
        }
        catch { /* keep the default colours */ }
    }

    private void SaveColorSettings()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ColorSettingsPath)!);
            // ToArgb packs alpha into the top byte. An opaque colour such as (95, 230, 140) has
            // alpha 255, which makes it a negative integer in the JSON.
            var data = new ColorSettingsData { Colors = connectionColors.ToDictionary(c => c.Key, c => c.Value.ToArgb()), HighlightExe = highlightExe };
            File.WriteAllText(ColorSettingsPath, JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            // A failed write still leaves the new colour in memory for this session. Only the next
            // start falls back to the file or the defaults.
            MessageBox.Show(this, $"Unable to save color settings:\n{ex.Message}", "Color Settings", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        // This runs whether or not the save worked, so all four grids repaint with the current
        // colours.
        grid.Invalidate(); processGrid.Invalidate(); securityActivityGrid.Invalidate(); historyActivityGrid.Invalidate();
    }

    private TabPage BuildAboutPage()
    {
        TabPage tab = Page("ABOUT");
        Panel card = new() { BackColor = panel, Dock = DockStyle.Top, Height = 230, Padding = new Padding(22), Margin = new Padding(14) };
        card.Controls.Add(new Label { Text = "ABOUT", ForeColor = green, Font = new Font("Consolas", 9, FontStyle.Bold), AutoSize = true, Location = new Point(22, 22) });
        card.Controls.Add(new Label { Text = "TCP VIEWER PRO", ForeColor = accent, Font = new Font("Segoe UI Semibold", 20f), AutoSize = true, Location = new Point(22, 52) });
        card.Controls.Add(new Label { Text = "Version " + (typeof(MainForm).Assembly.GetName().Version?.ToString(3) ?? "?"), ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 11f), AutoSize = true, Location = new Point(24, 94) });
        card.Controls.Add(new Label
        {
            Text = "A live monitor of this computer's TCP and UDP endpoints and the processes that own them, with publisher signatures, a session log of new connections, network diagnostics and release updates from GitHub.",
            ForeColor = muted, Font = new Font("Segoe UI", 10f), Location = new Point(24, 126), Size = new Size(760, 62), AutoEllipsis = true
        });
        tab.Controls.Add(new Label
        {
            Text = "Monitoring reads the local connection tables only. Actions that change the system ask for confirmation first.",
            ForeColor = muted, Dock = DockStyle.Top, Height = 48, Padding = new Padding(4, 12, 4, 4)
        });
        // The card is added after the note. The last added control docks first, so the card takes
        // the top and the note sits beneath it.
        tab.Controls.Add(card);
        return tab;
    }

    /// <summary>
    /// Runs NetworkHealthService.CheckAsync through RunNetworkDiagnosticAsync, so the one-run
    /// guard, the timeout and CANCEL are shared with the advanced view, and its report also lands
    /// in the advanced results.
    /// </summary>
    private Control BuildSimpleNetworkView()
    {
        var root = new Panel { Dock = DockStyle.Fill, BackColor = bg, Padding = new Padding(10, 5, 10, 8) };
        var header = new Panel { Dock = DockStyle.Top, Height = 118, BackColor = panel };
        header.Controls.Add(new Label { Text = "SIMPLE HEALTH CHECK", Font = new Font("Segoe UI Semibold", 18), ForeColor = accent, AutoSize = true, Location = new Point(13, 6) });
        header.Controls.Add(new Label { Text = "Checks your router, an internet test server and a website name lookup, then explains what the results mean.", ForeColor = muted, AutoSize = true, Location = new Point(16, 45) });
        var results = new FlowLayoutPanel { Dock = DockStyle.Fill, BackColor = raisedPanel, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(14, 10, 14, 10) };
        // The run handler, the check and COPY REPORT all share this one variable. Null means there
        // is no finished report to copy.
        string? report = null;
        // MaximumSize 900 by 0 wraps long text at 900 pixels and leaves the height unlimited.
        void Line(string text, Color color, float size = 10f, FontStyle style = FontStyle.Regular) =>
            results.Controls.Add(new Label { Text = text, ForeColor = color, Font = new Font("Segoe UI", size, style), AutoSize = true, MaximumSize = new Size(900, 0), Margin = new Padding(3, 2, 3, 4) });
        void Show(string message, Color color) { results.Controls.Clear(); Line(message, color, 11f); }
        Show("Press RUN HEALTH CHECK to test this computer's connection.", muted);

        simpleRunButton = Button("RUN HEALTH CHECK", green, bg); simpleRunButton.Width = 170; simpleRunButton.Location = new Point(16, 74);
        simpleRunButton.Click += async (_, _) =>
        {
            // The report is cleared before each run. That way a cancelled or failed run leaves
            // null, which triggers the message at the end and stops COPY from handing out the
            // previous report.
            report = null;
            Show("Checking your connection…", muted);
            await RunNetworkDiagnosticAsync("SIMPLE HEALTH CHECK", async c =>
            {
                var result = await NetworkHealthService.CheckAsync(c);
                results.Controls.Clear();
                Line(result.Headline, accent, 14f, FontStyle.Bold);
                Line(result.Explanation, muted);
                foreach (var item in result.Items)
                {
                    // Good shows green, Attention shows amber, and any other level shows muted.
                    // These are the same values as the ESTABLISHED and TIME-WAIT defaults.
                    var level = item.Level == NetworkHealthService.HealthLevel.Good ? Color.FromArgb(95, 230, 140) : item.Level == NetworkHealthService.HealthLevel.Attention ? Color.FromArgb(255, 190, 90) : muted;
                    Line($"{item.Name}  •  {item.Level.ToString().ToUpperInvariant()}", level, 11f, FontStyle.Bold);
                    Line(item.Headline, Color.White);
                    Line(item.Explanation, muted);
                }
                // The assignment both stores and returns the text, so report is non-null only when
                // CheckAsync completed and every item was drawn.
                return report = result.ToReport();
            });
            // IsDisposed guards the case where the window closed during the await. The message
            // quotes whatever diagnosticStatus shows at that moment.
            if (report is null && !IsDisposed) Show("The check did not finish (" + diagnosticStatus.Text + "). ADVANCED shows the details.", Color.FromArgb(255, 190, 90));
        };
        // The button starts disabled, so it cannot be clicked before any run.
        simpleCancelButton = Button("CANCEL", Color.FromArgb(255, 190, 90), bg); simpleCancelButton.Location = new Point(196, 74); simpleCancelButton.Enabled = false;
        simpleCancelButton.Click += (_, _) => diagnosticCancellation?.Cancel();
        var copy = Button("COPY REPORT", accent, bg); copy.Location = new Point(326, 74);
        copy.Click += (_, _) =>
        {
            if (report is null) { footer.Text = "Run the health check first."; return; }
            Clipboard.SetText(report);
            footer.Text = "Health check report copied to clipboard.";
        };
        header.Controls.AddRange(new Control[] { simpleRunButton, simpleCancelButton, copy });
        root.Controls.Add(results);
        root.Controls.Add(header);
        return root;
    }

    /// <summary>
    /// F5 refreshes, Ctrl+P pauses or resumes, Ctrl+F goes to the connection search and Ctrl+E
    /// exports the visible connections.
    /// </summary>
    private void HandleShortcut(object? sender, KeyEventArgs e)
    {
        // F5 acts only with no modifier, so Shift+F5 is ignored. The other shortcuts compare
        // KeyData, so Ctrl+Shift+P, for example, does not match.
        if (e.KeyCode == Keys.F5 && e.Modifiers == Keys.None) RefreshData(true);
        else if (e.KeyData == (Keys.Control | Keys.P)) ToggleMonitoring();
        else if (e.KeyData == (Keys.Control | Keys.F)) { tabs.SelectedIndex = 0; search.Focus(); search.SelectAll(); }
        else if (e.KeyData == (Keys.Control | Keys.E)) ExportCsv();
        else return;
        // SuppressKeyPress also stops the KeyPress event, so the focused control receives no
        // character for the shortcut.
        e.Handled = e.SuppressKeyPress = true;
    }
}
