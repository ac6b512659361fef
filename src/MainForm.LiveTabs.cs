/*
 * Builds the connections and processes tabs and refreshes their endpoint snapshot. RefreshData
 * runs ReadConnections on a worker thread. ReadConnections walks the IPv4 and IPv6 TCP and UDP
 * tables and turns each entry into a ConnectionRow through MakeRow, which shares one per-PID
 * metadata cache for the whole snapshot. After the await, the rows replace the shared current
 * list, update the counters, log newly seen TCP connections into history, and re-run the
 * connection filter and process view. Filter controls write into shared form fields and then
 * reapply the filter, and column or grouping changes schedule a layout save.
 */
namespace TCPViewerPro;

using System.Net;

public sealed partial class MainForm : Form
{
    private TabPage BuildConnectionsTab()
    {
        var page = Page("CONNECTIONS");
        // Controls sit at fixed pixel positions reaching about 1055 pixels (COLUMNS at 945 plus
        // 110 wide), so AutoScrollMinSize of 1080 gives narrow windows scrollbars instead of
        // clipped controls.
        var filterStrip = new Panel { Dock = DockStyle.Top, Height = 95, BackColor = panel, Padding = new Padding(10, 7, 6, 6) };
        filterStrip.AutoScroll = true;
        filterStrip.AutoScrollMinSize = new Size(1080, 90);
        search.Width = 205; search.Location = new Point(10, 8); search.PlaceholderText = "Search process, IP, port, company…";
        StyleText(search);
        // Every keystroke reapplies the filter immediately; there is no debounce.
        search.TextChanged += (_, _) => ApplyFilter();
        var filter = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 124, Left = 226, Top = 8, BackColor = raisedPanel, ForeColor = Color.White };
        filter.Items.AddRange(["ALL", "TCP", "UDP", "LISTENING", "ESTABLISHED"]); filter.SelectedIndex = 0;
        // The selected item's text itself is stored in activeFilter, so renaming an item changes
        // the value ApplyFilter receives. SelectedIndex is set before this handler is attached, so
        // the initial selection does not trigger a filter pass.
        filter.SelectedIndexChanged += (_, _) => { activeFilter = filter.Text; ApplyFilter(); };
        publisherFilterBox.DropDownStyle = ComboBoxStyle.DropDownList;
        publisherFilterBox.BackColor = raisedPanel; publisherFilterBox.ForeColor = Color.White;
        publisherFilterBox.Width = 197; publisherFilterBox.Left = 362; publisherFilterBox.Top = 8;
        // As with the protocol filter, the default selection is made before the handler is
        // attached, so it does not call ApplyFilter.
        publisherFilterBox.Items.AddRange(PublisherFilterOptions()); publisherFilterBox.SelectedIndex = 0;
        publisherFilterBox.SelectedIndexChanged += (_, _) => { activePublisherFilter = publisherFilterBox.Text; ApplyFilter(); };
        new ToolTip().SetToolTip(publisherFilterBox, "Verified MS uses Authenticode. The optional MS + METADATA filter also uses spoofable CompanyName metadata.");
        var rate = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = 99,
            Left = 570,
            Top = 8,
            BackColor = raisedPanel,
            ForeColor = Color.White
        };
        rate.Items.AddRange(new object[] { "1 sec", "2 sec", "5 sec", "10 sec" });
        // The default "2 sec" is selected before the handler exists, so the timer keeps whatever
        // interval it already had until the user picks a rate.
        rate.SelectedIndex = 1;
        rate.SelectedIndexChanged += (_, _) =>
        {
            // Index maps to milliseconds, for example index 2 ("5 sec") gives 5000; any index past
            // 2 falls to 10000. The indicator divides by 1000, giving "AUTO • 5 SEC", and is left
            // untouched while paused so the paused text stays.
            timer.Interval = rate.SelectedIndex switch { 0 => 1000, 1 => 2000, 2 => 5000, _ => 10000 };
            if (!monitoringPaused)
            {
                refreshIndicator.Text = $"AUTO • {timer.Interval / 1000} SEC";
            }
        };
        visibleCount.ForeColor = muted; visibleCount.AutoSize = true; visibleCount.Location = new Point(683, 12); visibleCount.Text = "Loading endpoints…";
        // The Button helper gives every button a width of 120, so only the wider buttons below set
        // Width themselves.
        var exportBtn = Button("EXPORT CSV", green, bg); exportBtn.Left = 10; exportBtn.Top = 45; exportBtn.Click += (_, _) => ExportCsv();
        var dnsBtn = Button("DNS LOOKUP", accent, bg); dnsBtn.Left = 140; dnsBtn.Top = 45; dnsBtn.Click += async (_, _) => await LookupSelectedDns();
        var closeTcpBtn = Button("CLOSE TCP", Color.FromArgb(255, 190, 90), bg); closeTcpBtn.Left = 270; closeTcpBtn.Top = 45; closeTcpBtn.Click += (_, _) => CloseSelectedTcp();
        var blockIpBtn = Button("BLOCK REMOTE IP", Color.FromArgb(255, 105, 115), bg);
        blockIpBtn.Left = 400; blockIpBtn.Top = 45; blockIpBtn.Width = 145; blockIpBtn.Click += (_, _) => BlockSelectedIp();
        var killBtn = Button("END PROCESS", Color.FromArgb(255, 155, 95), bg); killBtn.Left = 555; killBtn.Top = 45; killBtn.Click += (_, _) => KillSelectedProcess();
        var inspectBtn = Button("INSPECT", Color.FromArgb(180, 145, 255), bg);
        inspectBtn.Left = 682; inspectBtn.Top = 45; inspectBtn.Width = 112; inspectBtn.Click += (_, _) => InspectSelectedProcess();
        var group = new CheckBox
        {
            Text = "GROUP PROCESS",
            Checked = groupByProcess,
            AutoSize = true,
            ForeColor = Color.White,
            Location = new Point(811, 55)
        };
        // Toggling grouping counts as a layout change, so it is scheduled for saving along with
        // column widths and order.
        group.CheckedChanged += (_, _) => { groupByProcess = group.Checked; ApplyFilter(); ScheduleGridLayoutSave(); };
        var columns = Button("COLUMNS", accent, bg);
        columns.Left = 945; columns.Top = 45; columns.Width = 110;
        columns.Click += (_, _) => ShowColumnMenu(columns);
        filterStrip.Controls.AddRange([search, filter, publisherFilterBox, rate, visibleCount, exportBtn, dnsBtn, closeTcpBtn, blockIpBtn, killBtn, inspectBtn, group, columns]);
        ConfigureGrid(grid);
        // Columns are later looked up by these names ("Path", "Group"), so renaming one here
        // requires changing those lookups too.
        AddCol("Group", "PROCESS GROUP", 178); AddCol("Protocol", "PROTOCOL", 76); AddCol("Process", "PROCESS", 137); AddCol("Pid", "PID", 62);
        AddCol("PublisherCategory", "SIGNATURE", 175); AddCol("Signer", "SIGNER", 175); AddCol("Company", "COMPANY (METADATA)", 160);
        AddCol("LocalAddress", "LOCAL ADDRESS", 155); AddCol("LocalPort", "L.PORT", 69); AddCol("RemoteAddress", "REMOTE ADDRESS", 155);
        AddCol("RemotePort", "R.PORT", 69); AddCol("State", "STATE", 128); AddCol("Path", "EXE PATH", 260);
        // The Path column is pinned at 295 pixels with no auto-size, overriding the 260 passed to
        // AddCol.
        grid.Columns["Path"]!.AutoSizeMode = DataGridViewAutoSizeColumnMode.None; grid.Columns["Path"]!.Width = 295;
        grid.Columns["Group"]!.Visible = false;
        // The layout is restored after the defaults above, so saved widths, order and visibility
        // override them.
        RestoreGridLayout();
        grid.CellFormatting += FormatConnectionCell;
        grid.ColumnHeaderMouseClick += SortConnectionHeader;
        grid.ColumnWidthChanged += (_, _) => ScheduleGridLayoutSave();
        grid.ColumnDisplayIndexChanged += (_, _) => ScheduleGridLayoutSave();
        grid.ColumnStateChanged += (_, _) => ScheduleGridLayoutSave();
        // Right-click selects the row and moves the current cell to the
        // clicked cell before the context menu opens, so the menu's
        // actions resolve against the right-clicked row.
        grid.CellMouseDown += (_, e) =>
        {
            if (e.Button == MouseButtons.Right && e.RowIndex >= 0)
            {
                grid.ClearSelection();
                grid.Rows[e.RowIndex].Selected = true;
                // Setting CurrentCell to a hidden column throws, so a click on the row area (index
                // -1) or on a hidden column falls back to the leftmost visible column by display
                // order.
                var target = e.ColumnIndex >= 0 && grid.Columns[e.ColumnIndex].Visible
                    ? e.ColumnIndex
                    : grid.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).OrderBy(c => c.DisplayIndex).First().Index;
                grid.CurrentCell = grid.Rows[e.RowIndex].Cells[target];
            }
        };
        grid.ContextMenuStrip = BuildConnectionContextMenu();
        grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) InspectSelectedProcess(); };
        // Layout persistence is switched on only after the columns are added, the saved layout is
        // restored and the grid is bound.
        grid.Dock = DockStyle.Fill; grid.DataSource = binding; ActivateGridLayoutPersistence();
        grid.SelectionChanged += (_, _) => UpdateDetails();
        var detailsStrip = new Panel { Dock = DockStyle.Bottom, Height = 44, BackColor = panel, Padding = new Padding(10, 8, 10, 5) };
        detail.Dock = DockStyle.Fill; detail.ForeColor = muted; detail.Text = "Select a connection to inspect details. Double-click for process properties.";
        detailsStrip.Controls.Add(detail);
        page.Controls.Add(grid);
        page.Controls.Add(detailsStrip);
        page.Controls.Add(filterStrip);
        return page;
    }

    private TabPage BuildProcessesTab()
    {
        var page = Page("PROCESSES");
        // The processes filter offers the same publisher options as the connections filter; its
        // default is set before the handler is attached.
        var strip = new Panel { Dock = DockStyle.Top, Height = 85, BackColor = panel }; var notice = new Label { Location = new Point(12, 7), AutoSize = true, ForeColor = muted, Text = "Owning processes • Authenticode trust checked offline; revocation is not checked." }; var filter = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Left = 12, Top = 37, Width = 205 }; filter.Items.AddRange(PublisherFilterOptions()); filter.SelectedIndex = 0;
        // Filter and search changes rebuild the view from current, the last snapshot, without
        // reading the connection tables again.
        filter.SelectedIndexChanged += (_, _) => { processPublisherFilter = filter.Text; RefreshProcesses(current); }; var processSearchBox = new TextBox { Left = 230, Top = 38, Width = 305, PlaceholderText = "Find process, PID, company or path…" }; StyleText(processSearchBox);
        processSearchBox.TextChanged += (_, _) => { processSearch = processSearchBox.Text.Trim(); RefreshProcesses(current); }; strip.Controls.AddRange([notice, filter, processSearchBox]);
        ConfigureGrid(processGrid);
        processGrid.CellFormatting += FormatProcessCell;
        // Later code reads these columns by index (Cells[0] for the PID, Columns[5] for the path),
        // so their order must stay fixed.
        processGrid.Columns.Add("pid", "PID"); processGrid.Columns.Add("name", "PROCESS"); processGrid.Columns.Add("count", "ENDPOINTS"); processGrid.Columns.Add("signature", "SIGNATURE"); processGrid.Columns.Add("company", "COMPANY (METADATA)"); processGrid.Columns.Add("path", "EXECUTABLE PATH"); processGrid.Columns[0].Width = 80; processGrid.Columns[1].Width = 195; processGrid.Columns[2].Width = 95; processGrid.Columns[3].Width = 180; processGrid.Columns[4].Width = 160;
        processGrid.Columns[5].AutoSizeMode = DataGridViewAutoSizeColumnMode.None; processGrid.Columns[5].Width = 285;
        RestoreProcessGridLayout();
        processGrid.ColumnWidthChanged += (_, _) => ScheduleGridLayoutSave();
        processGrid.ColumnDisplayIndexChanged += (_, _) => ScheduleGridLayoutSave();
        processGrid.ColumnStateChanged += (_, _) => ScheduleGridLayoutSave();
        // Programmatic mode stops the grid from sorting on header clicks by itself;
        // SortProcessHeader does the sorting.
        foreach (DataGridViewColumn column in processGrid.Columns) column.SortMode = DataGridViewColumnSortMode.Programmatic;
        processGrid.ColumnHeaderMouseClick += SortProcessHeader;
        // If the PID is no longer in the latest snapshot, for example because the process has
        // ended, the double-click does nothing.
        processGrid.CellDoubleClick += (_, e) => { if (e.RowIndex < 0) return; int pid = Convert.ToInt32(processGrid.Rows[e.RowIndex].Cells[0].Value); if (current.FirstOrDefault(x => x.Pid == pid) is { } row) ShowProcessProperties(row); };
        // processGrid is already DockStyle.Fill (see ConfigureGrid).
        page.Controls.Add(processGrid); page.Controls.Add(strip);
        return page;
    }

    private TabPage BuildSecurityTab()
    {
        return BuildSecurityCenterPage();
    }

    private TabPage BuildHistoryTab()
    {
        return BuildConnectionHistoryPage();
    }

    private TabPage Page(string name)
    {
        return new TabPage(name) { BackColor = bg, ForeColor = Color.White, Padding = new Padding(0, 8, 0, 0) };
    }

    /// <summary>
    /// Returns a flat, borderless 120×34 button; callers reposition it and override Width as
    /// needed.
    /// </summary>
    private Button Button(string text, Color color, Color fore)
    {
        var b = new Button { Text = text, BackColor = color, ForeColor = fore, FlatStyle = FlatStyle.Flat, Height = 34, Width = 120, Font = new Font("Segoe UI Semibold", 8.2f), Cursor = Cursors.Hand };
        b.FlatAppearance.BorderSize = 0;
        return b;
    }

    private void StyleText(TextBox t)
    {
        t.BackColor = raisedPanel; t.ForeColor = Color.White; t.BorderStyle = BorderStyle.FixedSingle; t.Font = new Font("Segoe UI", 9f);
    }

    private void ConfigureGrid(DataGridView g)
    {
        // Gridline, selection and alternate-row colours come from PaletteFor(activeTheme) at the
        // time the grid is configured.
        g.BackgroundColor = bg; g.BorderStyle = BorderStyle.None; g.GridColor = PaletteFor(activeTheme).GridLine; g.EnableHeadersVisualStyles = false;
        g.ColumnHeadersDefaultCellStyle.BackColor = raisedPanel; g.ColumnHeadersDefaultCellStyle.ForeColor = accent; g.ColumnHeadersDefaultCellStyle.Font = new Font("Consolas", 8.5f, FontStyle.Bold);
        g.DefaultCellStyle.BackColor = panel; g.DefaultCellStyle.ForeColor = Color.Gainsboro; g.DefaultCellStyle.SelectionBackColor = PaletteFor(activeTheme).SelectedRow; g.DefaultCellStyle.SelectionForeColor = Color.White; g.AlternatingRowsDefaultCellStyle.BackColor = PaletteFor(activeTheme).AlternateRow;
        // AutoGenerateColumns is off, so only explicitly added columns appear; single full-row
        // selection means every action works on exactly one row.
        g.AutoGenerateColumns = false; g.RowHeadersVisible = false; g.AllowUserToAddRows = false; g.AllowUserToDeleteRows = false; g.ReadOnly = true; g.SelectionMode = DataGridViewSelectionMode.FullRowSelect; g.MultiSelect = false; g.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None; g.Dock = DockStyle.Fill; g.ColumnHeadersHeight = 32; g.RowTemplate.Height = 27; g.AllowUserToResizeRows = false;
        // Binding and formatting errors are not thrown; the message goes to the footer instead.
        g.DataError += (_, e) => { e.ThrowException = false; footer.Text = "Connection table display issue: " + (e.Exception?.Message ?? "unknown"); };
    }

    /// <summary>
    /// Takes one snapshot and pushes it into every view; manual refreshes still run while
    /// monitoring is paused, timed ones do not.
    /// </summary>
    private async void RefreshData(bool manual = false)
    {
        // A refresh that arrives while a read is still in progress returns at once, so reads never
        // overlap.
        if (loading) return;
        if (monitoringPaused && !manual) return;
        loading = true;
        try
        {
            // ReadConnections runs on a thread-pool thread, so the code it reaches must not touch
            // controls.
            var rows = await Task.Run(ReadConnections);
            // Pausing during a slow read discards its result; the finally block still resets
            // loading after this return.
            if (monitoringPaused && !manual) return;
            current.Clear(); current.AddRange(rows);
            tcpValue.Text = rows.Count(x => x.Protocol == "TCP").ToString();
            udpValue.Text = rows.Count(x => x.Protocol == "UDP").ToString();
            listenValue.Text = rows.Count(x => x.State == "LISTENING").ToString();
            procValue.Text = rows.Select(x => x.Pid).Where(x => x > 0).Distinct().Count().ToString();
            // Only non-listening TCP rows are tracked, so UDP and LISTENING endpoints are never
            // reported as NEW.
            var currentKeys = rows.Where(x => x.Protocol == "TCP" && x.State != "LISTENING").Select(x => x.Key).ToHashSet();
            bool alert = false;
            // A row counts as new when its Key was absent from the previous snapshot: a connection
            // present in both refreshes is skipped, while one that first appears is logged once
            // and sets alert.
            foreach (var n in rows.Where(x => x.Protocol == "TCP" && x.State != "LISTENING" && !previous.Contains(x.Key)))
            {
                string line = $"[{DateTime.Now:HH:mm:ss}] NEW  {n.Process} (PID {n.Pid})  {n.RemoteAddress}:{n.RemotePort}  {n.State}";
                history.Insert(0, line);
                RecordConnectionActivity(n);
                alert = true;
            }
            // previous is replaced only after the comparison loop, so each refresh compares
            // against the one before it.
            previous.Clear(); foreach (var k in currentKeys) previous.Add(k);
            // New lines are inserted at index 0, so trimming from index 2000 drops the oldest;
            // with 2005 entries, 5 are removed.
            if (history.Count > 2000) history.RemoveRange(2000, history.Count - 2000);
            // History is redrawn only when a new connection was logged.
            ApplyFilter(); if (alert) RenderHistory(); RefreshProcesses(rows);
            footer.Text = $"Updated {DateTime.Now:HH:mm:ss}  •  {rows.Count} endpoints  •  Refresh interval: {timer.Interval / 1000} seconds";
        }
        catch (Exception ex) { footer.Text = "Refresh error: " + ex.Message; }
        finally { loading = false; }
    }

    /// <summary>
    /// Reads TCP4, UDP4, TCP6 and UDP6 in that order, sharing one metadata cache across all four
    /// tables.
    /// </summary>
    private List<ConnectionRow> ReadConnections()
    {
        var rows = new List<ConnectionRow>();
        var processSnapshot = new Dictionary<int, ProcessMetadata>();
        foreach (var t in IpHelperTables.GetTcp4()) rows.Add(MakeRow("TCP", new IPEndPoint(t.LocalAddress, t.LocalPort), new IPEndPoint(t.RemoteAddress, t.RemotePort), IpHelperTables.TcpStateName(t.State), t.Pid, processSnapshot));
        // UDP entries have no remote peer, so the row gets an any-address remote with port 0 and
        // the state "BOUND".
        foreach (var u in IpHelperTables.GetUdp4()) rows.Add(MakeRow("UDP", new IPEndPoint(u.LocalAddress, u.LocalPort), new IPEndPoint(IPAddress.Any, 0), "BOUND", u.Pid, processSnapshot));
        foreach (var t in IpHelperTables.GetTcp6()) rows.Add(MakeRow("TCP", new IPEndPoint(t.LocalAddress, t.LocalPort), new IPEndPoint(t.RemoteAddress, t.RemotePort), IpHelperTables.TcpStateName(t.State), t.Pid, processSnapshot));
        foreach (var u in IpHelperTables.GetUdp6()) rows.Add(MakeRow("UDP", new IPEndPoint(u.LocalAddress, u.LocalPort), new IPEndPoint(IPAddress.IPv6Any, 0), "BOUND", u.Pid, processSnapshot));
        // Sorting is by protocol text ("TCP" before "UDP"), then state text ("ESTABLISHED" before
        // "LISTENING"), then local port numerically.
        return rows.OrderBy(x => x.Protocol).ThenBy(x => x.State).ThenBy(x => x.LocalPort).ToList();
    }

    /// <summary>
    /// Flattens one endpoint and its owner's metadata into a grid row; the metadata lookup is
    /// memoised in processSnapshot.
    /// </summary>
    private ConnectionRow MakeRow(string proto, IPEndPoint local, IPEndPoint remote, string state, int pid, Dictionary<int, ProcessMetadata> processSnapshot)
    {
        // A connection snapshot resolves owner metadata once per PID; repeated
        // rows for the same PID reuse it.
        if (!processSnapshot.TryGetValue(pid, out var m))
        {
            // Every PID, including 0, is looked up once per snapshot and cached even if the lookup
            // yields little, so later rows for that PID reuse the same result.
            m = ReadProcessMetadata(pid);
            processSnapshot[pid] = m;
        }
        return new ConnectionRow
        {
            Protocol = proto,
            LocalAddress = local.Address.ToString(),
            LocalPort = local.Port,
            RemoteAddress = remote.Address.ToString(),
            RemotePort = remote.Port,
            State = state,
            Pid = pid,
            Process = m.Name,
            Path = m.Path,
            Company = m.Company,
            PublisherCategory = m.Category,
            Signer = m.Signer,
            SignatureStatus = m.SignatureStatus,
            SignatureDetail = m.SignatureDetail,
            ProcessStartedUtc = m.StartTimeUtc
        };
    }
}
