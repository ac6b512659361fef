/*
 * Keeps a rolling, newest-first log of observed connections and shows it in two grids: a security
 * view filtered by address type and a history view filtered by TCP state. RecordConnectionActivity
 * adds entries to the shared connectionActivity list, tagging each with an address type from
 * GetAddressScope. RenderActivityViews then redraws the summaries and the grid of the open tab
 * through FilterActivity. Copy and CSV export read the ConnectionActivity objects stored in each
 * grid row's Tag. Clearing empties the list and both grids.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Linq;
using System.Reflection;
using System.Text;

namespace TCPViewerPro;

public sealed partial class MainForm : Form
{
    private readonly List<ConnectionActivity> connectionActivity = new();
    private readonly DataGridView securityActivityGrid = new();
    private readonly DataGridView historyActivityGrid = new();
    private readonly TextBox securityActivitySearch = new();
    private readonly TextBox historyActivitySearch = new();
    private readonly ComboBox securityActivityScope = new();
    private readonly ComboBox historyActivityState = new();
    private readonly Label securityActivitySummary = new();
    private readonly Label historyActivitySummary = new();
    private readonly Label securityActivityCount = new();
    private readonly Label historyActivityCount = new();

    public MainForm()
    {
        // ToString(3) yields major.minor.build, such as "2.4.1"; a missing version shows "?".
        Text = "TCP Viewer Pro v" + (typeof(MainForm).Assembly.GetName().Version?.ToString(3) ?? "?");
        Width = 1450;
        Height = 850;
        MinimumSize = new Size(1050, 650);
        BackColor = bg;
        ForeColor = Color.White;
        Font = new Font("Segoe UI", 9f);
        StartPosition = FormStartPosition.CenterScreen;
        KeyPreview = true;
        KeyDown += HandleShortcut;
        // Preferences, theme and colours are loaded before BuildUi so the controls it creates pick
        // them up.
        LoadUpdatePreferences();
        LoadThemeSettings();
        LoadColorSettings();
        groupByProcess = ReadTableLayoutSettings().GroupByProcess;
        BuildUi();
        // A failed icon extraction is ignored and the form keeps its current icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? Icon; }
        catch { }
        timer.Tick += (_, _) => RefreshData(false);
        // The first refresh runs when the form is shown, and only then does the timer start, so no
        // tick fires before the window exists.
        Shown += (_, _) => { RefreshData(false); timer.Start(); };
        Shown += async (_, _) => await AutoCheckForUpdatesAsync();
        FormClosing += (_, _) =>
        {
            // Both timers stop before the layout is saved, so no tick can change the grids while
            // the settings are written.
            timer.Stop();
            layoutSaveTimer.Stop();
            SaveTableLayoutSettings();
        };
    }

    /// <summary>
    /// Builds the heading strip shared by both activity tabs. The caller passes in its own search
    /// box, filter combo and labels, so the header positions and wires controls that the form keeps
    /// as fields.
    /// </summary>
    private Panel CreateActivityHeader(
        string title, string description, TextBox searchBox, string searchPrompt,
        ComboBox filterBox, string[] filters, Label matchesLabel, Label summaryLabel,
        Action applyFilter, Action export, Action copy, bool showClear = false)
    {
        // The local panel shadows the field of the same name, so this.panel is needed to read the
        // colour field. AutoScrollMinSize adds scrollbars once the strip is narrower than 890
        // pixels.
        var panel = new Panel { Dock = DockStyle.Top, Height = 164, BackColor = this.panel, AutoScroll = true, AutoScrollMinSize = new Size(890, 161) };
        var heading = new Label { Text = title, Location = new Point(16, 9), Width = 835, Height = 37, Font = new Font("Segoe UI Semibold", 17), ForeColor = accent, AutoEllipsis = true };
        var info = new Label { Text = description, Location = new Point(17, 47), Width = 835, Height = 30, ForeColor = muted, Font = new Font("Segoe UI", 9.5f), AutoEllipsis = true };
        searchBox.Location = new Point(16, 83); searchBox.Size = new Size(254, 31); searchBox.PlaceholderText = searchPrompt; StyleText(searchBox);
        searchBox.TextChanged += (_, _) => applyFilter();
        filterBox.DropDownStyle = ComboBoxStyle.DropDownList;
        filterBox.Location = new Point(280, 83); filterBox.Size = new Size(180, 31);
        filterBox.BackColor = raisedPanel; filterBox.ForeColor = Color.White; filterBox.Font = new Font("Segoe UI", 9f);
        // SelectedIndex is set before the change handler is attached, so choosing the first entry
        // here does not run applyFilter during construction.
        filterBox.Items.AddRange(filters); filterBox.SelectedIndex = 0;
        filterBox.SelectedIndexChanged += (_, _) => applyFilter();
        var exportButton = Button("EXPORT CSV", green, bg); exportButton.Location = new Point(470, 81); exportButton.Size = new Size(122, 34);
        exportButton.Click += (_, _) => export();
        var copyButton = Button("COPY SELECTED", accent, bg); copyButton.Location = new Point(602, 81); copyButton.Size = new Size(125, 34);
        copyButton.Click += (_, _) => copy();
        panel.Controls.AddRange(new Control[] { heading, info, searchBox, filterBox, exportButton, copyButton });
        if (showClear)
        {
            var clearButton = Button("CLEAR LOG", Color.FromArgb(239, 174, 98), bg);
            clearButton.Location = new Point(736, 81); clearButton.Size = new Size(113, 34);
            // The clear button calls ClearActivityHistory directly, which empties both views, not
            // just the one owning this header.
            clearButton.Click += (_, _) => ClearActivityHistory();
            panel.Controls.Add(clearButton);
        }
        summaryLabel.Location = new Point(17, 124); summaryLabel.Size = new Size(625, 25); summaryLabel.ForeColor = muted; summaryLabel.Font = new Font("Segoe UI", 9f);
        matchesLabel.Location = new Point(646, 124); matchesLabel.Size = new Size(200, 25); matchesLabel.ForeColor = green; matchesLabel.TextAlign = ContentAlignment.MiddleRight; matchesLabel.Font = new Font("Segoe UI Semibold", 9f);
        panel.Controls.Add(summaryLabel); panel.Controls.Add(matchesLabel);
        var tips = new ToolTip();
        tips.SetToolTip(searchBox, "Search the observations currently stored in this session.");
        tips.SetToolTip(filterBox, "Filters are local to this view and do not affect monitoring.");
        tips.SetToolTip(exportButton, "Saves the visible rows as CSV; nothing is uploaded.");
        tips.SetToolTip(copyButton, "Copies the selected event to the Windows clipboard.");
        return panel;
    }

    /// <summary>
    /// Column names set here ("State", "Seen" and the others) are the keys that the formatting
    /// handler and the Columns[...] lookups depend on.
    /// </summary>
    private void ConfigureActivityGrid(DataGridView view)
    {
        ConfigureGrid(view);
        view.Margin = Padding.Empty;
        view.Font = new Font("Segoe UI", 9.2f);
        view.RowTemplate.Height = 34; view.ColumnHeadersHeight = 39;
        view.AllowUserToOrderColumns = false;
        view.DefaultCellStyle.Padding = new Padding(8, 3, 8, 3);
        view.ColumnHeadersDefaultCellStyle.Padding = new Padding(8, 0, 8, 0);
        view.DefaultCellStyle.WrapMode = DataGridViewTriState.False;
        view.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
        view.Columns.Add("Seen", "TIME");
        view.Columns.Add("Process", "APPLICATION");
        view.Columns.Add("Pid", "PID");
        view.Columns.Add("Remote", "REMOTE ENDPOINT");
        view.Columns.Add("State", "TCP STATE");
        view.Columns.Add("Scope", "ADDRESS TYPE");
        view.Columns["Seen"]!.Width = 110;
        view.Columns["Process"]!.Width = 190;
        view.Columns["Pid"]!.Width = 76;
        view.Columns["Remote"]!.Width = 245;
        view.Columns["State"]!.Width = 135;
        view.Columns["Scope"]!.Width = 160;
        // Sorting is disabled so rows keep the newest-first order of connectionActivity.
        foreach (DataGridViewColumn column in view.Columns) column.SortMode = DataGridViewColumnSortMode.NotSortable;
        view.CellFormatting += (_, e) =>
        {
            if (e.RowIndex < 0 || e.ColumnIndex != view.Columns["State"]!.Index) return;
            var state = e.Value?.ToString() ?? "";
            // Only states found in connectionColors are recoloured; any other state keeps the
            // grid's default style.
            if (!connectionColors.TryGetValue(state, out var color)) return;
            e.CellStyle.ForeColor = color;
            e.CellStyle.SelectionForeColor = color;
            e.CellStyle.Font = ActivityStateFont;
        };
        view.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) CopyActivitySelection(view); };
        // A right-click selects only the row under the cursor, so the context menu's copy acts on
        // that row rather than an earlier selection.
        view.CellMouseDown += (_, e) => { if (e.RowIndex >= 0 && e.Button == MouseButtons.Right) { view.ClearSelection(); view.Rows[e.RowIndex].Selected = true; } };
        var menu = new ContextMenuStrip();
        menu.Items.Add("Copy selected event", null, (_, _) => CopyActivitySelection(view));
        // The export file label is picked by comparing this grid's reference with
        // securityActivityGrid.
        menu.Items.Add("Export visible rows", null, (_, _) => ExportActivityCsv(view, view == securityActivityGrid ? "Security_Observations" : "Connection_History"));
        view.ContextMenuStrip = menu;
    }

    private static string GetAddressScope(string address)
    {
        if (!IPAddress.TryParse(address, out var ip)) return "UNKNOWN";
        if (IPAddress.IsLoopback(ip) || ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.IPv6Any) || ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || SecurityGuards.IsPrivateOrSharedAddress(ip)) return "PRIVATE / LOCAL";
        return ip.IsIPv6Multicast || (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && ip.GetAddressBytes()[0] >= 224) ? "OTHER" : "PUBLIC";
    }
    private void RecordConnectionActivity(ConnectionRow row)
    {
        // Inserting at index 0 keeps the list newest first, so the oldest entry is always at the
        // end.
        connectionActivity.Insert(0, new ConnectionActivity(DateTime.Now, row.Process, row.Pid, row.RemoteAddress, row.RemotePort, row.State, GetAddressScope(row.RemoteAddress)));
        // Trims from the tail. With 2001 entries, RemoveRange(2000, 1) drops only the oldest
        // event.
        if (connectionActivity.Count > 2000) connectionActivity.RemoveRange(2000, connectionActivity.Count - 2000);
    }
    /// <summary>
    /// This is a lazy iterator, so the search text and filter choice are read when enumeration
    /// starts, not when the method is called.
    /// </summary>
    private IEnumerable<ConnectionActivity> FilterActivity(bool security)
    {
        var query = (security ? securityActivitySearch.Text : historyActivitySearch.Text).Trim();
        var selection = security ? securityActivityScope.Text : historyActivityState.Text;
        foreach (var item in connectionActivity)
        {
            // "OTHER ADDRESSES" matches both UNKNOWN and OTHER. Any selection text not named in
            // these checks lets every item through.
            if (security && ((selection == "PUBLIC ADDRESSES" && item.AddressScope != "PUBLIC") || (selection == "PRIVATE / LOCAL" && item.AddressScope != "PRIVATE / LOCAL") || (selection == "OTHER ADDRESSES" && item.AddressScope != "UNKNOWN" && item.AddressScope != "OTHER"))) continue;
            // "OTHER STATES" keeps everything except the three named states.
            if (!security && ((selection == "ESTABLISHED" && item.State != "ESTABLISHED") || (selection == "TIME-WAIT" && item.State != "TIME-WAIT") || (selection == "SYN-SENT" && item.State != "SYN-SENT") || (selection == "OTHER STATES" && item.State is "ESTABLISHED" or "TIME-WAIT" or "SYN-SENT"))) continue;
            // The search is a case-insensitive substring match against one space-separated line
            // built from every field, with the time formatted as HH:mm:ss.
            if (query.Length > 0 && !$"{item.SeenAt:HH:mm:ss} {item.Process} {item.Pid} {item.RemoteAddress} {item.RemotePort} {item.State} {item.AddressScope}".Contains(query, StringComparison.OrdinalIgnoreCase)) continue;
            yield return item;
        }
    }

    private void RenderActivityViews()
    {
        // The counts cover the whole stored list, not the filtered rows.
        securityActivitySummary.Text = $"{connectionActivity.Count:N0} recorded  •  {connectionActivity.Count(e => e.AddressScope == "PUBLIC"):N0} public  •  {connectionActivity.Count(e => e.AddressScope == "PRIVATE / LOCAL"):N0} local";
        historyActivitySummary.Text = $"{connectionActivity.Count:N0} events stored locally  •  " +
                                      "Newest first  •  Last 2,000 retained";
        // Only the grid on the selected tab (index 2 or 3) is rebuilt; the other grid keeps its
        // previous rows.
        if (tabs.SelectedIndex == 2) RenderActivityGrid(securityActivityGrid, true);
        else if (tabs.SelectedIndex == 3) RenderActivityGrid(historyActivityGrid, false);
    }
    private void RenderActivityGrid(DataGridView view, bool security)
    {
        // The security view shows at most 300 matches and the history view at most 2000, taken
        // from the newest end.
        var rows = FilterActivity(security).Take(security ? 300 : 2000).ToArray();
        (security ? securityActivityCount : historyActivityCount).Text = $"{rows.Length:N0} shown";
        // The shown count is updated before this check, so it stays current even for a grid
        // without columns.
        if (view.Columns.Count == 0) return;
        // The selected event is remembered by object reference through the row Tag. After the
        // rebuild, the row holding the same instance is reselected. If filtering or the cap
        // dropped that event, nothing stays selected.
        var selected = view.SelectedRows.Count > 0 ? view.SelectedRows[0].Tag as ConnectionActivity : null;
        // Layout is suspended while rows are cleared and re-added one by one. The finally block
        // resumes it even if adding a row throws.
        view.SuspendLayout();
        try
        {
            view.Rows.Clear();
            foreach (var item in rows) {
                var i = view.Rows.Add(item.SeenAt.ToString("HH:mm:ss", CultureInfo.InvariantCulture), item.Process, item.Pid, $"{item.RemoteAddress}:{item.RemotePort}", item.State, item.AddressScope);
                view.Rows[i].Tag = item;
            }
            view.ClearSelection();
            if (selected != null) for (int r = 0; r < view.Rows.Count; r++) if (ReferenceEquals(view.Rows[r].Tag, selected)) { view.Rows[r].Selected = true; break; }
        }
        finally
        {
            view.ResumeLayout(true);
        }
    }
    private static string ActivityLine(ConnectionActivity e) => $"{e.SeenAt:yyyy-MM-dd HH:mm:ss}  {e.Process} (PID {e.Pid})  {e.RemoteAddress}:{e.RemotePort}  {e.State}  [{e.AddressScope}]";
    /// <summary>
    /// Only the first selected row is copied, using ActivityLine's full date and time format rather
    /// than the grid's time-only column.
    /// </summary>
    private void CopyActivitySelection(DataGridView view)
    {
        if (view.SelectedRows.Count == 0 || view.SelectedRows[0].Tag is not ConnectionActivity item) { footer.Text = "Select an event first."; return; }
        try { Clipboard.SetText(ActivityLine(item)); footer.Text = "Selected event copied to clipboard."; }
        catch (Exception ex) { MessageBox.Show(this, "Could not copy the event:\n" + ex.Message, "Copy event", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }
    /// <summary>
    /// Exports exactly the rows currently in the grid, in grid order, so the active filter, search
    /// and 300/2000 cap all apply. Rows without a ConnectionActivity tag are skipped.
    /// </summary>
    private void ExportActivityCsv(DataGridView view, string label)
    {
        var rows = view.Rows.Cast<DataGridViewRow>().Select(r => r.Tag as ConnectionActivity).Where(r => r != null).Cast<ConnectionActivity>().ToArray();
        if (rows.Length == 0) { MessageBox.Show(this, "There are no visible events to export.", "Export", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        using var dialog = new SaveFileDialog { Filter = "CSV files (*.csv)|*.csv", FileName = $"TCPViewerPro_{label}_{DateTime.Now:yyyyMMdd_HHmmss}.csv" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            var output = new StringBuilder("TimeLocal,Process,PID,RemoteAddress,RemotePort,TcpState,AddressType\r\n");
            // Each field passes through Csv before being joined with commas. Numbers and times use
            // the invariant culture, so the output does not vary with regional settings.
            foreach (var item in rows) output.AppendLine(string.Join(",", new[] { item.SeenAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), item.Process, item.Pid.ToString(CultureInfo.InvariantCulture), item.RemoteAddress, item.RemotePort.ToString(CultureInfo.InvariantCulture), item.State, item.AddressScope }.Select(Csv)));
            // Encoding.UTF8 writes a byte-order mark at the start of the file.
            File.WriteAllText(dialog.FileName, output.ToString(), Encoding.UTF8);
            footer.Text = $"Exported {rows.Length:N0} visible events to CSV.";
        }
        catch (Exception ex) { MessageBox.Show(this, "Unable to export history:\n" + ex.Message, "Export failed", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    private void ClearActivityHistory()
    {
        // Button2 makes "No" the default, so pressing Enter does not clear the log.
        var result = MessageBox.Show(this, "Clear all connection history and Security Center observations from this session?\n\nThis does not delete previously exported CSV files. Monitoring will continue.", "Clear session log", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
        if (result != DialogResult.Yes) return;
        history.Clear();
        connectionActivity.Clear();
        // Re-rendering resets both summaries to zero counts.
        RenderActivityViews();
        // Both grids are cleared explicitly because RenderActivityViews only rebuilds the grid of
        // the selected tab.
        securityActivityGrid.Rows.Clear();
        historyActivityGrid.Rows.Clear();
        footer.Text = "Session connection history cleared. Monitoring continues.";
    }
}
