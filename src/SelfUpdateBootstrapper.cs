/*
 * Handles the "--apply-update target sha256 pid" mode, run from a staged copy in the per-user
 * Updates folder. It validates the arguments and both locations, checks its own file's SHA-256,
 * and waits for the old process to exit. It then takes a per-target mutex from UpdateInstanceGuard
 * and refuses if other copies are running. Finally it swaps itself in with File.Replace, keeping a
 * ".previous" backup, and launches the target. Any failure is shown in a message box.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace TCPViewerPro;

internal static class SelfUpdateBootstrapper
{
    /// <summary>
    /// Accepts names such as "TCPViewerPro.exe", "TCPViewerPro_v6.2.0.exe", "TCPViewerPro 1.2.exe"
    /// and "TCPViewerPro (2).exe", with up to four version parts.
    /// </summary>
    private static bool IsAllowedInstallationFilename(string filename) => Regex.IsMatch(
        filename,
        @"\ATCPViewerPro(?:[_ -]v?\d+(?:\.\d+){0,3})?(?: \(\d+\))?\.exe\z",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    public static bool TryHandle(string[] args)
    {
        // Only the first argument is checked. Returning false lets Program open the main window
        // normally.
        if(args.Length == 0 || args[0] != "--apply-update") return false;
        try
        {
            if(args.Length != 4) throw new ArgumentException("Missing updater arguments.");
            string target = Path.GetFullPath(args[1]);
            string expectedSha = args[2];
            if(!int.TryParse(args[3], out int oldPid) || oldPid <= 0) throw new ArgumentException("Invalid previous process ID.");
            if(!IsAllowedInstallationFilename(Path.GetFileName(target)))
                throw new ArgumentException("Unrecognized TCP Viewer Pro filename. Use TCPViewerPro.exe, TCPViewerPro_v6.2.0.exe, or a numbered download copy.");
            if(expectedSha.Length != 64 || expectedSha.Any(c => !Uri.IsHexDigit(c)))
                throw new ArgumentException("Invalid SHA-256 expected value.");
            string current = Path.GetFullPath(Application.ExecutablePath);
            // The trailing separator stops a sibling folder such as "UpdatesX" from passing the
            // prefix check.
            string staging = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "TCPViewerPro", "Updates")) + Path.DirectorySeparatorChar;
            if(!current.StartsWith(staging, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Updater is not running from its staging folder.");
            if(target.StartsWith(staging, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Cannot update a staged executable.");
            if(!File.Exists(target)) throw new FileNotFoundException("Installed TCP Viewer Pro executable was not found.", target);
            using(var currentStream = File.OpenRead(current))
            {
                // ToHexString produces uppercase hex, so the comparison ignores case.
                if(!Convert.ToHexString(SHA256.HashData(currentStream)).Equals(expectedSha, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Staged update checksum did not match.");
            }
            try
            {
                // GetProcessById throws ArgumentException when no process has that ID, which the
                // empty catch treats as already exited. A live process gets up to 30 seconds.
                using var old = Process.GetProcessById(oldPid);
                old.WaitForExit(30_000);
                if(!old.HasExited) throw new TimeoutException("The current TCP Viewer Pro window is still open.");
            }
            catch(ArgumentException) { }

            // The mutex name is derived from the target path, so two updaters for the same
            // executable run one at a time. An abandoned mutex means its previous holder ended, so
            // it counts as acquired.
            using var moveLock = new System.Threading.Mutex(false, UpdateInstanceGuard.MutexNameForExecutable(target));
            bool locked = false;
            try
            {
                try { locked = moveLock.WaitOne(TimeSpan.FromSeconds(15)); }
                catch(System.Threading.AbandonedMutexException) { locked = true; }
                if(!locked) throw new InvalidOperationException("Another update is already in progress for this executable. Try again afterward.");
                // Checked after the wait so a copy started meanwhile still blocks the update. The
                // old PID is excluded.
                var copiesAfterWait = UpdateInstanceGuard.FindOtherRunningCopies(target, oldPid);
                if(copiesAfterWait.Count > 0)
                    throw new InvalidOperationException(UpdateInstanceGuard.BlockingMessage(copiesAfterWait, Path.GetFileName(target)));
                string pending = target + ".update-pending";
                string backup = target + ".previous";
                try
                {
                    File.Copy(current, pending, overwrite: true);
                    Exception? replaceFailure = null;
                    // Retries an IOException up to 12 times, 500 ms apart, which is roughly 6
                    // seconds in all. Access denied stops at once.
                    for(int attempt = 0; attempt < 12; attempt++)
                    {
                        try
                        {
                            if(!File.Exists(target)) throw new FileNotFoundException("Original application EXE disappeared during the update.", target);
                            // Moves the pending copy onto the target and the old target to
                            // ".previous", replacing any earlier backup.
                            File.Replace(pending, target, backup, ignoreMetadataErrors: true);
                            replaceFailure = null;
                            break;
                        }
                        catch(IOException ex){ replaceFailure = ex; System.Threading.Thread.Sleep(500); }
                        catch(UnauthorizedAccessException ex){ replaceFailure = ex; break; }
                    }
                    if(replaceFailure is not null) throw new IOException("Windows could not replace the executable. Close any other open copies of the same EXE, then retry. " + replaceFailure.Message, replaceFailure);
                }
                finally { try { if(File.Exists(pending)) File.Delete(pending); } catch { } }
                Process.Start(new ProcessStartInfo(target)
                {
                    UseShellExecute = true,
                    WorkingDirectory = Path.GetDirectoryName(target)
                });
            }
            finally { if(locked) moveLock.ReleaseMutex(); }
        }
        catch(Exception ex)
        {
            MessageBox.Show("Automatic installation failed. The previous executable may still be present.\n\n" + ex.Message + "\n\nDownload the release manually if necessary.",
                "TCP Viewer Pro updater", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        // Returns true even after a failure, so Program exits instead of opening the window.
        return true;
    }
}
