/*
 * Shows the state of an installed folder and starts play in the mode saved at install. Refresh
 * rebuilds the status rows on load and after every action. It re-hashes the pinned game files,
 * shows the play style and the host's fingerprint, probes the friend's or the local server, and
 * enables Play only when the files match and no run is in progress. Play starts the local server
 * and optional background bots unless joining, confirms the server's TLS fingerprint, then opens
 * the game launcher. Closing the window offers to stop a server the host reports owning, and
 * cancels any server start still in progress.
 */
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Shapes;
using AlderelCoop.Core;

namespace AlderelCoop
{
    public partial class LauncherWindow : Window
    {
        private readonly string _dir;
        private readonly InstallInfo _info;
        private readonly ServerHost _server;
        private readonly HeadlessHost _headless;
        /// <summary>
        /// Holds the latest status text from the bot host. It is shown in the bots row until the
        /// bots are running.
        /// </summary>
        private string HeadlessStatus { get; set; }
        private bool _filesOk;
        private bool _busy;
        /// <summary>
        /// Makes sure the server-output handler is attached only once, however many times Play is
        /// clicked.
        /// </summary>
        private bool _lineHooked;
        /// <summary>
        /// Cancelled when the window closes, which aborts a pending server start.
        /// </summary>
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();

        public LauncherWindow(string dir, InstallInfo info)
        {
            InitializeComponent();
            _dir = dir;
            _info = info;
            _server = new ServerHost(dir);
            // Null when no headless host is installed, and every use below checks for that.
            _headless = HeadlessHost.Installed(info) ? new HeadlessHost(dir) : null;
            if (_headless != null)
            {
                // Status may be raised off the UI thread, so the text is marshalled back. It is
                // only stored here and appears on the next Refresh.
                _headless.Status += s => Dispatcher.BeginInvoke(new Action(() => HeadlessStatus = s));
            }

            SubTitle.Text = "Escape from Tarkov " + info.EftVersion + " · pack " + info.PackVersion;
            Lead.Text = info.PlayMode switch
            {
                PlayMode.Host => $"Play starts your server and ALDEREL's launcher. Friends connect to {info.Address}:{info.Port}.",
                PlayMode.Join => $"Play starts ALDEREL's launcher connected to your friend's server at {info.Address}:{info.Port}. " +
                     $"Join their raid from Fika's raid list in the game.",
                _ => "Play starts your server and ALDEREL's launcher.",
            };
            Loaded += async (_, _) => await Refresh();
        }

        private async Task Refresh()
        {
            StatusRows.Children.Clear();
            // Placeholder row shown while the hashing below runs.
            StatusRows.Children.Add(Row("Game files", "Checking the pinned build…", null));

            // Hashing runs on a pool thread so the window stays responsive. Null Pins means
            // nothing to check, which counts as verified.
            string[] changed = await Task.Run(() => _info.Pins == null
                ? new string[0]
                : _info.Pins.Where(kv =>
                {
                    // Pin keys use forward slashes, which are converted to Windows separators
                    // under the install folder.
                    string path = System.IO.Path.Combine(_dir, kv.Key.Replace('/', '\\'));
                    // For global-metadata.dat, the pin is compared against the .alderel-bak copy
                    // whenever that copy exists.
                    if (kv.Key.EndsWith("global-metadata.dat"))
                    {
                        string alt = path + ".alderel-bak";
                        if (File.Exists(alt)) path = alt;
                    }
                    // A file counts as changed if it is missing, its size differs or its SHA-256
                    // differs. The cheap size test comes first, so a length mismatch skips
                    // hashing.
                    return !File.Exists(path) || new FileInfo(path).Length != kv.Value.Size
                        || Hash.Sha256File(path) != kv.Value.Sha256;
                }).Select(kv => System.IO.Path.GetFileName(kv.Key)).ToArray());
            _filesOk = changed.Length == 0;
            // Clearing again removes the placeholder before the final rows are added in order.
            StatusRows.Children.Clear();
            StatusRows.Children.Add(Row("Game files",
                _filesOk ? "Pinned build " + _info.EftVersion + " verified"
                         : "Changed since install: " + string.Join(", ", changed) + ". Reinstall from your official game."
                ,_filesOk));

            string style;
            switch (_info.PlayMode)
            {
                case PlayMode.Host:
                    style = string.Format("Hosting on {0}:{1}", _info.Address, _info.Port);
                    break;
                case PlayMode.Join:
                    style = string.Format("Joining {0}:{1}", _info.Address, _info.Port);
                    break;
                default:
                    style = "Solo on this PC";
                    break;
            }
            StatusRows.Children.Add(Row("Play style", style, true));

            if (_info.PlayMode == PlayMode.Host)
            {
                // The fingerprint is null until the server has started once, which gives a neutral
                // dot instead of a failure.
                byte[] fp = TlsTrust.OwnServerFingerprint(_dir);
                StatusRows.Children.Add(Row("Server fingerprint",
                    fp != null ? TlsTrust.Ssh(fp) : "Shown after the server's first start", fp != null ? true : (bool?)null));
            }

            if (_info.PlayMode == PlayMode.Join)
            {
                // A joining player only probes the friend's server, with a 2.5 second timeout.
                // Host and solo modes ask the local server host instead.
                bool up = await Net.CanConnect(_info.Address, _info.Port, 2500);
                StatusRows.Children.Add(Row("Friend's server",
                    up ? "Online" : "Not reachable right now", up ? true : (bool?)null));
            }
            else
            {
                bool up = await _server.IsUp(_info.Port);
                StatusRows.Children.Add(Row("Server", up ? "Running" : "Stopped (Play starts it)", up ? true : (bool?)null));
                if (_headless != null)
                    StatusRows.Children.Add(Row("Background bots",
                        _headless.Running ? "Running (tick \"Use Headless Host\" in Fika's matchmaker)" : HeadlessStatus ?? "Starts with the server",
                        _headless.Running ? true : (bool?)null));
                StopButton.Visibility = _server.OwnsServer ? Visibility.Visible : Visibility.Collapsed;
            }

            // Play needs verified files and no run in progress. Play's finally clears _busy before
            // it calls Refresh, so the button comes back after each run.
            PlayButton.IsEnabled = _filesOk && !_busy;
        }

        /// <summary>
        /// Builds a three-column row of dot, label and value. ok true, false and null map to the
        /// Ok, Bad and Faint brushes, and only false also colours the value text Bad.
        /// </summary>
        private FrameworkElement Row(string label, string value, bool? ok)
        {
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            var dot = new Ellipse
            {
                Width = 9, Height = 9,
                Fill = ok == true ? (Brush)FindResource("Ok")
                     : ok == false ? (Brush)FindResource("Bad")
                     : (Brush)FindResource("Faint"),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center
            };
            grid.Children.Add(dot);
            var l = new TextBlock { Text = label, Style = (Style)FindResource("Small") };
            Grid.SetColumn(l, 1);
            grid.Children.Add(l);
            var v = new TextBlock { Text = value, Style = (Style)FindResource("Body"),
                Foreground = ok == false ? (Brush)FindResource("Bad") : (Brush)FindResource("Text") };
            Grid.SetColumn(v, 2);
            grid.Children.Add(v);
            return grid;
        }

        /// <summary>Checks the server's TLS fingerprint and asks the player before
        /// trusting one that is new or has changed.</summary>
        private async Task<bool> EnsureServerTrusted()
        {
            string endpoint = $"{_info.Address}:{_info.Port}";
            // For host or solo, the fingerprint is read from the local server and saved without
            // asking. It is saved under both the configured address and loopback, so either one
            // matches later. A failed fetch here is not caught and surfaces in Play's catch.
            if (_info.PlayMode != PlayMode.Join)
            {
                // Hosting or solo: the player's own server on this PC.
                byte[] own = await TlsTrust.FetchFingerprint("127.0.0.1", _info.Port, 5000);
                TlsTrust.Save(_dir, endpoint, own);
                TlsTrust.Save(_dir, "127.0.0.1:" + _info.Port, own);
                return true;
            }
            PlayStatus.Text = "Checking " + endpoint + "…";
            byte[] fp;
            try
            {
                fp = await TlsTrust.FetchFingerprint(_info.Address, _info.Port, 5000);
            }
            catch (Exception ex)
            {
                PlayStatus.Text = "Couldn't reach your friend's server: " + ex.Message;
                PlayStatus.Foreground = (Brush)FindResource("Bad");
                return false;
            }
            string pinnedBase64;
            // pinnedBase64 receives the previously saved fingerprint, so the trust dialog can show
            // it beside the new one.
            var state = TlsTrust.Check(_dir, endpoint, fp, out pinnedBase64);
            if (state == TrustState.Trusted) return true;
            var ask = new TrustWindow(endpoint, fp, state, pinnedBase64) { Owner = this };
            // ShowDialog returns true only on acceptance. A refusal or a closed dialog both leave
            // the fingerprint unsaved.
            if (ask.ShowDialog() != true)
            {
                PlayStatus.Text = "Not connected: server not trusted.";
                return false;
            }
            TlsTrust.Save(_dir, endpoint, fp);
            return true;
        }

        private async void Play(object sender, RoutedEventArgs e)
        {
            // _busy is set before the first await, so a second click during start-up returns here.
            if (_busy) return;
            _busy = true;
            PlayButton.IsEnabled = false;
            try
            {
                if (_info.PlayMode != PlayMode.Join)
                {
                    PlayText.Text = "STARTING";
                    // Created on the UI thread, so start-up messages are posted back to it.
                    var progress = new Progress<string>(s => PlayStatus.Text = s);
                    if (!_lineHooked)
                    {
                        _lineHooked = true;
                        // Server output is shown only while a run is busy. Lines over 70
                        // characters are cut to 70 plus an ellipsis, so a 100-character line shows
                        // its first 70.
                        _server.Line += line => Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (_busy && line.Length > 0)
                                PlayStatus.Text = line.Length > 70 ? line.Substring(0, 70) + "…" : line;
                        }));
                    }
                    // When the start fails the method stops here, and the finally block below
                    // still resets the window.
                    if (!await _server.StartAsync(_info.Port, progress, _cts.Token))
                    {
                        PlayStatus.Text = "The server didn't start. Open \"Server log\" for details.";
                        PlayStatus.Foreground = (Brush)FindResource("Bad");
                        return;
                    }
                }
                if (_headless != null && _info.PlayMode != PlayMode.Join)
                {
                    PlayStatus.Text = "Preparing background bots";
                    // Instance preparation runs off the UI thread. The bots are then given the
                    // port and a delegate to check whether the server is up.
                    await Task.Run(() => _headless.EnsureInstance());
                    _headless.Start(_info.Port, () => _server.IsUp(_info.Port));
                }
                // The trust check comes after the server start, because a local server's
                // fingerprint can only be fetched once it is running.
                if (!await EnsureServerTrusted()) return;
                PlayStatus.Foreground = (Brush)FindResource("Muted");
                PlayStatus.Text = "Opening ALDEREL launcher: log in or create a profile, then Start Game.";
                _server.StartAlderelLauncher();
            }
            catch (Exception ex)
            {
                PlayStatus.Text = ex.Message;
                PlayStatus.Foreground = (Brush)FindResource("Bad");
            }
            finally
            {
                _busy = false;
                PlayText.Text = "PLAY";
                await Refresh();
            }
        }

        /// <summary>
        /// The bots are stopped before the server they depend on.
        /// </summary>
        private async void StopServer(object sender, RoutedEventArgs e)
        {
            if (_headless != null) _headless.Stop();
            _server.Stop();
            PlayStatus.Text = "Server stopped.";
            await Refresh();
        }

        private void OpenFolder(object sender, RoutedEventArgs e)
        {
            Process.Start("explorer.exe", "\"" + _dir + "\"");
        }

        private void OpenLog(object sender, RoutedEventArgs e)
        {
            // When no log file exists yet, falls back to the server's logs folder and opens it in
            // Explorer.
            string log = File.Exists(_server.LogPath) ? _server.LogPath
                : System.IO.Path.Combine(_dir, @"ALDEREL_Runtime\user\logs");
            if (File.Exists(log)) Process.Start("notepad.exe", "\"" + log + "\"");
            else if (Directory.Exists(log)) Process.Start("explorer.exe", "\"" + log + "\"");
            else PlayStatus.Text = "No server log yet.";
        }

        /// <summary>
        /// Stops anything running from the folder, starts the installed exe with the uninstall flag
        /// (which hands off to a temp copy), then closes the window.
        /// </summary>
        private void Uninstall(object sender, RoutedEventArgs e)
        {
            if (_headless != null) _headless.Stop();
            if (_server.OwnsServer) _server.Stop();
            Process.Start(new ProcessStartInfo(System.IO.Path.Combine(_dir, "ALDEREL Co-op.exe"), "--uninstall")
                { UseShellExecute = false });
            Close();
        }

        private void Drag(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }

        private void Minimize(object sender, RoutedEventArgs e) { WindowState = WindowState.Minimized; }
        private void CloseClicked(object sender, RoutedEventArgs e) { Close(); }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Cancel keeps the window open, and No leaves the server running after the window
            // closes. The token is cancelled on every close that goes ahead.
            if (_server.OwnsServer)
            {
                var answer = MessageBox.Show(this,
                    "Your ALDEREL server is still running. Stop it?\n\n" +
                    "Choose No to keep it running (for example while friends are playing).",
                    "ALDEREL Co-op", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (answer == MessageBoxResult.Cancel) { e.Cancel = true; return; }
                if (answer == MessageBoxResult.Yes)
                {
                    if (_headless != null) _headless.Stop();
                    _server.Stop();
                }
            }
            _cts.Cancel();
            base.OnClosing(e);
        }
    }
}
