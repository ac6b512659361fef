using System.Diagnostics;
using TCPViewerPro;

namespace TCPViewerPro.Tests;

/// <summary>
/// Runs the release checks against the GitHub Releases stand-in on 127.0.0.1:443; `make check`
/// points GitHub's names at loopback in the tests' own network namespace.
/// </summary>
public class UpdateTests : IDisposable
{
    readonly string release = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "release-" + Guid.NewGuid().ToString("N"))).FullName;
    readonly Process server;

    public UpdateTests()
    {
        var script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/github-releases/server.py");
        server = Process.Start(new ProcessStartInfo("python3", $"{script} --repo o/r --release {release} --state {release}-state") { UseShellExecute = false, RedirectStandardOutput = true })!;
        while (server.StandardOutput.ReadLine() is { } line && !line.StartsWith("serving")) { }
        using var trust = Process.Start(new ProcessStartInfo("cert-sync", $"--quiet --user {release}-state/cert.pem") { UseShellExecute = false })!;
        trust.WaitForExit();
    }

    public void Dispose()
    {
        server.Kill();
        server.WaitForExit();
        Directory.Delete(release, true);
        Directory.Delete(release + "-state", true);
    }

    void Publish(string tag, int length)
    {
        File.WriteAllText(Path.Combine(release, "tag"), tag);
        File.WriteAllBytes(Path.Combine(release, "TCPViewerPro.exe"), File.ReadAllBytes(typeof(MainForm).Assembly.Location).Take(length).ToArray());
    }

    [Fact]
    public void ReleaseChecksRefuseABadTagASmallFileAndAWrongDigest()
    {
        using var form = new MainForm();
        // The updater runs off this thread and is waited for: nothing pumps the form's messages
        // here, so no await may return through them.
        object Run(string method, params object[] args)
        {
            Task task = null!;
            Task.Run(() => task = (Task)form.Call(method, args)!).GetAwaiter().GetResult();
            return task.GetType().GetProperty("Result")!.GetValue(task)!;
        }

        Publish("v1.2", 60_000);
        Assert.Contains("vMAJOR.MINOR.PATCH", Assert.Throws<InvalidOperationException>(() => Run("FindLatestReleaseAsync", "o/r")).Message);
        Publish("v9.0.0", 49_999);
        Assert.Contains("size", Assert.Throws<InvalidOperationException>(() => Run("FindLatestReleaseAsync", "o/r")).Message);

        Publish("v9.0.0", 60_000);
        var found = Run("FindLatestReleaseAsync", "o/r");
        Assert.Equal(new Version(9, 0, 0), found.Prop("Version"));
        // The asset changes after its digest was published.
        var bytes = File.ReadAllBytes(Path.Combine(release, "TCPViewerPro.exe"));
        bytes[^1] ^= 0xff;
        File.WriteAllBytes(Path.Combine(release, "TCPViewerPro.exe"), bytes);
        Assert.Contains("Checksum mismatch", Assert.Throws<InvalidOperationException>(() => Run("DownloadAndStageUpdateAsync", found, "o/r")).Message);
    }
}
