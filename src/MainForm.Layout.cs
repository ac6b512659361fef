/*
 * Builds the main window: a header with title, refresh and pause controls, a row of four stat
 * cards, a body where a sidebar of buttons drives a tab control, and a status strip. The tab
 * headers are shrunk to almost nothing, so the sidebar buttons are the only visible way to switch
 * pages. Each sidebar button stores its target tab index in Tag. UpdateNavSelection highlights the
 * button whose Tag matches the selected tab, and it runs whenever the selection changes.
 * ToggleMonitoring flips a shared paused flag, stops or starts the timer, and rewrites the pause
 * button, indicator and footer text to match.
 */
using System.Collections.Concurrent;
using System.Drawing.Drawing2D;
using System.Net.NetworkInformation;
using System.Text.Json;

namespace TCPViewerPro;

public sealed partial class MainForm : Form
{
    private void BuildUi()
    {
        TableLayoutPanel layout = new()
        {
            Dock = DockStyle.Fill,
            BackColor = bg,
            ColumnCount = 1,
            RowCount = 4,
            Padding = new Padding(14)
        };

        // Fixed rows give the header 68 px, the stat cards 104 px and the status strip 28 px. The
        // 100% row lets the body take whatever height is left.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 68));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 104));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
        Controls.Add(layout);

        Panel header = new()
        {
            Dock = DockStyle.Fill,
            BackColor = bg
        };

        Label title = new()
        {
            Text = "TCP VIEWER  /  PRO",
            Font = new Font("Segoe UI Semibold", 19),
            ForeColor = accent,
            AutoSize = true,
            Location = new Point(4, 4)
        };

        Label subtitle = new()
        {
            Text = "LIVE NETWORK CONNECTION MONITOR",
            ForeColor = muted,
            AutoSize = true,
            Location = new Point(7, 39),
            Font = new Font("Consolas", 8.5f)
        };

        header.Controls.Add(title);
        header.Controls.Add(subtitle);

        // The manual refresh and the pause toggle are wired separately, so a manual refresh still
        // works while monitoring is paused.
        Button refresh = Button("REFRESH", accent, PaletteFor(activeTheme).DarkButton);
        refresh.Size = new Size(104, 34);
        refresh.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        refresh.Click += (_, _) => RefreshData(true);

        pauseButton = Button("PAUSE", Color.FromArgb(255, 190, 90), Color.FromArgb(20, 25, 35));
        pauseButton.Size = new Size(104, 34);
        pauseButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        pauseButton.Click += (_, _) => ToggleMonitoring();

        refreshIndicator.Text = "AUTO • 2 SEC";
        refreshIndicator.ForeColor = green;
        refreshIndicator.AutoSize = true;
        refreshIndicator.Anchor = AnchorStyles.Top | AnchorStyles.Right;

        header.Controls.Add(refresh);
        header.Controls.Add(pauseButton);
        header.Controls.Add(refreshIndicator);

        // Places the right-side controls from the header's right edge on every resize. With a
        // client width of 1000, refresh.Left = 1000-104-5 = 891 and pause.Left = 891-104-8 = 779;
        // the indicator then sits 18 px left of that. The three lines depend on each other in that
        // order and must keep it.
        header.Resize += (_, _) =>
        {
            refresh.Left = header.ClientSize.Width - refresh.Width - 5;
            pauseButton.Left = refresh.Left - pauseButton.Width - 8;
            refreshIndicator.Left = pauseButton.Left - refreshIndicator.Width - 18;
            refresh.Top = pauseButton.Top = 15;
            refreshIndicator.Top = 24;
        };

        layout.Controls.Add(header, 0, 0);

        TableLayoutPanel stats = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 4,
            RowCount = 1,
            BackColor = bg,
            Padding = new Padding(0, 6, 0, 8)
        };

        // Four equal 25% columns, one for each stat card added below.
        for (int i = 0; i < 4; i++)
            stats.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));

        stats.Controls.Add(StatCard("TCP CONNECTIONS", tcpValue, accent), 0, 0);
        stats.Controls.Add(StatCard("UDP ENDPOINTS", udpValue, green), 1, 0);
        stats.Controls.Add(StatCard("LISTENING PORTS", listenValue, Color.FromArgb(255, 190, 90)), 2, 0);
        stats.Controls.Add(StatCard("ACTIVE PROCESSES", procValue, Color.FromArgb(180, 145, 255)), 3, 0);
        layout.Controls.Add(stats, 0, 1);

        // FlatButtons, fixed size mode and a 1x1 ItemSize collapse the tab strip, which leaves
        // page switching to the sidebar.
        tabs.Dock = DockStyle.Fill;
        tabs.Appearance = TabAppearance.FlatButtons;
        tabs.SizeMode = TabSizeMode.Fixed;
        tabs.ItemSize = new Size(1, 1);
        tabs.Multiline = true;
        tabs.Margin = Padding.Empty;
        // The order of pages here sets the indices the sidebar buttons use: 0-3 are the live
        // pages, 4-9 the planned modules, 10 diagnostics, 11 settings and 12 about. Inserting or
        // reordering a page means updating every AddNavButton index below.
        tabs.TabPages.Add(BuildConnectionsTab());
        tabs.TabPages.Add(BuildProcessesTab());
        tabs.TabPages.Add(BuildSecurityTab());
        tabs.TabPages.Add(BuildHistoryTab());
        tabs.TabPages.Add(BuildPlannedFeaturePage(
            "ETW MONITOR",
            "Event-based network and process activity",
            "Capture connection lifecycle events and correlate them with process activity using Windows Event Tracing (ETW)."));
        tabs.TabPages.Add(BuildPlannedFeaturePage(
            "BANDWIDTH",
            "Per-process network usage",
            "Measure bytes sent and received per process, show live throughput graphs, and compare usage over time. Requires a validated ETW or performance-counter collector."));
        tabs.TabPages.Add(BuildPlannedFeaturePage(
            "FIREWALL MANAGER",
            "Windows Defender Firewall rules",
            "Inspect inbound and outbound rules, search rule properties, enable or disable rules, and create or remove rules with explicit confirmation."));
        tabs.TabPages.Add(BuildPlannedFeaturePage(
            "PORT SCANNER",
            "Authorized network diagnostics",
            "Scan selected hosts and port ranges that you own or are authorized to assess. Include rate limits, cancellation, and clear scope confirmation."));
        tabs.TabPages.Add(BuildPlannedFeaturePage(
            "IP INTELLIGENCE",
            "Remote address investigation",
            "Optional online lookups for ASN, provider, country, and reputation signals. Local monitoring remains functional offline; external checks will be opt-in."));
        tabs.TabPages.Add(BuildPlannedFeaturePage(
            "DNS MONITOR",
            "DNS activity and resolution",
            "Track DNS query metadata, cache lookups, compare answers, and flag unusual query patterns. Requires an event-based DNS collector."));
        tabs.TabPages.Add(BuildNetworkDiagnosticsPage());
        tabs.TabPages.Add(BuildColorSettingsPage());
        tabs.TabPages.Add(BuildAboutPage());

        Panel body = new() { Dock = DockStyle.Fill, BackColor = bg };
        // A top-down flow with no wrapping stacks the sidebar items in one column. AutoScroll adds
        // a scrollbar when the items outgrow the height.
        navPanel.Dock = DockStyle.Left;
        navPanel.Width = 213;
        navPanel.BackColor = panel;
        navPanel.Padding = new Padding(8, 10, 5, 8);
        navPanel.AutoScroll = true;
        navPanel.FlowDirection = FlowDirection.TopDown;
        navPanel.WrapContents = false;

        Label nav = new()
        {
            Text = "WORKSPACE",
            ForeColor = accent,
            Font = new Font("Consolas", 9, FontStyle.Bold),
            Width = 185,
            Height = 32,
            TextAlign = ContentAlignment.MiddleLeft,
            Margin = new Padding(5, 0, 0, 7)
        };
        navPanel.Controls.Add(nav);

        AddNavButton("LIVE CONNECTIONS", 0);
        AddNavButton("PROCESSES", 1);
        AddNavButton("SECURITY CENTER", 2);
        AddNavButton("CONNECTION HISTORY", 3);
        AddNavSection("DIAGNOSTIC TOOLS");
        // The sidebar order differs from the tab order: diagnostics (index 10) is listed before
        // the planned modules (4-9), so each index is given explicitly and not by position.
        AddNavButton("NETWORK DIAGNOSTICS", 10);
        AddNavSection("PLANNED MODULES");
        AddNavButton("ETW MONITOR", 4);
        AddNavButton("BANDWIDTH", 5);
        AddNavButton("FIREWALL MANAGER", 6);
        AddNavButton("PORT SCANNER", 7);
        AddNavButton("IP INTELLIGENCE", 8);
        AddNavButton("DNS MONITOR", 9);
        AddNavButton("SETTINGS", 11);
        AddNavButton("ABOUT", 12);
        // Every change of page, whether from a sidebar click or a direct SelectedIndex assignment,
        // refreshes the highlight and re-renders the activity views.
        tabs.SelectedIndexChanged += (_, _) =>
        {
            UpdateNavSelection();
            RenderActivityViews();
        };

        // WinForms lays out docked controls starting from the last one added. navPanel is added
        // after tabs, so it claims the left edge first and the Fill-docked tabs take the rest;
        // swapping these two lines changes that layout.
        body.Controls.Add(tabs);
        body.Controls.Add(navPanel);
        layout.Controls.Add(body, 0, 2);
        // Runs once at build time so the initially selected page's button is highlighted before
        // any selection change has fired.
        UpdateNavSelection();

        StatusStrip status = new() { BackColor = panel, SizingGrip = false };
        footer.ForeColor = muted;
        status.Items.Add(footer);
        // ToString(3) shows major.minor.build. When the assembly has no version, "?" is shown.
        // Spring makes this label fill the rest of the strip, which pushes its right-aligned text
        // to the far edge.
        ToolStripStatusLabel right = new($"TCP Viewer Pro v{typeof(MainForm).Assembly.GetName().Version?.ToString(3) ?? "?"}  •  Local machine")
        {
            ForeColor = muted,
            Spring = true,
            TextAlign = ContentAlignment.MiddleRight
        };
        status.Items.Add(right);
        layout.Controls.Add(status, 0, 3);
    }

    /// <summary>
    /// Adds a non-clickable group heading to the sidebar flow. The 14 px top margin separates
    /// groups. Because the heading is not added to navButtons, UpdateNavSelection never recolors
    /// it.
    /// </summary>
    private void AddNavSection(string title)
    {
        Label section = new()
        {
            Text = title,
            ForeColor = accent,
            Font = new Font("Consolas", 8.2f, FontStyle.Bold),
            Width = 186,
            Height = 32,
            TextAlign = ContentAlignment.BottomLeft,
            Margin = new Padding(5, 14, 0, 6)
        };
        navPanel.Controls.Add(section);
    }

    /// <summary>
    /// The leading spaces indent the caption from the button's left edge. Clicking a button only
    /// sets SelectedIndex; the highlight then changes through the SelectedIndexChanged handler
    /// wired in BuildUi.
    /// </summary>
    private void AddNavButton(string title, int tabIndex)
    {
        Button nav = new()
        {
            Text = "  " + title,
            Tag = tabIndex,
            Width = 185,
            Height = 35,
            TextAlign = ContentAlignment.MiddleLeft,
            FlatStyle = FlatStyle.Flat,
            BackColor = panel,
            ForeColor = muted,
            Font = new Font("Segoe UI Semibold", 8.2f),
            Cursor = Cursors.Hand,
            Margin = new Padding(2, 1, 0, 1)
        };
        nav.FlatAppearance.BorderSize = 0;
        nav.FlatAppearance.MouseOverBackColor = raisedPanel;
        nav.Click += (_, _) => tabs.SelectedIndex = tabIndex;
        navButtons.Add(nav);
        navPanel.Controls.Add(nav);
    }

    private void UpdateNavSelection()
    {
        foreach (Button nav in navButtons)
        {
            // A button counts as selected only when its Tag is an int equal to the current tab
            // index. If no tab is selected (SelectedIndex is -1), no button matches and all of
            // them stay in the muted colors.
            bool selected = nav.Tag is int index && index == tabs.SelectedIndex;
            nav.BackColor = selected ? raisedPanel : panel;
            nav.ForeColor = selected ? accent : muted;
        }
    }

    /// <summary>
    /// Builds a placeholder page: a card with absolutely positioned labels for the status tag, the
    /// title, the subtitle and a description, plus a fixed notice underneath. Nothing on the page
    /// is interactive.
    /// </summary>
    private TabPage BuildPlannedFeaturePage(string title, string subtitle, string description)
    {
        TabPage tab = Page(title);

        Panel card = new()
        {
            BackColor = panel,
            Dock = DockStyle.Top,
            Height = 230,
            Padding = new Padding(22),
            Margin = new Padding(14)
        };

        Label status = new()
        {
            Text = "PLANNED MODULE",
            ForeColor = Color.FromArgb(255, 190, 90),
            Font = new Font("Consolas", 9, FontStyle.Bold),
            AutoSize = true,
            Location = new Point(22, 22)
        };

        Label heading = new()
        {
            Text = title,
            ForeColor = accent,
            Font = new Font("Segoe UI Semibold", 20f),
            AutoSize = true,
            Location = new Point(22, 52)
        };

        Label headingSubtitle = new()
        {
            Text = subtitle,
            ForeColor = Color.White,
            Font = new Font("Segoe UI Semibold", 11f),
            AutoSize = true,
            Location = new Point(24, 94)
        };

        // The description box has a fixed 760x62 size with AutoEllipsis. A description longer than
        // about three lines is cut off with an ellipsis and does not grow the card.
        Label body = new()
        {
            Text = description,
            ForeColor = muted,
            Font = new Font("Segoe UI", 10f),
            Location = new Point(24, 126),
            Size = new Size(760, 62),
            AutoEllipsis = true
        };

        card.Controls.AddRange(new Control[] { status, heading, headingSubtitle, body });

        Label notice = new()
        {
            Text = "This module is reserved in the navigation. It is not active yet; no scan, monitoring, or external lookup is running from this page.",
            ForeColor = muted,
            Dock = DockStyle.Top,
            Height = 48,
            Padding = new Padding(4, 12, 4, 4)
        };

        // Both controls dock to the top, and the one added last docks first. That places the card
        // at the top of the page and the notice below it.
        tab.Controls.Add(notice);
        tab.Controls.Add(card);
        return tab;
    }

    private void ToggleMonitoring()
    {
        // The flag is flipped first and the branch tests its new value, so each call alternates
        // between the paused and running states.
        monitoringPaused = !monitoringPaused;

        if (monitoringPaused)
        {
            // Stopping the timer ends automatic refreshes, and the early return leaves the current
            // results as they are.
            timer.Stop();
            pauseButton.Text = "RESUME";
            pauseButton.BackColor = green;
            refreshIndicator.Text = "PAUSED";
            refreshIndicator.ForeColor = Color.FromArgb(255, 190, 90);
            footer.Text = "Monitoring paused • Current results are frozen • Manual refresh remains available";
            return;
        }

        pauseButton.Text = "PAUSE";
        pauseButton.BackColor = Color.FromArgb(255, 190, 90);
        // The interval is turned into whole seconds with integer division: 2000 ms shows "2",
        // while 1500 ms would show "1".
        refreshIndicator.Text = $"AUTO • {timer.Interval / 1000} SEC";
        refreshIndicator.ForeColor = green;
        // One refresh runs right away before the timer restarts, so the data catches up at once
        // instead of after a full interval.
        RefreshData(false);
        timer.Start();
        footer.Text = "Monitoring resumed • Automatic refresh every 2 seconds";
    }

    /// <summary>
    /// Builds one stat card around a value label that the caller already owns, so the form keeps a
    /// reference it can update later. This method only sets the label's style, position and dash
    /// placeholder.
    /// </summary>
    private Control StatCard(string caption, Label value, Color accent)
    {
        Panel card = new()
        {
            Dock = DockStyle.Fill,
            BackColor = panel,
            Margin = new Padding(0, 0, 9, 0),
            Padding = new Padding(13, 10, 8, 8)
        };

        Label c = new()
        {
            Text = caption,
            ForeColor = muted,
            Font = new Font("Consolas", 8.5f),
            AutoSize = true,
            Location = new Point(12, 10)
        };

        value.Text = "—";
        value.ForeColor = accent;
        value.Font = new Font("Segoe UI Semibold", 23);
        value.AutoSize = true;
        value.Location = new Point(10, 31);

        card.Controls.Add(c);
        card.Controls.Add(value);
        return card;
    }
}
