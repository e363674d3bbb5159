using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace AlderelCoop.Core
{
    /// <summary>
    /// Runs a second game client as the host's raid server: a Fika headless client started from its own
    /// folder, where every game file is a hard link to the install's copy. Hard links need the install
    /// folder to be on an NTFS drive.
    /// </summary>
    public sealed class HeadlessHost
    {
        public const string ComponentId = "headless";

        /// <summary>Installed memory, in GB, below which the headless client is not recommended.</summary>
        const double MinRamGb = 30;

        /// <summary>Top-level entries of the install that are not linked into the instance.</summary>
        static readonly string[] SkipTop = { "instances", "ALDEREL_Runtime", "BepInEx", "Logs", "install.json", ".sptcoop", "Server admin login.txt" };

        /// <summary>Plugins left out of the headless copy of BepInEx.</summary>
        static readonly string[] SkipPlugins = { "Alderel5QuickSell", "Alderel5TraderScrolling", "Alderel5RaidReview", "Alderel5LabControl" };

        readonly string _root, _dir;
        Process _proc;
        CancellationTokenSource _watch;
        readonly object _gate = new object();

        public HeadlessHost(string installDir)
        {
            _root = installDir;
            _dir = Path.Combine(installDir, "instances", "headless");
        }
        public Process Process => _proc;

        public bool Running => _proc != null && !_proc.HasExited;

        // ---- whether it can run here ---------------------------------------------------------------

        /// <summary>
        /// Turns on the server's headless profile in fika.jsonc by raising its amount from zero to one.
        /// </summary>
        public static void EnableInServerConfig(string installDir)
        {
            var p = Path.Combine(installDir, @"ALDEREL_Runtime\user\mods\fika-server\assets\configs\fika.jsonc");
            if (!File.Exists(p)) return;
            var t = File.ReadAllText(p);
            var u = Regex.Replace(t, @"(""headless""\s*:\s*\{\s*""profiles""\s*:\s*\{\s*""amount""\s*:\s*)0\b", "${1}1");
            if (u != t) File.WriteAllText(p, u, new UTF8Encoding(false));
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool CreateHardLink(string fileName, string existingFileName, IntPtr securityAttributes);

        public static double TotalRamGb()
        {
            return new Microsoft.VisualBasic.Devices.ComputerInfo().TotalPhysicalMemory / (1024.0 * 1024 * 1024);
        }
        public static bool RamOk() { return TotalRamGb() >= MinRamGb; }

        public static bool Installed(InstallInfo info)
        {
            // A joiner never runs the headless client.
            if (info.PlayMode == PlayMode.Join) return false;
            return info.Components != null && info.Components.Contains(ComponentId);
        }

        // ---- building the instance ----------------------------------------------------------------

        public event Action<string> Status;

        /// <summary>
        /// Makes instances\headless a view of the install: hard links to the game files, real copies of
        /// BepInEx, which the headless client must be free to change. Safe to run every time; files that
        /// are already in place are left alone.
        /// </summary>
        public void EnsureInstance()
        {
            Directory.CreateDirectory(_dir);
            var prefix = _root.TrimEnd('\\') + @"\";
            int linked = 0;

            foreach (var src in Directory.EnumerateFiles(_root, "*", SearchOption.AllDirectories))
            {
                var rel = src.Substring(prefix.Length);
                var top = rel.Split('\\')[0];
                if (SkipTop.Contains(top, StringComparer.OrdinalIgnoreCase)) continue;
                if (rel.EndsWith(".alderel-bak", StringComparison.OrdinalIgnoreCase)) continue;

                var dst = Path.Combine(_dir, rel);
                var fi = new FileInfo(src);
                var di = new FileInfo(dst);
                if (di.Exists && di.Length == fi.Length && di.LastWriteTimeUtc == fi.LastWriteTimeUtc) continue;

                Directory.CreateDirectory(Path.GetDirectoryName(dst));
                if (di.Exists) File.Delete(dst);
                // A hard link, not a copy: same bytes on disk once, no extra size taken.
                if (!CreateHardLink(dst, src, IntPtr.Zero))
                    throw new IOException($"Could not link {rel} into the background-bots folder (error {Marshal.GetLastWin32Error()}). "
                        + "The install folder must be on an NTFS drive.");
                linked++;
            }

            // Plugins and configs are copied, not shared, leaving out the skipped plugins, the cache and logs.
            var bepSrc = Path.Combine(_root, "BepInEx");
            var bepPrefix = bepSrc.TrimEnd('\\') + @"\";
            foreach (var src in Directory.EnumerateFiles(bepSrc, "*", SearchOption.AllDirectories))
            {
                var rel = src.Substring(bepPrefix.Length);
                var parts = rel.Split('\\');
                if (parts.Length > 1 && parts[0].Equals("plugins", StringComparison.OrdinalIgnoreCase)
                    && SkipPlugins.Contains(parts[1], StringComparer.OrdinalIgnoreCase)) continue;
                if (parts[0].Equals("cache", StringComparison.OrdinalIgnoreCase) || rel.EndsWith(".log", StringComparison.OrdinalIgnoreCase)) continue;
                var dst = Path.Combine(_dir, "BepInEx", rel);
                var di = new FileInfo(dst);
                var fi = new FileInfo(src);
                if (di.Exists && di.Length == fi.Length && di.LastWriteTimeUtc >= fi.LastWriteTimeUtc) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(dst));
                File.Copy(src, dst, true);
            }

            if (!File.Exists(Path.Combine(_dir, @"BepInEx\plugins\FikaHeadless\Fika.Headless.dll")))
                throw new FileNotFoundException("The background-bots plugin is missing. Reinstall ALDEREL Co-op with that option.");

            File.WriteAllText(Path.Combine(_dir, @"BepInEx\config\com.fika.headless.cfg"),
                "[Headless]\r\n"
                + "Update Rate = 60\r\n"
                + "RAM Clean Interval = 15\r\n"
                + "Bot sleeping = true\r\n"
                + "Destroy Graphics = true\r\n"
                + "Destroy Renderers = true\r\n", new UTF8Encoding(false));
            Status?.Invoke(linked > 0 ? $"Background bots: {linked} game files linked" : "Background bots: ready");
        }

        // ---- profile ------------------------------------------------------------------------------

        /// <summary>The server profile for the headless account, once the server has created one.</summary>
        public string ProfileId()
        {
            var dir = Path.Combine(_root, @"ALDEREL_Runtime\user\profiles");
            if (!Directory.Exists(dir)) return null;
            foreach (var f in Directory.EnumerateFiles(dir, "*.json"))
            {
                try
                {
                    using (var sr = new StreamReader(f))
                    {
                        var head = new char[4096];
                        int n = sr.Read(head, 0, head.Length);
                        if (Regex.IsMatch(new string(head, 0, n), @"""username""\s*:\s*""headless_"))
                            return Path.GetFileNameWithoutExtension(f);
                    }
                }
                catch { }
            }
            return null;
        }

        // ---- lifecycle ----------------------------------------------------------------------------

        /// <summary>Starts the headless process and keeps it running, restarting it if it exits while the server is up.</summary>
        public void Start(int port, Func<Task<bool>> serverUp)
        {
            if (_watch != null) return;
            _watch = new CancellationTokenSource();
            var ct = _watch.Token;
            Task.Run(async () =>
            {
                int restarts = 0;
                var window = Stopwatch.StartNew();
                while (!ct.IsCancellationRequested)
                {
                    try
                    {
                        if (!Running && await serverUp())
                        {
                            if (window.Elapsed > TimeSpan.FromMinutes(10)) { restarts = 0; window.Restart(); }
                            if (restarts >= 5)
                            {
                                Status?.Invoke("Background bots stopped: it exited 5 times in 10 minutes. See instances\\headless\\BepInEx\\LogOutput.log.");
                                break;
                            }
                            var profileId = ProfileId();
                            if (profileId == null) Status?.Invoke("Background bots: waiting for the server to create its profile");
                            else
                            {
                                lock (_gate)
                                {
                                    if (ct.IsCancellationRequested) break;
                                    Launch(profileId, port);
                                }
                                restarts++;
                            }
                        }
                    }
                    catch (Exception ex) { Status?.Invoke("Background bots: " + ex.Message); }
                    await Task.Delay(5000, ct).ContinueWith(_ => { }); // cancelling is the stop signal
                }
            }, ct);
        }

        void Launch(string profileId, int port)
        {
            var exe = Path.Combine(_dir, "EscapeFromTarkov.exe");
            var job = $@"{{'BackendUrl':'https://127.0.0.1:{port}','Version':'live','MatchingVersion':'live'}}";
            var psi = new ProcessStartInfo(exe, $"-token={profileId} -config={job} -batchmode -nographics") { WorkingDirectory = _dir, UseShellExecute = false, CreateNoWindow = true };

            // Hand the child a clean environment, without the installer's runtime settings.
            foreach (var k in psi.EnvironmentVariables.Keys.Cast<string>().ToList())
                if (k.StartsWith("DOTNET_", StringComparison.OrdinalIgnoreCase)
                    || k.StartsWith("COREHOST", StringComparison.OrdinalIgnoreCase)
                    || k.StartsWith("ALDEREL_", StringComparison.OrdinalIgnoreCase))
                    psi.EnvironmentVariables.Remove(k);
            psi.EnvironmentVariables["DOTNET_TieredCompilation"] = "0";
            var old = _proc;
            _proc = Process.Start(psi);
            old?.Dispose();
            Status?.Invoke("Background bots: started");
        }

        public void Stop()
        {
            _watch?.Cancel(); _watch = null;
            lock (_gate)
            {
                try { if (Running) { _proc.Kill(); _proc.WaitForExit(5000); } } catch { }
                var p = _proc;
                _proc = null;
                p?.Dispose();
            }
        }
    }
}
