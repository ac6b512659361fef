/*
 * The members behind the connections and processes pages: owner metadata for each PID (name,
 * image path, CompanyName, Authenticode result, start time), the publisher filter, sorting of both
 * grids, the column menu, cell colours, the row context menu and the process properties window,
 * and the column layout that is saved as JSON at TableLayoutPath and restored at the next start.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace TCPViewerPro;

public sealed partial class MainForm : Form
{
    [DllImport("libc", EntryPoint = "readlink", SetLastError = true)]
    private static extern int ReadLink(string path, byte[] buffer, int size);

    /// <summary>
    /// Company and signature depend only on the image file, so they are read again only when its
    /// length or write time changes. Anything that cannot be read keeps the defaults that
    /// ConnectionRow shows.
    /// </summary>
    private ProcessMetadata ReadProcessMetadata(int pid)
    {
        string name = "Unknown";
        DateTime started = DateTime.MinValue;
        try
        {
            using var process = Process.GetProcessById(pid);
            name = process.ProcessName;
            started = process.StartTime.ToUniversalTime();
        }
        catch { }
        var path = TryReadImagePath(pid);
        var unread = new ProcessMetadata(name, path ?? "", "Unknown", "Unavailable", "Unknown", "Not checked", "", 0, DateTime.MinValue, started);
        if (path is null) return unread;
        try
        {
            var file = new FileInfo(path);
            if (imageMetadataCache.TryGetValue(path, out var known) && known.Length == file.Length && known.WriteTimeUtc == file.LastWriteTimeUtc)
                return known with { Name = name, StartTimeUtc = started };
            var company = FileVersionInfo.GetVersionInfo(path).CompanyName;
            var signature = SignatureVerifier.Check(path);
            var metadata = new ProcessMetadata(name, path, string.IsNullOrWhiteSpace(company) ? "Unknown" : company!.Trim(),
                signature.Category, signature.Signer, signature.Status, signature.Detail, file.Length, file.LastWriteTimeUtc, started);
            imageMetadataCache[path] = metadata;
            return metadata;
        }
        catch { return unread; }
    }

    /// <summary>
    /// The main module's file, or null when the process cannot be opened. Under Mono a managed
    /// program's main module is the runtime, so the executable that the runtime was given on its
    /// command line is reported instead, resolved against the process's working folder.
    /// </summary>
    internal static string? TryReadImagePath(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            var image = process.MainModule?.FileName;
            if (Environment.OSVersion.Platform != PlatformID.Unix || image is null || !Path.GetFileName(image).StartsWith("mono", StringComparison.Ordinal))
                return image;
            var program = File.ReadAllText($"/proc/{pid}/cmdline").Split('\0').Skip(1).FirstOrDefault(a => !a.StartsWith("-", StringComparison.Ordinal));
            if (program is null || !program.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return image;
            var buffer = new byte[4096];
            int length = ReadLink($"/proc/{pid}/cwd", buffer, buffer.Length);
            return Path.GetFullPath(Path.Combine(length > 0 ? Encoding.UTF8.GetString(buffer, 0, length) : "/", program));
        }
        catch { return null; }
    }

    private static string[] PublisherFilterOptions() => ["ALL PUBLISHERS", "VERIFIED MS", "MS + METADATA"];

    /// <summary>
    /// VERIFIED MS trusts only the Authenticode category; MS + METADATA also lets through a
    /// CompanyName that names Microsoft. Any other option lets every row through.
    /// </summary>
    private static bool MatchesPublisherFilter(string category, string company, string option) => option switch
    {
        "VERIFIED MS" => category == "Verified Microsoft",
        "MS + METADATA" => category == "Verified Microsoft" || company.Contains("Microsoft", StringComparison.OrdinalIgnoreCase),
        _ => true
    };

    /// <summary>
    /// Orders by the ConnectionRow property named in sortProperty: numbers as numbers, text
    /// ignoring case. With no sort chosen the rows keep their order.
    /// </summary>
    private IEnumerable<ConnectionRow> SortConnections(IEnumerable<ConnectionRow> rows)
    {
        var property = typeof(ConnectionRow).GetProperty(sortProperty);
        if (property is null) return rows;
        IComparer<object?> comparer = property.PropertyType == typeof(string)
            ? Comparer<object?>.Create((a, b) => StringComparer.OrdinalIgnoreCase.Compare(a as string, b as string))
            : Comparer<object?>.Default;
        return sortAscending ? rows.OrderBy(property.GetValue, comparer) : rows.OrderByDescending(property.GetValue, comparer);
    }

    /// <summary>
    /// A click on the sorted column reverses it; a click on another column sorts it ascending.
    /// </summary>
    private void SortConnectionHeader(object? sender, DataGridViewCellMouseEventArgs e)
    {
        var property = grid.Columns[e.ColumnIndex].DataPropertyName;
        sortAscending = property != sortProperty || !sortAscending;
        sortProperty = property;
        ApplyFilter();
    }

    /// <summary>
    /// Lists every column but the grouping label, which GROUP PROCESS shows and hides. The last
    /// visible column cannot be hidden.
    /// </summary>
    private void ShowColumnMenu(Button button)
    {
        var menu = new ContextMenuStrip();
        foreach (DataGridViewColumn column in grid.Columns.Cast<DataGridViewColumn>().Where(c => c.Name != "Group").OrderBy(c => c.DisplayIndex))
        {
            var item = new ToolStripMenuItem(column.HeaderText) { Checked = column.Visible, CheckOnClick = true };
            item.CheckedChanged += (_, _) =>
            {
                if (!item.Checked && grid.Columns.Cast<DataGridViewColumn>().Count(c => c.Visible) <= 1) { item.Checked = true; return; }
                column.Visible = item.Checked;
            };
            menu.Items.Add(item);
        }
        menu.Closed += (_, _) => BeginInvoke(new Action(menu.Dispose));
        menu.Show(button, new Point(0, button.Height));
    }

    private static TableLayoutSettings ReadTableLayoutSettings()
    {
        try
        {
            if (File.Exists(TableLayoutPath))
                return JsonSerializer.Deserialize<TableLayoutSettings>(File.ReadAllText(TableLayoutPath)) ?? new();
        }
        catch { /* an unreadable file leaves the default layout */ }
        return new();
    }

    /// <summary>
    /// Does nothing before ActivateGridLayoutPersistence, so a window that never finished building
    /// does not overwrite the saved layout with its defaults.
    /// </summary>
    private void SaveTableLayoutSettings()
    {
        if (!gridLayoutPersistenceActive) return;
        try
        {
            var data = new TableLayoutSettings { GroupByProcess = groupByProcess };
            foreach (DataGridViewColumn c in grid.Columns) data.Connections[c.Name] = new ColumnLayout { Order = c.DisplayIndex, Width = c.Width, Visible = c.Visible };
            foreach (DataGridViewColumn c in processGrid.Columns) data.Processes[c.Name] = new ColumnLayout { Order = c.DisplayIndex, Width = c.Width, Visible = c.Visible };
            Directory.CreateDirectory(Path.GetDirectoryName(TableLayoutPath)!);
            File.WriteAllText(TableLayoutPath, JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) { footer.Text = "Could not save table layout: " + ex.Message; }
    }

    private void RestoreGridLayout() => RestoreColumns(grid, ReadTableLayoutSettings().Connections);

    private void RestoreProcessGridLayout() => RestoreColumns(processGrid, ReadTableLayoutSettings().Processes);

    /// <summary>
    /// Columns missing from the saved layout keep their defaults and their place after the saved
    /// ones.
    /// </summary>
    private static void RestoreColumns(DataGridView view, Dictionary<string, ColumnLayout> saved)
    {
        var ordered = view.Columns.Cast<DataGridViewColumn>()
            .OrderBy(c => saved.TryGetValue(c.Name, out var layout) ? layout.Order : int.MaxValue)
            .ThenBy(c => c.DisplayIndex).ToList();
        for (int i = 0; i < ordered.Count; i++)
        {
            ordered[i].DisplayIndex = i;
            if (!saved.TryGetValue(ordered[i].Name, out var layout)) continue;
            if (layout.Width > 0) ordered[i].Width = Math.Max(ordered[i].MinimumWidth, layout.Width);
            ordered[i].Visible = layout.Visible;
        }
        if (ordered.Count > 0 && ordered.All(c => !c.Visible)) ordered[0].Visible = true;
    }

    /// <summary>
    /// Restarts the debounce on every change, so a drag that resizes a column many times writes
    /// the file once.
    /// </summary>
    private void ScheduleGridLayoutSave()
    {
        if (!gridLayoutPersistenceActive) return;
        layoutSaveTimer.Stop();
        layoutSaveTimer.Start();
    }

    private void ActivateGridLayoutPersistence()
    {
        if (gridLayoutPersistenceActive) return;
        layoutSaveTimer.Tick += (_, _) => { layoutSaveTimer.Stop(); SaveTableLayoutSettings(); };
        gridLayoutPersistenceActive = true;
    }

    private Color SignatureColor(string category) =>
        category.StartsWith("Verified", StringComparison.OrdinalIgnoreCase) ? Color.FromArgb(95, 230, 140)
        : category.StartsWith("Unsigned", StringComparison.OrdinalIgnoreCase) ? Color.FromArgb(255, 190, 90)
        : category.StartsWith("Untrusted", StringComparison.OrdinalIgnoreCase) ? Color.FromArgb(255, 105, 115)
        : muted;

    /// <summary>
    /// Colours the state by connectionColors, the signature by its category and, with "highlight
    /// EXE" on, the process name in the accent colour.
    /// </summary>
    private void FormatConnectionCell(object? sender, DataGridViewCellFormattingEventArgs e)
    {
        if (e.RowIndex < 0 || e.ColumnIndex < 0 || e.CellStyle is null) return;
        var value = e.Value?.ToString() ?? "";
        Color? color = grid.Columns[e.ColumnIndex].Name switch
        {
            "State" when connectionColors.TryGetValue(value, out var state) => state,
            "PublisherCategory" => SignatureColor(value),
            "Process" when highlightExe => accent,
            _ => null
        };
        if (color is null) return;
        e.CellStyle.ForeColor = color.Value;
        e.CellStyle.SelectionForeColor = color.Value;
        if (grid.Columns[e.ColumnIndex].Name != "PublisherCategory") e.CellStyle.Font = ActivityStateFont;
    }

    private void FormatProcessCell(object? sender, DataGridViewCellFormattingEventArgs e)
    {
        if (e.RowIndex < 0 || e.ColumnIndex != 3 || e.CellStyle is null) return;
        e.CellStyle.ForeColor = e.CellStyle.SelectionForeColor = SignatureColor(e.Value?.ToString() ?? "");
    }

    private ContextMenuStrip BuildConnectionContextMenu()
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add("Reverse DNS lookup", null, async (_, _) => await LookupSelectedDns());
        menu.Items.Add("Close TCP connection", null, (_, _) => CloseSelectedTcp());
        menu.Items.Add("Block remote IP (outbound)", null, (_, _) => BlockSelectedIp());
        menu.Items.Add("End process", null, (_, _) => KillSelectedProcess());
        menu.Items.Add("Process properties", null, (_, _) => InspectSelectedProcess());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Export visible rows (CSV)", null, (_, _) => ExportCsv());
        menu.Items.Add("Export connection history (TXT)", null, (_, _) => ExportHistory());
        return menu;
    }

    private void InspectSelectedProcess()
    {
        if (Selected() is { } row) ShowProcessProperties(row);
        else MessageBox.Show(this, "Select a connection first.");
    }

    /// <summary>
    /// Non-modal, so several can stay open beside the grid; each is listed in openInspectorDialogs
    /// while open so that ApplyTheme recolours it.
    /// </summary>
    private void ShowProcessProperties(ConnectionRow row)
    {
        var dialog = new Form
        {
            Text = $"Process properties • {row.Process} (PID {row.Pid})",
            Size = new Size(700, 450),
            MinimumSize = new Size(520, 360),
            StartPosition = FormStartPosition.CenterParent,
            BackColor = bg,
            ForeColor = Color.White,
            Font = Font,
            ShowInTaskbar = false
        };
        var heading = new Label { Text = row.Process, Dock = DockStyle.Top, Height = 46, Padding = new Padding(14, 10, 0, 0), Font = new Font("Segoe UI Semibold", 15f), ForeColor = accent, BackColor = panel };
        var fields = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, BackColor = panel, Padding = new Padding(14, 6, 14, 6), AutoScroll = true };
        fields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 165));
        fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        var started = row.ProcessStartedUtc == DateTime.MinValue ? "Unavailable" : row.ProcessStartedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
        foreach (var (caption, value) in new[]
        {
            ("PROCESS", row.Process), ("PID", row.Pid.ToString()), ("EXECUTABLE PATH", row.Path),
            ("COMPANY (METADATA)", row.Company), ("SIGNATURE", row.PublisherCategory), ("SIGNER", row.Signer),
            ("SIGNATURE STATUS", row.SignatureStatus), ("SIGNATURE DETAIL", row.SignatureDetail), ("STARTED", started)
        })
        {
            fields.Controls.Add(new Label { Text = caption, ForeColor = muted, AutoSize = true, Margin = new Padding(3, 9, 3, 3) });
            var box = new TextBox { Text = value, ReadOnly = true, Dock = DockStyle.Fill, Margin = new Padding(3, 5, 3, 3) };
            StyleText(box);
            fields.Controls.Add(box);
        }
        var close = Button("CLOSE", accent, bg);
        close.Dock = DockStyle.Bottom;
        close.Click += (_, _) => dialog.Close();
        dialog.Controls.Add(fields);
        dialog.Controls.Add(heading);
        dialog.Controls.Add(close);
        openInspectorDialogs.Add(dialog);
        dialog.FormClosed += (_, _) => { openInspectorDialogs.Remove(dialog); dialog.Dispose(); };
        dialog.Show(this);
    }

    private void SortProcessHeader(object? sender, DataGridViewCellMouseEventArgs e)
    {
        processSortAscending = e.ColumnIndex != processSortColumn || !processSortAscending;
        processSortColumn = e.ColumnIndex;
        ApplyProcessSort();
    }

    /// <summary>
    /// PID (column 0) and ENDPOINTS (column 2) sort as numbers, the rest as text ignoring case.
    /// Before any header click the rows keep the order RefreshProcesses gave them.
    /// </summary>
    private void ApplyProcessSort()
    {
        if (processSortColumn < 0 || processSortColumn >= processGrid.Columns.Count) return;
        int column = processSortColumn, direction = processSortAscending ? 1 : -1;
        bool numeric = column is 0 or 2;
        processGrid.Sort(Comparer<DataGridViewRow>.Create((a, b) =>
        {
            object? x = a.Cells[column].Value, y = b.Cells[column].Value;
            return direction * (numeric
                ? Convert.ToInt64(x).CompareTo(Convert.ToInt64(y))
                : StringComparer.OrdinalIgnoreCase.Compare(x?.ToString(), y?.ToString()));
        }));
        foreach (DataGridViewColumn c in processGrid.Columns)
            c.HeaderCell.SortGlyphDirection = c.Index == column ? (processSortAscending ? SortOrder.Ascending : SortOrder.Descending) : SortOrder.None;
    }
}
