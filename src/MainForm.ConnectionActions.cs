/*
 * Filters, sorts and optionally groups the connection snapshot into the main grid, and acts on the
 * selected row. The row-level actions are reverse DNS lookup, closing an IPv4 TCP connection, an
 * outbound firewall block through an elevated netsh, and ending its process. It also exports the
 * visible rows as CSV and the history as text, and fills a per-process summary grid. `current`
 * holds the whole snapshot and `binding` holds the rows on screen. `dnsCache` feeds the detail
 * line, and `footer` shows the status of each action. Every action reads the row through
 * Selected() and checks it first; the close and kill paths also recheck live system state after
 * their confirmation dialog.
 */
using System.Diagnostics;
using System.Net;
using System.Text;

namespace TCPViewerPro;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Runs the fixed pipeline state filter, publisher filter, search text, sort, materialize,
    /// group, bind, restore selection, sort glyphs; it must run again whenever `current`, a filter,
    /// the search text or the sort changes.
    /// </summary>
    private void ApplyFilter()
    {
        IEnumerable<ConnectionRow> data = current;

        // "ALL" skips the state filter, and any value not listed in the switch also lets every row
        // through.
        if (activeFilter != "ALL")
        {
            data = data.Where(x =>
                activeFilter switch
                {
                    "TCP" => x.Protocol == "TCP",
                    "UDP" => x.Protocol == "UDP",
                    "LISTENING" => x.State == "LISTENING",
                    "ESTABLISHED" => x.State == "ESTABLISHED",
                    _ => true
                });
        }

        data = data.Where(x => MatchesPublisherFilter(x.PublisherCategory, x.Company, activePublisherFilter));

        string term = search.Text.Trim();

        if (term.Length > 0)
        {
            // The term is matched against one space-joined string of all fields, so it can span
            // neighbouring fields: "TCP chrome" matches a TCP row whose process name starts with
            // "chrome", and "443" also matches PID 4430 or a path containing 443.
            data = data.Where(x =>
                $"{x.Protocol} {x.Process} {x.PublisherCategory} {x.Signer} {x.Company} {x.Pid} {x.LocalAddress} {x.LocalPort} {x.RemoteAddress} {x.RemotePort} {x.State} {x.Path}"
                .Contains(term, StringComparison.OrdinalIgnoreCase));
        }

        data = SortConnections(data);
        // The key is read before rebinding, because assigning a new DataSource moves the grid's
        // current row.
        var selectedKey = Selected()?.Key;
        var materialized = data.ToList();

        // Rows are the same objects on every pass, so a label left from an earlier grouped pass
        // would otherwise still show after grouping is turned off or the row's position changes.
        foreach (var row in materialized)
        {
            row.Group = "";
        }

        if (groupByProcess)
        {
            // Groups are keyed by PID and process name together and ordered by name, then PID.
            // SortConnections is applied again inside each group, so the chosen sort orders rows
            // within a group, not across groups.
            materialized = materialized
                .GroupBy(x => (x.Pid, x.Process))
                .OrderBy(g => g.Key.Process, StringComparer.OrdinalIgnoreCase)
                .ThenBy(g => g.Key.Pid)
                .SelectMany(g => SortConnections(g))
                .ToList();

            // GroupBy keeps first-appearance order, so First() is the top row of each contiguous
            // block and alone gets the label, e.g. "chrome  ·  3" for three rows.
            foreach (var group in materialized.GroupBy(x => (x.Pid, x.Process)))
            {
                group.First().Group = $"{group.Key.Process}  ·  {group.Count()}";
            }
        }

        grid.Columns["Group"]!.Visible = groupByProcess;
        // Emptying the old list first moves the current row to a place every new list has; Mono's
        // grid otherwise throws when the new list is shorter than the current row's index.
        binding.Clear();
        binding.DataSource = materialized;
        // The first number counts rows after filtering; the total and the Verified Microsoft count
        // both come from the whole snapshot, not the filtered view.
        visibleCount.Text = $"Showing {materialized.Count}/{current.Count}  •  Verified MS: {current.Count(x => x.PublisherCategory == "Verified Microsoft")}";

        // The earlier selection is found again by Key. If no row matches, the grid keeps whatever
        // current row the rebinding gave it.
        if (!string.IsNullOrEmpty(selectedKey))
        {
            foreach (DataGridViewRow row in grid.Rows)
            {
                if (row.DataBoundItem is ConnectionRow r && r.Key == selectedKey)
                {
                    // CurrentCell must be a visible cell, so the first visible column by display
                    // order is used rather than column 0.
                    var firstColumn = grid.Columns.Cast<DataGridViewColumn>()
                        .Where(c => c.Visible)
                        .OrderBy(c => c.DisplayIndex)
                        .FirstOrDefault();

                    if (firstColumn is null) break;
                    grid.CurrentCell = row.Cells[firstColumn.Index];
                    break;
                }
            }
        }

        // Only the column whose DataPropertyName equals `sortProperty` shows an arrow; all others
        // are cleared.
        foreach (DataGridViewColumn column in grid.Columns)
        {
            column.HeaderCell.SortGlyphDirection = column.DataPropertyName == sortProperty
                ? (sortAscending ? SortOrder.Ascending : SortOrder.Descending)
                : SortOrder.None;
        }
    }

    /// <summary>
    /// Name equals DataPropertyName so that columns can be looked up by property name, as in
    /// grid.Columns["Group"]. Programmatic sort mode keeps the grid from sorting on its own; order
    /// comes only from SortConnections.
    /// </summary>
    private void AddCol(string prop, string header, int width)
    {
        grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = prop,
            DataPropertyName = prop,
            HeaderText = header,
            Width = width,
            SortMode = DataGridViewColumnSortMode.Programmatic
        });
    }

    /// <summary>
    /// With no bound current row it returns without clearing, so the previous text stays. The DNS
    /// part reads only the cache and shows "not resolved" until LookupSelectedDns has stored the
    /// address.
    /// </summary>
    private void UpdateDetails()
    {
        if (grid.CurrentRow?.DataBoundItem is not ConnectionRow r) return;

        detail.Text =
            $"{r.Protocol} | {r.Process} (PID {r.Pid}) | {r.PublisherCategory} | {r.LocalAddress}:{r.LocalPort} → {r.RemoteAddress}:{r.RemotePort} | {r.State} | DNS: {dnsCache.GetValueOrDefault(r.RemoteAddress, "not resolved")}";
    }

    private ConnectionRow? Selected()
    {
        return grid.CurrentRow?.DataBoundItem as ConnectionRow;
    }

    /// <summary>
    /// Reverse lookup runs on the thread pool, so the UI thread is not blocked during the network
    /// call. The result is cached by the remote address string, so every row with that address then
    /// shows the name.
    /// </summary>
    private async Task LookupSelectedDns()
    {
        var r = Selected();

        if (r is null)
        {
            MessageBox.Show("Select a connection first.");
            return;
        }

        // Only an address that parses can be recognised as loopback; any other string is passed to
        // the lookup as given, and a failure ends in the catch.
        if (IPAddress.TryParse(r.RemoteAddress, out var ip) && IPAddress.IsLoopback(ip))
        {
            MessageBox.Show("Loopback address; DNS lookup skipped.");
            return;
        }

        try
        {
            var host = await Task.Run(() => Dns.GetHostEntry(r.RemoteAddress).HostName);
            dnsCache[r.RemoteAddress] = host;
            UpdateDetails();
            MessageBox.Show("DNS hostname:\n" + host, "DNS lookup");
        }
        catch (Exception ex)
        {
            MessageBox.Show("Reverse DNS lookup failed:\n" + ex.Message, "DNS lookup");
        }
    }

    private void CloseSelectedTcp()
    {
        var r = Selected();
        // Only ESTABLISHED TCP rows qualify, and the next check further limits this to endpoints
        // that parse as IPv4.
        if (r is null || r.Protocol != "TCP" ||
            r.State != "ESTABLISHED")
        {
            MessageBox.Show("Select an ESTABLISHED TCP connection first.");
            return;
        }

        if (!IPAddress.TryParse(r.LocalAddress, out var local) || local.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork ||
            !IPAddress.TryParse(r.RemoteAddress, out var remote) || remote.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
        {
            MessageBox.Show("Closing connections is currently supported for IPv4 TCP endpoints only.");
            return;
        }

        if (MessageBox.Show(
            $"Close this TCP connection?\n\n{r.Process} (PID {r.Pid})\n{r.LocalAddress}:{r.LocalPort} → {r.RemoteAddress}:{r.RemotePort}\n\nThe application may reconnect automatically.",
            "Confirm TCP disconnect",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning) != DialogResult.Yes)
            return;

        try
        {
            // After the dialog, the live IPv4 TCP table must still hold an ESTABLISHED entry with
            // the same PID and both endpoints. The connection may have closed, or the tuple may
            // belong to another process, while the dialog was open.
            var matched = IpHelperTables.GetTcp4()
                .Any(c => c.Pid == r.Pid && c.LocalAddress.Equals(local) && c.LocalPort == r.LocalPort &&
                          c.RemoteAddress.Equals(remote) && c.RemotePort == r.RemotePort &&
                          IpHelperTables.TcpStateName(c.State) == "ESTABLISHED");
            if (!matched)
            {
                MessageBox.Show(this, "This connection changed since the last refresh. Refresh and select it again.", "Connection changed", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var result = IpHelperTables.CloseTcp4(local, r.LocalPort, remote, r.RemotePort);
            // Zero is treated as success; any other value is shown as the raw error code.
            if (result == 0)
                footer.Text = "TCP disconnect requested.";
            else
                MessageBox.Show($"Windows could not close this connection. IP Helper error: {result}\nTry running TCP Viewer Pro as Administrator.");
        }
        catch (Exception ex)
        {
            MessageBox.Show("Could not close TCP connection:\n" + ex.Message);
        }
    }

    /// <summary>
    /// async void so it can run from a UI event. `firewallRulePending` makes a second call return
    /// at once while an earlier one waits for elevation, and the finally block always clears it.
    /// </summary>
    private async void BlockSelectedIp()
    {
        if (firewallRulePending) return;
        var selected = Selected();
        if (selected is null)
        {
            MessageBox.Show(this, "Select a connection first.");
            return;
        }
        if (!IPAddress.TryParse(selected.RemoteAddress, out var remoteAddress) ||
            !SecurityGuards.IsBlockableRemoteAddress(remoteAddress))
        {
            MessageBox.Show(this, "The selected connection has no blockable remote IP address.");
            return;
        }

        // The extra warning only changes the text. The default button is No (Button2) whether or
        // not it is added.
        var privateWarning = SecurityGuards.IsPrivateOrSharedAddress(remoteAddress)
            ? "\n\nWARNING: This is a local/private or shared-network address. Blocking it may disrupt printers, routers, servers or other devices on your network."
            : "";
        if (MessageBox.Show(
            this,
            $"Create an OUTBOUND Windows Firewall block rule for {remoteAddress}?\n" +
            $"Process shown: {selected.Process} (PID {selected.Pid})\n" +
            "This blocks the IP for ALL applications, not only this process. It may interrupt other network connections." +
            privateWarning +
            "\n\nAdministrator approval will be required. Continue?",
            "Confirm system-wide firewall change",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;

        var system32 = Environment.GetFolderPath(Environment.SpecialFolder.System);
        // netsh is started by its full path in the system folder rather than by name.
        var netshPath = Path.Combine(system32, "netsh.exe");
        if (!File.Exists(netshPath))
        {
            MessageBox.Show(this, "The Windows system copy of netsh.exe could not be found.");
            return;
        }

        firewallRulePending = true;
        try
        {
            var ruleName = "TCPViewerPro_Block_" + remoteAddress.ToString().Replace(':', '_').Replace('.', '_');
            // Verb "runas" with shell execute asks Windows for elevation. Declining the prompt
            // makes Process.Start throw, and the catch reports it.
            var startInfo = new ProcessStartInfo(netshPath)
            {
                UseShellExecute = true,
                Verb = "runas",
                WorkingDirectory = system32
            };
            // Each token is added as a separate argument, so the arguments are quoted by the
            // framework, not by string joining.
            foreach (var argument in new[]
            {
                "advfirewall", "firewall", "add", "rule",
                "name=" + ruleName, "dir=out", "action=block",
                "remoteip=" + remoteAddress
            })
                startInfo.ArgumentList.Add(argument);

            using var process = Process.Start(startInfo)
                ?? throw new InvalidOperationException("Windows did not launch the firewall command.");
            footer.Text = "Waiting for elevated Windows Firewall command...";
            await process.WaitForExitAsync();
            // The form may have closed while waiting for netsh; after that neither the footer nor
            // a dialog owned by it may be used.
            if (IsDisposed) return;
            if (process.ExitCode == 0)
                footer.Text = "Windows Firewall reported rule created: " + ruleName;
            else
                MessageBox.Show(this,
                    $"Windows Firewall reported error code {process.ExitCode}. " +
                    "The block rule was not confirmed. Check Windows Defender Firewall.",
                    "Firewall rule error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch (Exception ex)
        {
            if (!IsDisposed)
                MessageBox.Show(this, "Could not create firewall rule: " + ex.Message, "Firewall rule error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            firewallRulePending = false;
        }
    }

    private void KillSelectedProcess()
    {
        var selectedRow = Selected();
        // PIDs 0 to 4 cover the idle and System processes, and the tool's own PID is refused as
        // well.
        if (selectedRow is null || selectedRow.Pid <= 4 || selectedRow.Pid == Environment.ProcessId)
        {
            MessageBox.Show(this, "This process cannot be terminated safely.");
            return;
        }

        try
        {
            // GetProcessById throws when the PID is gone, and StartTime can throw for processes
            // that cannot be opened. Both end in the catch with no action taken.
            using var process = Process.GetProcessById(selectedRow.Pid);
            var executable = TryReadImagePath(selectedRow.Pid);
            var processName = process.ProcessName;
            var started = process.StartTime.ToUniversalTime();
            // Name, image path and start time are compared with the snapshot, so a PID now held by
            // another program is refused. Critical Windows processes are refused even if they
            // match.
            if (!SecurityGuards.IsSameProcessSnapshot(selectedRow.Process, selectedRow.Path,
                    selectedRow.ProcessStartedUtc, processName, executable, started) ||
                SecurityGuards.IsCriticalWindowsProcess(processName, executable))
            {
                MessageBox.Show(this,
                    "The selected process is protected, inaccessible or has changed since the snapshot. Refresh and select a normal user application instead.",
                    "Process termination refused", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (MessageBox.Show(this,
                    $"Terminate {processName} (PID {selectedRow.Pid})?\n\nExecutable: {executable}" +
                    "\nUnsaved work in the application may be lost.",
                    "Confirm process termination", MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;

            // Re-read immediately before the destructive call. A refresh may have
            // completed while the dialog was open and Windows can reuse a PID.
            process.Refresh();
            var executableNow = TryReadImagePath(selectedRow.Pid);
            if (process.HasExited ||
                !SecurityGuards.IsSameProcessSnapshot(selectedRow.Process, selectedRow.Path,
                    selectedRow.ProcessStartedUtc, process.ProcessName, executableNow,
                    process.StartTime.ToUniversalTime()) ||
                SecurityGuards.IsCriticalWindowsProcess(process.ProcessName, executableNow))
            {
                MessageBox.Show(this,
                    "The process changed or exited before confirmation. No action taken.",
                    "Process changed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            process.Kill();
            footer.Text = $"Termination requested for {processName} (PID {selectedRow.Pid}).";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not safely terminate this process: " + ex.Message,
                "Process termination", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Exports `binding.List`, which is the filtered, sorted and grouped view as shown; `current`
    /// is used only when the binding has no list. The Group label is not exported.
    /// </summary>
    private void ExportCsv()
    {
        using var dialog = new SaveFileDialog
        {
            Filter = "CSV files|*.csv",
            FileName = $"TCPViewerPro_{DateTime.Now:yyyyMMdd_HHmmss}.csv"
        };

        if (dialog.ShowDialog() != DialogResult.OK) return;

        var rows = binding.List?.Cast<ConnectionRow>().ToList() ?? current;
        var sb = new StringBuilder();
        sb.AppendLine("Protocol,Process,PID,SignatureCategory,Signer,CompanyMetadata,LocalAddress,LocalPort,RemoteAddress,RemotePort,State,ExecutablePath");

        foreach (var r in rows)
        {
            sb.AppendLine(string.Join(",", new[]
            {
                r.Protocol, r.Process, r.Pid.ToString(), r.PublisherCategory, r.Signer, r.Company,
                r.LocalAddress, r.LocalPort.ToString(), r.RemoteAddress, r.RemotePort.ToString(), r.State, r.Path
            }.Select(Csv)));
        }

        // Encoding.UTF8 writes a byte order mark at the start of the file.
        File.WriteAllText(dialog.FileName, sb.ToString(), Encoding.UTF8);
        footer.Text = "CSV exported: " + dialog.FileName;
    }

    /// <summary>
    /// The formula guard runs first; then inner quotes are doubled and the whole value is wrapped.
    /// For a value the guard leaves unchanged, He said "hi" becomes "He said ""hi""".
    /// </summary>
    private static string Csv(string s)
    {
        return "\"" + SecurityGuards.ProtectCsvFormula(s).Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Kept only as a name for callers; all work is in RenderActivityViews.
    /// </summary>
    private void RenderHistory()
    {
        RenderActivityViews();
    }

    private void ExportHistory()
    {
        using var dialog = new SaveFileDialog
        {
            Filter = "Text files|*.txt",
            FileName = $"TCPViewerPro_History_{DateTime.Now:yyyyMMdd_HHmmss}.txt"
        };

        if (dialog.ShowDialog() != DialogResult.OK) return;
        // Each history entry becomes one line, exactly as stored.
        File.WriteAllLines(dialog.FileName, history);
        footer.Text = "History exported.";
    }
    /// <summary>
    /// Returns early until the process grid's columns exist. Rows with PID 0 or below are left out,
    /// and rows are grouped by PID alone, unlike the PID-plus-name grouping in ApplyFilter.
    /// </summary>
    private void RefreshProcesses(List<ConnectionRow> rows)
    {
        if (processGrid.Columns.Count == 0) return;

        // Groups are counted and ordered by connection count before filtering, so the count shown
        // covers every connection of that PID, not only those matching the search.
        var grouped = rows.Where(x => x.Pid > 0)
            .GroupBy(x => x.Pid)
            .OrderByDescending(g => g.Count())
            .ToList();

        // The grid is rebuilt from scratch on each call, and its selection is not restored.
        processGrid.Rows.Clear();

        foreach (var g in grouped)
        {
            // The first row of each group supplies the name, publisher, company and path for the
            // whole PID.
            var first = g.First();

            if (!MatchesPublisherFilter(first.PublisherCategory, first.Company, processPublisherFilter))
                continue;

            if (processSearch.Length > 0 &&
                !$"{first.Pid} {first.Process} {first.PublisherCategory} {first.Company} {first.Signer} {first.Path}"
                    .Contains(processSearch, StringComparison.OrdinalIgnoreCase))
                continue;

            processGrid.Rows.Add(
                g.Key,
                first.Process,
                g.Count(),
                first.PublisherCategory,
                first.Company,
                first.Path);
        }

        // Rows are added in count order, and ApplyProcessSort then applies the user's chosen sort
        // over them.
        ApplyProcessSort();
    }
}
