/*
 * Exercises the connection tables and the main window against sockets the test process opens
 * itself, so the rows to expect are known in advance. The constructor builds a loopback TCP
 * listener, a client connected to it with the accepted server end, and an IPv6 UDP socket, and
 * Dispose closes them all, so each test sees one LISTENING port and one ESTABLISHED pair owned by
 * its own PID. The form tests reach MainForm's private fields and methods through the FormAccess
 * helpers: they read a snapshot, change filters, search text, sort headers or grouping, and check
 * the bound list or the grid.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using TCPViewerPro;

namespace TCPViewerPro.Tests;

public class ConnectionsTests : IDisposable
{
    /// <summary>
    /// Port 0 lets the system pick a free port, which ListenPort reads back after Start.
    /// </summary>
    readonly TcpListener listener = new(IPAddress.Loopback, 0);
    readonly TcpClient client = new();
    /// <summary>
    /// Keeping the server end open leaves the connection ESTABLISHED until Dispose runs.
    /// </summary>
    readonly TcpClient accepted;
    readonly Socket udp6 = new(AddressFamily.InterNetworkV6, SocketType.Dgram, ProtocolType.Udp);
    int ListenPort => ((IPEndPoint)listener.LocalEndpoint).Port;
    /// <summary>
    /// The client's local port is chosen by the system and is known only after Connect.
    /// </summary>
    int ClientPort => ((IPEndPoint)client.Client.LocalEndPoint!).Port;

    public ConnectionsTests()
    {
        // Start must come before Connect, and Connect before AcceptTcpClient, which blocks until a
        // connection is queued.
        listener.Start();
        client.Connect(IPAddress.Loopback, ListenPort);
        accepted = listener.AcceptTcpClient();
        udp6.Bind(new IPEndPoint(IPAddress.IPv6Loopback, 0));
    }

    public void Dispose() { client.Dispose(); accepted.Dispose(); listener.Stop(); udp6.Dispose(); }

    [Fact]
    public void TablesReadOwnSocketsAndCloseTcpResetsThePeer()
    {
        int pid = Process.GetCurrentProcess().Id;
        // The listener must appear in the IPv4 table as LISTENING and be owned by this process.
        Assert.Contains(IpHelperTables.GetTcp4(), t => t.LocalPort == ListenPort && IpHelperTables.TcpStateName(t.State) == "LISTENING" && t.Pid == pid);
        var udpPort = ((IPEndPoint)udp6.LocalEndPoint!).Port;
        Assert.Contains(IpHelperTables.GetUdp6(), u => u.LocalPort == udpPort && u.LocalAddress.Equals(IPAddress.IPv6Loopback) && u.Pid == pid);

        // The close targets the client end by its four-tuple; a return code of 0 means success.
        Assert.Equal(0, (int)IpHelperTables.CloseTcp4(IPAddress.Loopback, ClientPort, IPAddress.Loopback, ListenPort));
        // A write can be accepted locally, so the read that follows is what surfaces the reset as
        // IOException.
        Assert.Throws<IOException>(() => { client.GetStream().Write(new byte[1], 0, 1); client.GetStream().Read(new byte[1], 0, 1); });
        Assert.DoesNotContain(IpHelperTables.GetTcp4(), t => t.LocalPort == ClientPort && IpHelperTables.TcpStateName(t.State) == "ESTABLISHED");
        // The same tuple no longer exists, so a second close returns a nonzero code.
        Assert.NotEqual(0, (int)IpHelperTables.CloseTcp4(IPAddress.Loopback, ClientPort, IPAddress.Loopback, ListenPort));
    }

    [Fact]
    public void LiveListFiltersSearchesSortsAndGroups()
    {
        using var form = new MainForm();
        // The form is never shown, so it gets a BindingContext here so that the grid binds its
        // rows.
        form.BindingContext = new BindingContext();
        form.ReadSnapshot();
        var grid = form.Get<DataGridView>("grid");
        // The form is not shown, so nothing lays the grid out; Mono's grid cannot move its current
        // row in a grid with no rows on show.
        grid.Dock = DockStyle.None;
        grid.Size = new(1000, 500);
        // Only this process's rows are checked, since other processes' connections vary from run
        // to run.
        var mine = form.Visible().Where(r => (int)r.Prop("Pid")! == Process.GetCurrentProcess().Id).ToList();
        Assert.Contains(mine, r => (int)r.Prop("LocalPort")! == ListenPort && (string)r.Prop("State")! == "LISTENING");
        Assert.Contains(mine, r => (int)r.Prop("LocalPort")! == ClientPort && (string)r.Prop("State")! == "ESTABLISHED" && (string)r.Prop("Protocol")! == "TCP");
        // The check is made on the grid's rows as well as the binding list, which shows that the
        // data reached the grid.
        Assert.Contains(grid.Rows.Cast<DataGridViewRow>(), r => Equals(r.Cells["LocalPort"].Value, ClientPort));

        form.Set("activeFilter", "UDP");
        form.Call("ApplyFilter");
        Assert.All(form.Visible(), r => Assert.Equal("UDP", r.Prop("Protocol")));
        // The filter goes back to ALL so that the search runs over every row.
        form.Set("activeFilter", "ALL");
        form.Call("ApplyFilter");
        // The last row is current, so the search leaves fewer rows than its index.
        grid.CurrentCell = grid.Rows[grid.Rows.Count - 1].Cells["Process"];
        // No ApplyFilter call follows, so the change to the text alone must filter the list.
        form.Get<TextBox>("search").Text = ClientPort.ToString();
        Assert.All(form.Visible(), r => Assert.Contains(ClientPort.ToString(), $"{r.Prop("LocalPort")} {r.Prop("RemotePort")} {r.Prop("Pid")} {r.Prop("Path")}"));
        form.Get<TextBox>("search").Text = "";

        // Our own process's rows are unsigned, so the Microsoft filters hide them.
        form.Set("activePublisherFilter", "VERIFIED MS");
        form.Call("ApplyFilter");
        Assert.DoesNotContain(form.Visible(), r => (int)r.Prop("Pid")! == Process.GetCurrentProcess().Id);
        form.Set("activePublisherFilter", "ALL PUBLISHERS");

        // A row index of -1 makes this a click on the LocalPort column header.
        var header = new DataGridViewCellMouseEventArgs(grid.Columns["LocalPort"]!.Index, -1, 0, 0, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
        form.Call("SortConnectionHeader", grid, header);
        var ports = form.Visible().Select(r => (int)r.Prop("LocalPort")!).ToList();
        Assert.Equal(ports.OrderBy(p => p), ports);
        // A second click on the same header reverses the order to descending.
        form.Call("SortConnectionHeader", grid, header);
        ports = form.Visible().Select(r => (int)r.Prop("LocalPort")!).ToList();
        Assert.Equal(ports.OrderByDescending(p => p), ports);

        form.Set("groupByProcess", true);
        form.Call("ApplyFilter");
        Assert.True(grid.Columns["Group"]!.Visible);
        // Each group label ends with "·  " and the process's row count, which here is the number
        // of rows in mine.
        Assert.Contains(form.Visible(), r => ((string)r.Prop("Group")!).EndsWith("·  " + mine.Count) && (int)r.Prop("Pid")! == Process.GetCurrentProcess().Id);
    }

    [Fact]
    public void ColumnLayoutAndProcessSortSurviveARestart()
    {
        using (var form = new MainForm())
        {
            var grid = form.Get<DataGridView>("grid");
            // Hiding Signer and setting the Pid width to 133 gives saved values that differ from
            // the defaults, so the new form can only show them by restoring them.
            grid.Columns["Signer"]!.Visible = false;
            grid.Columns["Pid"]!.Width = 133;
            form.Call("SaveTableLayoutSettings");

            form.ReadSnapshot();
            var processes = form.Get<DataGridView>("processGrid");
            form.Call("SortProcessHeader", processes, new DataGridViewCellMouseEventArgs(0, -1, 0, 0, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0)));
            // Refilling the process grid after the header click checks that the sort on column 0,
            // the PID, is kept.
            form.Call("RefreshProcesses", form.Get<System.Collections.IList>("current"));
            var pids = processes.Rows.Cast<DataGridViewRow>().Select(r => Convert.ToInt32(r.Cells[0].Value)).ToList();
            Assert.Equal(pids.OrderBy(p => p), pids);
        }
        // The first form has been disposed, so this one starts from the saved settings alone.
        using var again = new MainForm();
        var restored = again.Get<DataGridView>("grid");
        Assert.False(restored.Columns["Signer"]!.Visible);
        Assert.Equal(133, restored.Columns["Pid"]!.Width);
    }

    [Fact]
    public void InspectOpensAThemedPropertiesWindowForTheSelectedRow()
    {
        using var form = new MainForm();
        form.Show();
        form.ReadSnapshot();
        var grid = form.Get<DataGridView>("grid");
        var row = grid.Rows.Cast<DataGridViewRow>().First(r => (int)r.DataBoundItem.Prop("LocalPort")! == ClientPort);
        grid.CurrentCell = row.Cells[grid.Columns["Process"]!.Index];
        form.Call("InspectSelectedProcess");
        // The form tracks its open inspector windows in this list, so exactly one entry is
        // expected.
        var dialogs = form.Get<List<System.Windows.Forms.Form>>("openInspectorDialogs");
        var dialog = Assert.Single(dialogs);
        Assert.Contains(Process.GetCurrentProcess().Id.ToString(), dialog.Text);
        // The PID text box sits two levels deep, inside one of the dialog's containers.
        Assert.Contains(dialog.Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>()), c => c is TextBox t && t.Text == Process.GetCurrentProcess().Id.ToString());
        form.Call("ApplyTheme", "Ocean Blue");
        // Applying a theme to the form also recolours dialogs that are already open.
        Assert.Equal(form.BackColor, dialog.BackColor);
        dialog.Close();
        // Closing the dialog removes it from the form's list.
        Assert.Empty(dialogs);
    }
}
