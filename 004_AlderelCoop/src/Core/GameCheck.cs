/*
 * Finds the game's install folder, reads its executable's product version, tells whether the game
 * is running from a folder, and validates a folder against an `EftPin` before installing.
 * `Validate` drives four result rows through the `report` callback, indexed 0 to 3. Each row's
 * `CheckResult` is reported once as Running and then again with its final state, so a caller keyed
 * on the index sees one row change in place. The folder and version checks return false at once on
 * failure. The file and running checks only clear `ok` and carry on, so both of those rows still
 * get reported. `hashProgress` receives the share of the pinned byte total handled so far.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace AlderelCoop.Core
{
    /// <summary>
    /// One row of the validation list; `Validate` mutates and re-reports the same instance rather
    /// than creating a new one for the final state.
    /// </summary>
    public class CheckResult
    {
        public string Title { get; set; }
        public string Detail { get; set; }
        public CheckState State { get; set; }
    }

    public static class GameCheck
    {
        /// The official launcher's uninstall entry first, then the usual folders on each fixed drive.
        public static string FindOfficialInstall()
        {
            // Both registry views are tried because 32-bit and 64-bit views can hold different
            // uninstall entries. The first view whose location really contains the executable
            // wins. Errors in either view are swallowed so the drive scan still runs.
            foreach (var view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
            {
                try
                {
                    using (var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (var key = hive.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\EscapeFromTarkov"))
                    {
                        string location = key?.GetValue("InstallLocation") as string;
                        // `TrimEnd` drops trailing backslashes, so a stored "D:\Games\X\" is
                        // returned as "D:\Games\X", the same shape the drive scan returns.
                        if (!string.IsNullOrWhiteSpace(location) && File.Exists(Path.Combine(location, "EscapeFromTarkov.exe")))
                            return location.TrimEnd('\\');
                    }
                }
                catch { }
            }

            // Only fixed drives that are ready are scanned. Drives come in `GetDrives` order and
            // subfolders in array order, and the first folder holding the executable is returned.
            foreach (var drive in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady))
            {
                foreach (string sub in new[] { "Battlestate Games\\EFT", "Battlestate Games\\Escape from Tarkov", "EFT", "Games\\EFT" })
                {
                    string candidate = Path.Combine(drive.RootDirectory.FullName, sub);
                    if (File.Exists(Path.Combine(candidate, "EscapeFromTarkov.exe")))
                        return candidate;
                }
            }
            // Null when neither the registry nor the folder scan found the executable.
            return null;
        }

        public static string ProductVersion(string gameDir)
        {
            try
            {
                // Any failure, such as a null folder or a missing executable, yields null, which
                // later fails the version comparison and is shown as "unknown".
                return FileVersionInfo.GetVersionInfo(Path.Combine(gameDir, "EscapeFromTarkov.exe")).ProductVersion;
            }
            catch
            {
                return null;
            }
        }

        /// A process whose path can't be read is counted as running from the folder.
        public static bool GameRunning(string gameDir)
        {
            // Processes under either executable name count. A match needs the executable path to
            // start with the folder plus a separator, ignoring case, so "C:\Game" does not match
            // "C:\Game2\…".
            return Process.GetProcessesByName("EscapeFromTarkov")
                .Concat(Process.GetProcessesByName("EscapeFromTarkov_BE"))
                .Any(p =>
                {
                    try
                    {
                        string exe = p.MainModule.FileName;
                        // Trimming and then adding exactly one separator makes "C:\Game\" and
                        // "C:\Game" behave the same.
                        string root = gameDir.TrimEnd(Path.DirectorySeparatorChar);
                        return exe.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
                    }
                    catch
                    {
                        return true;
                    }
                });
        }

        /// Runs the four checks in order, reporting each row as it starts and ends.
        public static bool Validate(string gameDir, EftPin pin, Action<int, CheckResult> report, Action<double> hashProgress)
        {
            // Collects failures from the file and running checks, which don't stop the run.
            bool ok = true;

            var found = new CheckResult { Title = "Escape from Tarkov found", State = CheckState.Running };
            report(0, found);
            // An empty path or a missing executable fails row 0 and returns before rows 1 to 3 are
            // ever reported.
            if (string.IsNullOrWhiteSpace(gameDir) || !File.Exists(Path.Combine(gameDir, "EscapeFromTarkov.exe")))
            {
                found.State = CheckState.Fail;
                found.Detail = "No EscapeFromTarkov.exe in this folder. Choose the folder the official launcher installed the game to.";
                report(0, found);
                return false;
            }
            // Any one of these three mod folders is enough to reject the folder.
            if (Directory.Exists(Path.Combine(gameDir, "BepInEx"))
                || Directory.Exists(Path.Combine(gameDir, "ALDEREL_Runtime"))
                || Directory.Exists(Path.Combine(gameDir, "ALDEREL")))
            {
                found.State = CheckState.Fail;
                found.Detail = "This folder already has mods (BepInEx / ALDEREL). Choose your clean, official game folder: the installer copies it, it never changes it.";
                report(0, found);
                return false;
            }
            found.State = CheckState.Ok;
            found.Detail = gameDir;
            report(0, found);

            var version = new CheckResult { Title = "Game version " + pin.Display, State = CheckState.Running };
            report(1, version);
            string productVersion = ProductVersion(gameDir);
            // Exact string equality; there is no prefix or range match, so any other build string
            // fails.
            if (productVersion != pin.ProductVersion)
            {
                version.State = CheckState.Fail;
                version.Detail = "Your game is " + Pretty(productVersion) + ". This pack is pinned to " + pin.Display +
                    " and will not install on any other build. Ask your host for a pack made for your version.";
                report(1, version);
                return false;
            }
            version.State = CheckState.Ok;
            version.Detail = "Exact match (" + productVersion + ")";
            report(1, version);

            var files = new CheckResult
            {
                Title = "Game files verified",
                State = CheckState.Running,
                Detail = "Checking SHA-256 of the core game files..."
            };
            report(2, files);
            // The progress denominator is the sum of pinned sizes. With files of 100 and 300 bytes
            // where the first is missing, progress jumps to 100/400 = 0.25 before hashing starts.
            long total = pin.Files.Values.Sum(f => f.Size);
            long done = 0;
            var differing = new List<string>();
            foreach (KeyValuePair<string, PinFile> entry in pin.Files)
            {
                string path = Path.Combine(gameDir, entry.Key.Replace('/', '\\'));
                // Size first: a missing or resized file needs no hash.
                if (!File.Exists(path) || new FileInfo(path).Length != entry.Value.Size)
                {
                    differing.Add(entry.Key);
                    // A skipped file still counts its whole pinned size as done, so progress can
                    // reach 1.0.
                    done += entry.Value.Size;
                    hashProgress?.Invoke((double)done / total);
                }
                else if (Hash.Sha256File(path, n =>
                {
                    done += n;
                    hashProgress?.Invoke((double)done / total);
                }) != entry.Value.Sha256)
                {
                    differing.Add(entry.Key);
                }
            }
            // No early return here, so the running check is still reported alongside the file
            // failure.
            if (differing.Count > 0)
            {
                files.State = CheckState.Fail;
                // Only file names are listed, without their folders.
                files.Detail = "These files differ from the pinned build: " + string.Join(", ", differing.Select(Path.GetFileName)) +
                    ". Repair the game in the official launcher (Integrity check), then try again.";
                ok = false;
            }
            else
            {
                files.State = CheckState.Ok;
                files.Detail = string.Format("{0} files match the pinned build", pin.Files.Count);
            }
            report(2, files);

            var closed = new CheckResult { Title = "Game is closed", State = CheckState.Running };
            report(3, closed);
            // A running game is shown as a warning rather than a failure, yet it still makes
            // `Validate` return false.
            if (GameRunning(gameDir))
            {
                closed.State = CheckState.Warn;
                closed.Detail = "Escape from Tarkov is running. Close it before installing so every file copies cleanly.";
                ok = false;
            }
            else
            {
                closed.State = CheckState.Ok;
                closed.Detail = "Nothing is using the game files";
            }
            report(3, closed);
            return ok;
        }

        /// <summary>
        /// Turns hyphens into spaces, for example "1.2-3" into "1.2 3". Null or empty becomes
        /// "unknown".
        /// </summary>
        static string Pretty(string pv)
        {
            if (!string.IsNullOrEmpty(pv))
                return pv.Replace('-', ' ');
            return "unknown";
        }
    }
}
