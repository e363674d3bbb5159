/*
 * Chooses what the executable does at startup from its command-line arguments and from whether an
 * install record sits in its own folder. Two dev modes run an install or a server start without a
 * window, write a log beside the target folder, then shut down. Uninstalling takes two steps: the
 * plain flag copies the exe to the temp folder and relaunches that copy with the install path, and
 * the copy shows the uninstall window. Otherwise a loaded install record turns the exe into the
 * launcher, and without one the setup window opens. Either window can also render a snapshot
 * image.
 */
using System;
using System.Runtime.Versioning;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using AlderelCoop.Core;

namespace AlderelCoop
{
    public class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Any exception that escapes on the UI thread is written in full to a temp file and
            // shown as a message. It is then marked handled, so the application keeps running
            // instead of terminating.
            DispatcherUnhandledException += (_, ex) =>
            {
                try
                {
                    // A failure to write the report must not block the message box, so write
                    // errors are swallowed.
                    File.WriteAllText(Path.Combine(Path.GetTempPath(), "ALDEREL-Coop-error.txt"), ex.Exception.ToString());
                }
                catch
                {
                }

                MessageBox.Show(
                    ex.Exception.Message,
                    "ALDEREL Co-op",
                    MessageBoxButton.OK,
                    MessageBoxImage.Hand);
                ex.Handled = true;
            };

            var args = e.Args;
            // Every branch below treats the running exe's folder as the install folder.
            string me = Process.GetCurrentProcess().MainModule.FileName;
            string here = Path.GetDirectoryName(me);

            // This mode needs the game folder, destination, mode name and port, plus an optional
            // address. int.Parse runs before Install's own try block, so a non-numeric port is not
            // written to the dev log.
            if (args.Length >= 5 && args[0] == "--dev-install")
            {
                DevTools.Install(args[1], args[2], args[3], int.Parse(args[4]), here,
                    args.Length >= 6 ? args[5] : null);
                // Shutting down right away means these modes never open a window.
                Shutdown();
                return;
            }
            if (args.Length >= 2 && args[0] == "--dev-serve")
            {
                DevTools.Serve(args[1]);
                Shutdown();
                return;
            }

            // Self-removal: run from a copy outside the folder.
            int sourceAt = Array.IndexOf(args, "--uninstall-from");
            // The flag only counts when a path follows it. A trailing flag with nothing after it
            // falls through to the checks below.
            if (sourceAt >= 0 && sourceAt + 1 < args.Length)
            {
                Show(new UninstallWindow(args[sourceAt + 1]));
                return;
            }
            if (args.Contains("--uninstall"))
            {
                // Running from a temp copy lets the uninstall remove the install folder, original
                // exe included. Overwriting replaces a copy left by an earlier run. The path is
                // quoted so a folder with spaces stays one argument.
                string copy = Path.Combine(Path.GetTempPath(), "ALDEREL-Coop-Uninstall.exe");
                File.Copy(me, copy, true);
                Process.Start(new ProcessStartInfo(copy, "--uninstall-from \"" + here + "\"")
                    { UseShellExecute = false });
                Shutdown();
                return;
            }

            // A non-null record is what tells an installed folder apart from a fresh setup.
            var info = InstallInfo.TryLoad(here);
            if (info != null)
            {
                // An existing install: this exe acts as the launcher.
                var launcher = new LauncherWindow(here, info);
                int launcherSnapshotAt = Array.IndexOf(args, "--snapshot");
                if (launcherSnapshotAt >= 0 && launcherSnapshotAt + 1 < args.Length)
                {
                    launcher.Loaded += async (_, _) =>
                    {
                        // The 2.5 second wait gives the launcher's async Refresh time to fill its
                        // status rows before the window is captured and closed.
                        await System.Threading.Tasks.Task.Delay(2500);
                        Snapshots.Render(launcher, Path.Combine(args[launcherSnapshotAt + 1], "launcher.png"));
                        launcher.Close();
                    };
                }
                Show(launcher);
                return;
            }

            // No install here yet: show the setup window.
            int setupSnapshotAt = Array.IndexOf(args, "--snapshot");

            var setup = new SetupWindow(here, args.Contains("--dev-skip-assets"));
            // A setup snapshot needs two values after the flag, hence the +2 guard. The first
            // value is the output folder.
            if (setupSnapshotAt >= 0 && setupSnapshotAt + 2 < args.Length)
            {
                setup.Loaded += async (_, _) =>
                {
                    try
                    {
                        await setup.Snapshot(args[setupSnapshotAt + 1], args[setupSnapshotAt + 2]);
                    }
                    catch (Exception ex)
                    {
                        // Snapshot may fail before the output folder exists, so it is created
                        // before the error is written. Exit code 3 reports the failure to whatever
                        // started the run.
                        Directory.CreateDirectory(args[setupSnapshotAt + 1]);
                        File.WriteAllText(Path.Combine(args[setupSnapshotAt + 1], "error.txt"), ex.ToString());
                        Shutdown(3);
                    }
                };
            }
            Show(setup);
        }

        private void Show(Window w)
        {
            MainWindow = w;
            w.Show();
        }
    }

    /// <summary>Command-line runs of the install and the server start, each
    /// writing a log file next to the target folder.</summary>
    internal static class DevTools
    {
        private static void Log(string path, string line)
        {
            // Each line is stamped with the local time of day and appended, so one run's lines
            // accumulate in order.
            File.AppendAllText(path, $"{DateTime.Now:HH:mm:ss} {line}\r\n");
        }

        public static void Install(string game, string dest, string mode, int port, string here, string address = null)
        {
            // The trailing separator is trimmed so the log sits beside the folder, not inside it.
            // For example, "D:\Play\X\" logs to "D:\Play\X.devinstall.log".
            string log = dest.TrimEnd(Path.DirectorySeparatorChar) + ".devinstall.log";
            // Empties any log left from a previous run.
            File.WriteAllText(log, "");
            try
            {
                string payload = Path.Combine(here, "payload");
                string err;
                // Load signals failure by returning null with a message in err. The ?? turns that
                // into an exception, which the catch below logs.
                var manifest = Manifest.Load(payload, out err) ?? throw new Exception(err);
                // Each check row is logged. The validation result is only logged, and the install
                // goes ahead either way.
                bool ok = GameCheck.Validate(game, manifest.Eft,
                    (row, r) => Log(log, $"check {row} {r.State} {r.Title}: {r.Detail}"), null);
                Log(log, "validate: " + ok);
                // Only required or default components are installed. The mode string must match a
                // PlayMode name exactly or Enum.Parse throws. Shortcuts, start menu entry and
                // firewall rule are off, and assets are skipped.
                var opts = new InstallOptions
                {
                    GameDir = game, InstallDir = dest,
                    Components = manifest.Components.Where(c => c.Required || c.Default).ToList(),
                    Mode = (PlayMode)Enum.Parse(typeof(PlayMode), mode),
                    Address = address ?? (mode == "Join" ? "26.1.2.3" : "203.0.113.79"),
                    Port = port, DesktopShortcut = false, StartMenu = false, Firewall = false,
                    DevSkipAssets = true
                };
                // A line is written only when the phase name changes, giving one line per phase
                // with the fraction from its first report.
                string lastPhase = null;
                var progress = new SyncProgress(p =>
                {
                    if (p.Phase != lastPhase) Log(log, $"phase {p.Phase} {p.Fraction:P0}");
                    lastPhase = p.Phase;
                });
                var result = new InstallEngine(manifest, payload, opts, progress,
                    System.Threading.CancellationToken.None).Run();
                // Only the admin password's length goes to the log, never its value.
                Log(log, $"installed ok; password length {result.AdminPassword?.Length}; " +
                         $"notes {string.Join(" | ", result.Notes)}");
            }
            catch (Exception ex)
            {
                Log(log, "FAILED " + ex);
            }
        }

        public static void Serve(string dir)
        {
            string log = dir.TrimEnd(Path.DirectorySeparatorChar) + ".devserve.log";
            File.WriteAllText(log, "");
            var info = InstallInfo.TryLoad(dir);
            var host = new ServerHost(dir);
            try
            {
                // StartAsync runs on the thread pool while .Result blocks this thread. That way
                // its continuations do not need the UI thread, which is blocked here.
                bool ready = System.Threading.Tasks.Task.Run(() =>
                    host.StartAsync(info.Port, new SyncProgress<string>(s => Log(log, "status " + s)),
                        System.Threading.CancellationToken.None)).Result;
                Log(log, "server ready: " + ready);
                // A 2000 ms connect probe confirms the port is actually accepting connections.
                bool probe = System.Threading.Tasks.Task.Run(() => Net.CanConnect("127.0.0.1", info.Port, 2000)).Result;
                Log(log, $"port {info.Port} accepting: {probe}");
            }
            catch (Exception ex)
            {
                Log(log, "FAILED " + ex);
            }
            finally
            {
                // Runs in every outcome, including a missing install record that fails on
                // info.Port, so a dev run never leaves the server running.
                host.Stop();
                Log(log, "stopped");
            }
        }

        /// <summary>
        /// Report calls the callback at once on the reporting thread. Progress&lt;T&gt; would
        /// instead post it to the captured context, which stays blocked while the caller waits.
        /// </summary>
        private sealed class SyncProgress : IProgress<InstallProgress>
        {
            private readonly Action<InstallProgress> _a;
            public SyncProgress(Action<InstallProgress> a) { _a = a; }
            public void Report(InstallProgress value) { _a(value); }
        }
        private sealed class SyncProgress<T> : IProgress<T>
        {
            private readonly Action<T> _a;
            public SyncProgress(Action<T> a) { _a = a; }
            public void Report(T value) { _a(value); }
        }
    }
}
