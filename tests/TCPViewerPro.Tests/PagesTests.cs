/*
 * Checks that theme and state colours persist into a new MainForm, that the security page's scope
 * filter acts on the rows a refresh produced, and that UpdateInstanceGuard matches paths and finds
 * another running copy of an executable, using a child sleep process.
 */
using System.Diagnostics;
using System.Drawing;
using TCPViewerPro;

namespace TCPViewerPro.Tests;

public class PagesTests
{
    [Fact]
    public void ThemeAndStateColourSurviveARestart()
    {
        using (var form = new MainForm())
        {
            form.Call("ApplyTheme", "Graphite Dark");
            form.Get<Dictionary<string, Color>>("connectionColors")["ESTABLISHED"] = Color.FromArgb(255, 1, 2, 3);
            // Saving inside the first form's scope means the second form can only show these
            // values by loading them.
            form.Call("SaveColorSettings");
        }
        using var again = new MainForm();
        // Comparing ToArgb checks the colour values alone, because Color equality also compares
        // how the colour was made.
        Assert.Equal(Color.FromArgb(12, 14, 19).ToArgb(), again.Get<Color>("bg").ToArgb());
        Assert.Equal(Color.FromArgb(255, 1, 2, 3).ToArgb(), again.Get<Dictionary<string, Color>>("connectionColors")["ESTABLISHED"].ToArgb());
        again.Call("ApplyTheme", "Matrix Green");
    }

    [Fact]
    public void SecurityCenterFiltersTheConnectionsARefreshSawAsNew()
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        using var client = new System.Net.Sockets.TcpClient();
        client.Connect(System.Net.IPAddress.Loopback, ((System.Net.IPEndPoint)listener.LocalEndpoint).Port);
        using var form = new MainForm();
        var tabs = form.Get<TabControl>("tabs");
        // Reading Handle creates the native windows without showing the form.
        _ = form.Handle; _ = tabs.Handle;
        tabs.SelectedIndex = 2;
        form.Call("RefreshData", true);
        while (form.Get<bool>("loading")) Application.DoEvents();
        var grid = form.Get<DataGridView>("securityActivityGrid");
        Assert.NotEqual(0, grid.Rows.Count);
        Assert.All(grid.Rows.Cast<DataGridViewRow>(), r => Assert.Equal("PRIVATE / LOCAL", r.Cells["Scope"].Value));
        form.Get<ComboBox>("securityActivityScope").SelectedItem = "PUBLIC ADDRESSES";
        // The test's connection is on loopback, so the public-address scope leaves no rows.
        Assert.Equal(0, grid.Rows.Count);
        listener.Stop();
    }

    [Fact]
    public void UpdateGuardMatchesPathsIgnoringCaseAndFindsOtherCopies()
    {
        // Resolving ".." and ignoring case make both spellings the same full path.
        Assert.True(UpdateInstanceGuard.SameExePath("/opt/App/TCPViewerPro.exe", "/opt/app/../app/tcpviewerpro.EXE"));
        Assert.False(UpdateInstanceGuard.SameExePath("/opt/app/TCPViewerPro.exe", ""));
        // The mutex name is built from the uppercased full path, so paths that differ only in case
        // share a name.
        Assert.Equal(UpdateInstanceGuard.MutexNameForExecutable("/opt/App/a.exe"), UpdateInstanceGuard.MutexNameForExecutable("/opt/app/A.exe"));
        Assert.NotEqual(UpdateInstanceGuard.MutexNameForExecutable("/opt/app/a.exe"), UpdateInstanceGuard.MutexNameForExecutable("/opt/app/b.exe"));

        using var other = Process.Start(new ProcessStartInfo("/bin/sleep", "30") { UseShellExecute = false })!;
        try
        {
            string image; // until the child has exec'd, its image is still mono's
            while (!(image = MainForm.TryReadImagePath(other.Id) ?? "").EndsWith("sleep")) Thread.Sleep(10);
            var copies = UpdateInstanceGuard.FindOtherRunningCopies(image, Process.GetCurrentProcess().Id);
            Assert.Contains(other.Id, copies);
            Assert.Contains(other.Id.ToString(), UpdateInstanceGuard.BlockingMessage(copies, "sleep"));
            // Excluding the child's own PID removes it from the copies found.
            Assert.DoesNotContain(other.Id, UpdateInstanceGuard.FindOtherRunningCopies(image, other.Id));
        }
        finally { other.Kill(); }
    }
}
