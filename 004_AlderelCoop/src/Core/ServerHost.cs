using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace AlderelCoop.Core
{
    /// <summary>
    /// Starts and stops the install's own server (ALDEREL_Runtime\ALDEREL.Server.exe, which reads
    /// the port from its http.json), keeps its output in a log, and opens ALDEREL's launcher. Both
    /// run in ALDEREL_Runtime, the folder that holds the server's and the launcher's user\ data.
    /// </summary>
    public sealed class ServerHost
    {
        readonly string _dir, _serverExe;
        Process _proc;
        StreamWriter _log;

        /// serverExe defaults to the install's own copy; a build kept elsewhere can be named instead.
        public ServerHost(string installDir, string serverExe = null)
        {
            _dir = installDir;
            _serverExe = serverExe ?? Path.Combine(installDir, @"ALDEREL_Runtime\ALDEREL.Server.exe");
        }

        string RuntimeDir => Path.Combine(_dir, "ALDEREL_Runtime");
        public string LogPath => Path.Combine(_dir, @"ALDEREL_Runtime\user\logs\coop-server.log");

        /// Each line the server writes.
        public event Action<string> Line;

        /// True while a server this host started is running.
        public bool OwnsServer => _proc != null && !_proc.HasExited;

        public Task<bool> IsUp(int port) => Net.CanConnect("127.0.0.1", port, 1000);

        /// Starts the server unless one already answers on the port, and waits until it accepts
        /// connections. False when it exits first or isn't up within three minutes.
        public async Task<bool> StartAsync(int port, IProgress<string> status, CancellationToken ct)
        {
            if (await IsUp(port))
            {
                status?.Report("Server already running");
                return true;
            }
            if (!OwnsServer)
            {
                if (!File.Exists(_serverExe)) { status?.Report("The server is missing: " + _serverExe); return false; }
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath));
                _log?.Dispose();
                _log = new StreamWriter(LogPath, false) { AutoFlush = true };
                var psi = new ProcessStartInfo(_serverExe)
                {
                    WorkingDirectory = RuntimeDir,
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true,
                };
                var p = new Process { StartInfo = psi, EnableRaisingEvents = true };
                p.OutputDataReceived += (_, e) => Output(e.Data);
                p.ErrorDataReceived += (_, e) => Output(e.Data);
                p.Start();
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                _proc = p;
            }
            status?.Report("Starting the server");
            var sw = Stopwatch.StartNew();
            while (sw.Elapsed < TimeSpan.FromMinutes(3))
            {
                ct.ThrowIfCancellationRequested();
                if (_proc.HasExited)
                {
                    status?.Report("The server stopped (exit code " + _proc.ExitCode + ")");
                    return false;
                }
                if (await IsUp(port))
                {
                    status?.Report("Server running");
                    return true;
                }
                await Task.Delay(500, ct);
            }
            return false;
        }

        void Output(string line)
        {
            if (line == null) return;
            try { _log?.WriteLine(line); } catch (ObjectDisposedException) { }
            Line?.Invoke(line);
        }

        public void Stop()
        {
            try
            {
                if (OwnsServer) { _proc.Kill(); _proc.WaitForExit(10000); }
            }
            catch { }
            _proc = null;
            _log?.Dispose();
            _log = null;
        }

        /// Opens ALDEREL's launcher, which the install set up to point at the chosen server.
        public void StartAlderelLauncher()
        {
            Process.Start(new ProcessStartInfo(Path.Combine(RuntimeDir, "ALDEREL.Launcher.exe")) { WorkingDirectory = RuntimeDir, UseShellExecute = false });
        }
    }
}
