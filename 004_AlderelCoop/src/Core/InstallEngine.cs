/*
 * Installs the modded client as one all-or-nothing run. Run claims an empty folder, writes a
 * marker file, then calls five phases in order: copying, pin verification, zip extraction,
 * configuration and finishing. On any exception it deletes the folder and the uninstall entry,
 * then rethrows. The phases share the options, the cancellation token and one progress sink, and
 * each reports a fraction inside its own slice of the weights: 0 to 0.80 for copying, to 0.84 for
 * verifying, to 0.97 for extraction, then up to 1. Verification has to follow copying because it
 * hashes the copied files, and extraction overwrites copied files with the packs' versions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace AlderelCoop.Core
{
    /// <summary>
    /// Choices gathered before the install. Run reads InstallDir and Mode throughout, and
    /// Components must not be null because extraction and configuration enumerate it.
    /// </summary>
    public class InstallOptions
    {
        public string GameDir;               // existing folder with EscapeFromTarkov.exe
        public string InstallDir;            // new folder for the modded client
        public List<ComponentInfo> Components; // which packs to install
        public PlayMode Mode;
        public string Address;               // host: LAN IP to advertise; join: host's IP
        /// <summary>
        /// The same port is used for the server's bind and backend settings, the launcher address,
        /// install.json and the firewall rules.
        /// </summary>
        public int Port = 6969;
        public bool Firewall = false;        // add Windows Firewall rules (the host needs one to be reachable)
        public bool DesktopShortcut = true;
        public bool StartMenu = true;
        public bool DevSkipAssets = false;   // DEVELOPMENT ONLY: omit streaming assets from the copy
    }

    /// <summary>
    /// One update sent to the progress sink; Report clamps Fraction to 0..1 before sending it.
    /// </summary>
    public class InstallProgress
    {
        public string Phase;
        public string Item;
        public double Fraction;   // 0..1 across all phases combined
        public string Detail;
    }

    public class InstallResult
    {
        /// <summary>
        /// Holds the password that Configure generated and wrote into the server's http.json.
        /// </summary>
        public string AdminPassword;
        /// <summary>
        /// Non-fatal messages for the user; Finish adds one when the firewall rules are not added.
        /// </summary>
        public List<string> Notes = new List<string>();
        public bool FirewallAdded;
    }

    /// <summary>
    /// The whole install as a transaction: copy the game files, verify the pinned ones, extract the
    /// component zips, write configuration, create shortcuts and the uninstaller entry.
    ///
    /// The install goes into an empty folder of its own, so a failed install can remove it wholesale.
    /// </summary>
    public class InstallEngine
    {
        /// <summary>
        /// All of these are set once in the constructor; the token is checked between files, zip
        /// entries and 4 MB copy blocks, so cancelling stops within one block.
        /// </summary>
        readonly Manifest _manifest;
        readonly string _payloadDir;
        readonly InstallOptions _options;
        readonly IProgress<InstallProgress> _progress;
        readonly CancellationToken _ct;

        // Fraction reserved per phase so the bar is monotonic and roughly tracks real time.
        const double WCopy = 0.80, WVerify = 0.04, WExtract = 0.13, WConfig = 0.03;

        public InstallEngine(Manifest manifest, string payloadDir, InstallOptions o, IProgress<InstallProgress> progress, CancellationToken ct)
        {
            _manifest = manifest; _payloadDir = payloadDir; _options = o; _progress = progress; _ct = ct;
        }

        /// <summary>
        /// Returns only after every phase has succeeded; any exception, including cancellation,
        /// triggers Rollback and is rethrown unchanged.
        /// </summary>
        public InstallResult Run()
        {
            var result = new InstallResult();
            try
            {
                // An existing non-empty folder throws here before _createdDir is set, so Rollback
                // leaves the user's files alone; an existing empty folder is claimed as if it had
                // been created.
                if (!Directory.Exists(_options.InstallDir)) { Directory.CreateDirectory(_options.InstallDir); _createdDir = true; }
                else if (Directory.EnumerateFileSystemEntries(_options.InstallDir).Any())
                    throw new InvalidOperationException("The install folder is not empty.");
                else _createdDir = true;
                // Written first because Rollback deletes only a folder that holds this marker, so
                // a partial install from any later phase can still be removed.
                File.WriteAllText(Path.Combine(_options.InstallDir, ".sptcoop"), "ALDEREL Co-op install folder\n");

                CopyGame();
                VerifyPins();
                ExtractComponents();
                result.AdminPassword = Configure();
                Finish(result);
                return result;
            }
            catch
            {
                Rollback();
                throw;
            }
        }

        void Report(string phase, string item, double fraction, string detail = null)
        {
            // Clamping keeps a rounding error or an odd total from sending a value outside 0..1.
            _progress.Report(new InstallProgress { Phase = phase, Item = item, Fraction = Math.Max(0, Math.Min(1, fraction)), Detail = detail });
        }

        // ---- phase 1: copy ---------------------------------------------------------------------

        List<KeyValuePair<string, long>> GameFiles()
        {
            // The trailing separator makes Substring give a path with no leading slash, e.g.
            // C:\Game\Data\a.dll becomes Data/a.dll.
            var gameDir = _options.GameDir.TrimEnd('\\') + '\\';
            var list = new List<KeyValuePair<string, long>>();
            foreach (var f in Directory.EnumerateFiles(_options.GameDir, "*", SearchOption.AllDirectories))
            {
                // Forward slashes match the manifest's pin keys and skip patterns, which are
                // compared as strings.
                var rel = f.Substring(gameDir.Length).Replace('\\', '/');
                if (Glob.Match(rel, _manifest.Eft.Skip)) continue;   // files the manifest leaves out of the install
                var len = new FileInfo(f).Length;
                // DEVELOPMENT ONLY: streaming assets, and unpinned files over 64 MB, can be left out for a
                // faster iteration copy.
                if (_options.DevSkipAssets && (rel.StartsWith("EscapeFromTarkov_Data/StreamingAssets/", StringComparison.OrdinalIgnoreCase) || len > 64L*1048576 && !_manifest.Eft.Files.ContainsKey(rel)))
                    continue;
                // Sizes are collected up front so CopyGame knows the total before any byte is
                // copied.
                list.Add(new KeyValuePair<string, long>(rel, len));
            }
            return list;
        }

        void CopyGame()
        {
            Report("Preparing", "Reading your game folder", 0);
            var files = GameFiles();
            // Math.Max(1, ...) keeps the progress division defined when every file is skipped or
            // empty.
            long total = Math.Max(1, files.Sum(f => f.Value));
            long copied = 0;
            var sw = Stopwatch.StartNew();

            // One 4 MB buffer is reused for every file.
            var buf = new byte[4 * 1024 * 1024];
            long lastReport = 0;

            foreach (var kv in files)
            {
                _ct.ThrowIfCancellationRequested();
                var rel = kv.Key; var len = kv.Value;
                var src = Path.Combine(_options.GameDir, rel.Replace('/', '\\'));
                var dst = Path.Combine(_options.InstallDir, rel.Replace('/', '\\'));
                Directory.CreateDirectory(Path.GetDirectoryName(dst));

                // CreateNew throws if the target already exists, which the empty-folder check in
                // Run rules out; SequentialScan tells the OS the file is read once, front to back.
                using (var s = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan))
                using (var d = new FileStream(dst, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536))
                {
                    // Sizes the target to the source length before any data is written.
                    d.SetLength(len);
                    int n;
                    while ((n = s.Read(buf, 0, buf.Length)) > 0)
                    {
                        _ct.ThrowIfCancellationRequested();
                        d.Write(buf, 0, n);
                        copied += n;
                        // Reports at most about every 120 ms, so fast copies do not flood the
                        // progress sink.
                        if (sw.ElapsedMilliseconds - lastReport > 120)
                        {
                            lastReport = sw.ElapsedMilliseconds;
                            // The 0.5 s floor keeps the first estimate sane. For example, 2 GB
                            // copied in 10 s gives 200 MB/s, so with 8 GB left the ETA is 40 s.
                            // Copy progress is WCopy times the copied share, so the halfway point
                            // reports 0.40.
                            var rate = copied / Math.Max(0.5, sw.Elapsed.TotalSeconds);
                            var eta = TimeSpan.FromSeconds((total - copied) / Math.Max(1, rate));
                            Report("Copying game files", rel, WCopy * copied / total,
                                   Fmt.Bytes(copied) + " of " + Fmt.Bytes(total) + "  ·  " + Fmt.Bytes(rate) + "/s  ·  about " + Fmt.Duration(eta) + " left");
                        }
                    }
                }
                // Gives the copy the source's modification time.
                File.SetLastWriteTimeUtc(dst, File.GetLastWriteTimeUtc(src));
            }
        }

        // ---- phase 2: verify the pinned files hash to the pinned build --------------------------

        void VerifyPins()
        {
            // Progress is weighted by pinned size: halfway through the pinned bytes the bar reads
            // 0.80 + 0.04 × 0.5 = 0.82.
            long total = _manifest.Eft.Files.Values.Sum(f => f.Size);
            long done = 0;
            foreach (var kv in _manifest.Eft.Files)
            {
                _ct.ThrowIfCancellationRequested();
                var path = Path.Combine(_options.InstallDir, kv.Key.Replace('/', '\\'));
                // Hashes the file in the install folder, not the game folder, so a bad copy is
                // caught; each count the hash routine reports is added to done.
                var sha = Hash.Sha256File(path, n => { done += n; Report("Verifying the copy", kv.Key, WCopy + WVerify * done / total); });
                // Any mismatch throws, and Run's rollback then removes the whole install.
                if (sha != kv.Value.Sha256)
                    throw new InvalidOperationException("The copied " + kv.Key + " does not match the pinned build. Your disk may be failing; nothing was kept.");
            }
        }

        // ---- phase 3: component zips over the copied folder -------------------------------------

        void ExtractComponents()
        {
            var comps = _options.Components;
            // Extraction progress is weighted by each pack's declared unpacked size, not by the
            // number of zip entries.
            long total = Math.Max(1, comps.Sum(c => c.UnpackedBytes));
            long done = 0;
            // A full path ending in a separator, so the prefix test below rejects a sibling folder
            // such as C:\Games\Mod2 when the root is C:\Games\Mod\.
            var root = Path.GetFullPath(_options.InstallDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

            foreach (var c in comps)
            {
                _ct.ThrowIfCancellationRequested();
                var zip = Path.Combine(_payloadDir, c.Zip);
                Report("Checking package", c.Title, WCopy + WVerify + WExtract * done / total);
                if (!File.Exists(zip)) throw new FileNotFoundException("Package " + c.Zip + " is missing from the payload folder.");
                // The whole zip is hashed before any entry is opened, so a changed pack writes
                // nothing.
                if (Hash.Sha256File(zip) != c.Sha256)
                    throw new InvalidOperationException("Package " + c.Zip + " is damaged or was changed (checksum mismatch). Download the pack again.");

                using (var za = ZipFile.OpenRead(zip))
                foreach (var e in za.Entries)
                {
                    _ct.ThrowIfCancellationRequested();
                    // Directory entries have an empty Name and need no file of their own; their
                    // folders are created from the file paths.
                    if (string.IsNullOrEmpty(e.Name)) continue;
                    var dest = Path.GetFullPath(Path.Combine(_options.InstallDir, e.FullName.Replace('/', '\\')));
                    // Rejects any entry whose resolved path leaves the install folder, e.g.
                    // ../../x.dll.
                    if (!dest.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("Package contains an unsafe path: " + e.FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    // Overwrite is on, so pack files replace copied game files and any same-named
                    // files from earlier packs.
                    e.ExtractToFile(dest, true);
                    // Adds the entry's uncompressed length, the same measure as UnpackedBytes in
                    // the total.
                    done += e.Length;
                    Report("Installing " + c.Title, e.FullName, WCopy + WVerify + WExtract * done / total);
                }
            }
        }

        // ---- phase 4: configuration -------------------------------------------------------------

        string Configure()
        {
            // Configuration reports 0.97, the sum of the first three weights.
            Report("Configuring", "Server and launcher settings", WCopy + WVerify + WExtract);
            var runtimeDir = Path.Combine(_options.InstallDir, "ALDEREL_Runtime");
            // Generated once, then used both in the server config and in the admin login file.
            var password = NewPassword();

            // ALDEREL server: bound to all interfaces when hosting so a friend can reach it, admin account locked to this PC.
            var http = Path.Combine(runtimeDir, @"ALDEREL_Data\configs\http.json");
            if (File.Exists(http))
            {
                var cfg = Json.ReadObject(http);
                var host = _options.Mode == PlayMode.Host;
                // Hosting binds all interfaces and advertises the chosen address; solo and join
                // keep the server on loopback.
                cfg["ip"] = host ? "0.0.0.0" : "127.0.0.1";
                cfg["port"] = _options.Port;
                cfg["backendIp"] = host ? _options.Address : "127.0.0.1";
                cfg["backendPort"] = _options.Port;
                if (cfg.TryGetValue("webAuthenticationConfig", out var waObj) && waObj is Dictionary<string, object> wa)
                {
                    // Turns off allowDefaultUserFromAnyIp and, when a defaultUser object exists,
                    // gives it the generated password.
                    wa["allowDefaultUserFromAnyIp"] = false;
                    if (wa.TryGetValue("defaultUser", out var duObj) && duObj is Dictionary<string, object> du)
                        du["password"] = password;
                }
                Json.WriteObject(http, cfg);
            }

            // Launcher: fresh configuration pointing at the chosen server, so the pack is pre-set-up.
            var launcherDir = Path.Combine(runtimeDir, @"user\Launcher");
            Directory.CreateDirectory(launcherDir);
            var name = _options.Mode == PlayMode.Join ? "Friend's server" : "My server";
            var ip = _options.Mode == PlayMode.Join ? _options.Address + ":" + _options.Port : (_options.Mode == PlayMode.Host ? _options.Address + ":" + _options.Port : "127.0.0.1:" + _options.Port);
            var launcher = new Dictionary<string, object>
            {
                ["Servers"] = new object[] { new Dictionary<string, object> { ["Name"] = name, ["IpAddress"] = ip, ["ServerId"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString() } },
                ["FirstRun"] = false,
                ["EnableGamePath"] = false,
                ["GamePath"] = _options.InstallDir,
                ["CloseToTray"] = false,
                ["MinimizeOnLaunch"] = true,     // keep the launcher window available to reopen, but out of the way
                ["CloseOnGameStart"] = false,
                ["AlwaysTop"] = false,
                ["UseBackground"] = true,
                ["ClearCacheOnLaunch"] = false,
                ["AutoConnectLastProfile"] = false,
                ["Language"] = "en",
                ["DebugLogging"] = false,
            };
            // Replaces any launcher settings the packs shipped, so the server list holds exactly
            // one entry, whose ServerId is the current Unix time in seconds.
            Json.WriteObject(Path.Combine(launcherDir, "LauncherSettings.json"), launcher);

            // Bot voices: switch the text-to-speech setting on when that component is installed.
            if (_options.Components.Any(c => c.Id == "botvoices"))
            {
                var tts = Path.Combine(runtimeDir, @"user\mods\BotVoices\tts.json");
                if (File.Exists(tts))
                {
                    var t = File.ReadAllText(tts);
                    // Only the first enabled: false is changed; splicing around the match keeps
                    // the rest of the file byte for byte.
                    var m = System.Text.RegularExpressions.Regex.Match(t, @"""enabled""\s*:\s*false");
                    if (m.Success) File.WriteAllText(tts, t.Substring(0, m.Index) + m.Value.Replace("false", "true") + t.Substring(m.Index + m.Length));
                }
            }

            // Hosting: Fika's connection IP must be what joiners were told.
            if (_options.Mode == PlayMode.Host)
            {
                var fika = Path.Combine(_options.InstallDir, @"BepInEx\config\com.fika.core.cfg");
                if (File.Exists(fika))
                {
                    var t = File.ReadAllText(fika);
                    // The value goes in through a lambda so nothing in it is read as a substitution.
                    t = System.Text.RegularExpressions.Regex.Replace(t, @"(?m)^Force IP = .*$", m => "Force IP = " + _options.Address);
                    File.WriteAllText(fika, t);
                }
            }

            // The server's headless profile is only turned on when the headless client is installed.
            if (_options.Mode != PlayMode.Join && _options.Components.Any(c => c.Id == HeadlessHost.ComponentId))
                HeadlessHost.EnableInServerConfig(_options.InstallDir);

            // install.json - source of truth for uninstall
            new InstallInfo {
                // Records the chosen packs and the pinned file hashes; solo stores the loopback
                // address whatever Address held.
                PackVersion = _manifest.Version, EftVersion = _manifest.Eft.Display,
                Mode = _options.Mode.ToString(), Address = _options.Mode == PlayMode.Solo ? "127.0.0.1" : _options.Address, Port = _options.Port,
                Components = _options.Components.Select(c => c.Id).ToList(), InstalledAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
                SourceGame = _options.GameDir, Pins = _manifest.Eft.Files,
            }.Save(_options.InstallDir);

            // Join installs get no admin login file; host and solo installs get one.
            if (_options.Mode != PlayMode.Join)
                File.WriteAllText(Path.Combine(_options.InstallDir, @"Server admin login.txt"),
                    "ALDEREL server web admin (only reachable from this PC by default)\r\n\r\n  User:     alderel\r\n  Password: " + password + "\r\n\r\nGenerated by the installer. Keep it private.\r\n");

            return password;
        }

        // ---- phase 5: shortcuts and uninstall registration --------------------------------------

        void Finish(InstallResult result)
        {
            Report("Finishing", "Shortcuts and uninstaller", WCopy + WVerify + WExtract + WConfig * 0.5);
            // The running installer copies itself into the install folder. That copy is the target
            // of the play shortcuts and, with --uninstall, of the uninstall shortcut.
            var self = Process.GetCurrentProcess().MainModule.FileName;
            var uninstaller = Path.Combine(_options.InstallDir, "ALDEREL Co-op.exe");
            File.Copy(self, uninstaller, true);

            if (_options.DesktopShortcut) Shell.CreateShortcut(Shell.DesktopLink, uninstaller, "", _options.InstallDir, "Play ALDEREL Co-op", uninstaller);
            if (_options.StartMenu)
            {
                Shell.CreateShortcut(Path.Combine(Shell.StartMenuDir, "ALDEREL Co-op.lnk"), uninstaller, "", _options.InstallDir, "Play ALDEREL Co-op", uninstaller);
                Shell.CreateShortcut(Path.Combine(Shell.StartMenuDir, "Uninstall ALDEREL Co-op.lnk"), uninstaller, "--uninstall", _options.InstallDir, "Remove ALDEREL Co-op", uninstaller);
            }

            // The size is summed after that copy, so the uninstall entry counts it.
            long size = Directory.EnumerateFiles(_options.InstallDir, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);
            Shell.RegisterUninstall(_options.InstallDir, _manifest.Version, _manifest.Eft.Display, size);

            if (_options.Firewall)
            {
                // Rules are requested with the host flag, the chosen port and the fixed port
                // 25565. A false result becomes a note instead of failing the install.
                result.FirewallAdded = Shell.AddFirewallRules(_options.Mode == PlayMode.Host, _options.Port, 25565);
                if (!result.FirewallAdded) result.Notes.Add("Firewall rules were not added (permission declined). Friends may not be able to connect until you allow the ports.");
            }

            Report("Done", "", 1.0);
        }

        // A failed install is removed so the unusable folder does not linger and confuse the next attempt.
        bool _createdDir;
        /// <summary>
        /// Does nothing if Run never claimed the folder. Delete errors are swallowed so the first
        /// exception still reaches the caller, and the uninstall entry is removed either way.
        /// </summary>
        void Rollback()
        {
            if (!_createdDir) return;
            try { if (File.Exists(Path.Combine(_options.InstallDir, ".sptcoop"))) Directory.Delete(_options.InstallDir, true); } catch { }
            Shell.UnregisterUninstall(_options.InstallDir);
        }

        // ---- helpers ----------------------------------------------------------------------------

        static string NewPassword()
        {
            // 20 chars from a no-ambiguity alphabet; stored in the server config and a txt file.
            const string alphabet = "abcdefghijkmnpqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            var bytes = new byte[20];
            // Each random byte picks one character by modulo over the 56-symbol alphabet, e.g.
            // byte 200 gives 200 mod 56 = 32, which is J.
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            var sb = new StringBuilder();
            foreach (var b in bytes) sb.Append(alphabet[b % alphabet.Length]);
            return sb.ToString();
        }
    }
}
