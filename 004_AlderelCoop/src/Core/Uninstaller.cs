/*
 * Removes an install in a fixed order. It first copies profile JSON files to a folder under the
 * user's Documents when asked. It then deletes the shortcuts and an empty Start menu folder and
 * drops the Apps & Features entry. Last, it deletes every file and the folder, reporting progress
 * from 0 to 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AlderelCoop.Core
{
    /// The removal that UninstallWindow runs on a worker thread.
    public static class Uninstaller
    {
        /// Returns the folder the profiles were copied to, or null when no copy was made.
        public static string Remove(string installDir, bool keepProfiles, Action<double> progress)
        {
            string savedTo = null;
            string profiles = Path.Combine(installDir, "ALDEREL_Runtime\\user\\profiles");
            // No copy folder is made when the profiles folder is missing or holds no .json files;
            // savedTo then stays null.
            if (keepProfiles && Directory.Exists(profiles) && Directory.EnumerateFiles(profiles, "*.json").Any())
            {
                // One folder per minute of removal; a second removal in the same minute reuses it
                // and overwrites same-named copies.
                savedTo = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                    "ALDEREL Co-op profiles",
                    DateTime.Now.ToString("yyyy-MM-dd HHmm"));
                Directory.CreateDirectory(savedTo);
                foreach (string f in Directory.EnumerateFiles(profiles, "*.json"))
                    File.Copy(f, Path.Combine(savedTo, Path.GetFileName(f)), true);
            }

            foreach (string link in new[]
            {
                Shell.DesktopLink,
                Path.Combine(Shell.StartMenuDir, "ALDEREL Co-op.lnk"),
                Path.Combine(Shell.StartMenuDir, "Uninstall ALDEREL Co-op.lnk")
            })
            {
                // Errors on a shortcut are swallowed, so a locked link doesn't stop the removal.
                try { if (File.Exists(link)) File.Delete(link); }
                catch { }
            }

            try
            {
                // The Start menu folder goes only when nothing is left in it, so other entries
                // placed there survive.
                if (Directory.Exists(Shell.StartMenuDir) && !Directory.EnumerateFileSystemEntries(Shell.StartMenuDir).Any())
                    Directory.Delete(Shell.StartMenuDir);
            }
            catch { }

            // UnregisterUninstall deletes the entry only if it points at this installDir.
            Shell.UnregisterUninstall(installDir);

            // Read-only files would stop the delete, so each one is cleared first.
            List<string> files = Directory.EnumerateFiles(installDir, "*", SearchOption.AllDirectories).ToList();
            for (int i = 0; i < files.Count; i++)
            {
                // Unlike the shortcut steps, a failure here is not caught and ends the removal
                // with an exception.
                File.SetAttributes(files[i], FileAttributes.Normal);
                File.Delete(files[i]);
                // Reports every 200 files starting at the first: with 1000 files the callback gets
                // 0, 0.2, 0.4, 0.6, 0.8, and then 1 after the folder delete.
                if (i % 200 == 0)
                    progress((double)i / files.Count);
            }
            // Recursive delete then removes the emptied folder tree.
            Directory.Delete(installDir, true);
            progress(1);
            return savedTo;
        }
    }
}
