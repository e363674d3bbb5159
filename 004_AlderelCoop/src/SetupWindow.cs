/*
 * Runs the eight-page setup wizard: it checks the chosen official game folder, validates a target
 * folder, collects components and a play mode, then hands an InstallOptions bundle to
 * InstallEngine on a worker thread. Every page shares one window, so state carries between steps
 * only through the form controls and the _page, _gameOk, _checking, _installing and
 * _installSucceeded fields. ShowPage is the single entry to a page: it swaps visibility, redraws
 * the step rail and runs that page's first-visit setup. UpdateNext is the gate on the Next button,
 * and it is re-run after any change that can alter a page's validity. The manifest loaded in the
 * constructor drives the pinned game version, the component list and the disk-space figures.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using AlderelCoop.Core;
using Path = System.IO.Path;

namespace AlderelCoop
{
    // =====================================================================
    // THE WIZARD. Eight steps:
    //
    //   Welcome ▸ Game ▸ Location ▸ Components ▸ Play style ▸ Ready ▸ Install ▸ Done
    //
    // A custom title bar carries the close / minimise buttons. Pages
    // slide+fade in through code-driven TranslateTransform animations.
    //
    // Everything heavy (checking the game, installing) runs on a background
    // thread; the UI only ever receives small progress snapshots through
    // IProgress, which WPF marshals onto the dispatcher.
    // =====================================================================
    public partial class SetupWindow : Window
    {
        /// <summary>
        /// _here is the folder passed in by the caller; the payload folder beside it holds the
        /// manifest and the files that InstallEngine reads.
        /// </summary>
        readonly string _here, _payloadDir;
        /// <summary>
        /// When set, disk-space figures use a fixed 4 GiB instead of the manifest's game size, and
        /// the flag is passed through to InstallEngine as DevSkipAssets.
        /// </summary>
        readonly bool _devSkipAssets;
        /// <summary>
        /// Null when the manifest failed to load. Most page logic checks for this and either
        /// returns early or keeps Next disabled, so the wizard cannot move past the welcome page.
        /// </summary>
        readonly Manifest _manifest;
        /// <summary>
        /// Set by Manifest.Load alongside a null manifest; when present, it is shown on the welcome
        /// page as a red card.
        /// </summary>
        readonly string _manifestError;

        /// <summary>
        /// Indexed by page number, so the order here must match _stepTitles and the numeric page
        /// checks used throughout (1 game, 2 location, 4 mode, 5 ready, 6 install, 7 done).
        /// </summary>
        readonly FrameworkElement[] _pages;
        readonly string[] _stepTitles = { "Welcome", "Your game", "Location", "Components", "Play style", "Ready", "Install", "Done" };

        /// <summary>
        /// Index of the visible page in _pages; written only by ShowPage.
        /// </summary>
        int _page;
        /// <summary>
        /// _checking is true while a game check is in flight and blocks Next on page 1; _installing
        /// makes OnClosing ask before closing; _installSucceeded marks the whole rail done and
        /// allows the optional launch on Finish.
        /// </summary>
        bool _gameOk, _checking, _installing, _installSucceeded;
        /// <summary>
        /// Incremented by each game check; a check whose number is no longer current discards its
        /// results.
        /// </summary>
        int _checkRun;
        /// <summary>
        /// Created fresh for each install run; OnClosing cancels it when the user agrees to stop.
        /// </summary>
        CancellationTokenSource _cts;

        /// <summary>
        /// Order matters: XAML controls exist only after InitializeComponent, and _pages must be
        /// filled before BuildRail or ShowPage index into it.
        /// </summary>
        public SetupWindow(string here, bool devSkipAssets)
        {
            InitializeComponent();
            _here = here;
            _devSkipAssets = devSkipAssets;
            _payloadDir = Path.Combine(here, "payload");

            // Returns either a manifest or an error through the out parameter; everything below
            // allows for the manifest being null.
            _manifest = Manifest.Load(_payloadDir, out _manifestError);
            _pages = new FrameworkElement[] { PageWelcome, PageGame, PageLocation, PageComponents, PageMode, PageReady, PageInstall, PageDone };

            if (_manifest != null)
            {
                PinBadge.Text = "EFT " + _manifest.Eft.Display + " · PINNED";
                // Only the first space-separated word of the Alderel and Fika strings is shown, so a
                // value like "3.9 build" appears as just "3.9".
                StackText.Text = "ALDEREL " + _manifest.Alderel.Split(' ')[0] + " · Fika " + _manifest.Fika.Split(' ')[0]
                                 + " · pack " + _manifest.Version;
                GameLead.Text = "Setup copies your official install. This pack is pinned to Escape from Tarkov " + _manifest.Eft.Display
                                + ": any other build is refused, so every friend runs exactly the same game.";

                // Pre-fill the game path with the official install, if one is found.
                GamePath.Text = GameCheck.FindOfficialInstall() ?? "";
            }

            // Marks the title bar so a dev-mode run is visible at a glance.
            if (_devSkipAssets)
            {
                Title += " (dev: skipping StreamingAssets)";
            }

            BuildRail();
            // The first page appears without the slide-in animation, so the window opens already
            // settled.
            ShowPage(0, animate: false);

            // Added after ShowPage, so the error card is appended below the welcome text, and
            // UpdateNext inside ShowFatal keeps Next disabled.
            if (_manifestError != null)
            {
                ShowFatal(_manifestError);
            }
        }

        // ------------------------------------------------------------------
        // Navigation
        // ------------------------------------------------------------------
        void ShowPage(int index, bool animate = true)
        {
            // Only the target page stays Visible; all others are Collapsed, so the hidden pages
            // take no layout space in the shared PageHost grid.
            _page = index;
            for (int i = 0; i < _pages.Length; i++)
            {
                _pages[i].Visibility = i == index ? Visibility.Visible : Visibility.Collapsed;
            }

            if (animate)
            {
                AnimateIn(_pages[index]);
            }

            BuildRail();

            // Back appears only on pages 1 to 5, so there is no way back from the install or done
            // pages; Next is hidden during the install; Cancel is hidden on the done page, where
            // Finish closes the window.
            BackButton.Visibility = index > 0 && index < 6 ? Visibility.Visible : Visibility.Collapsed;
            NextButton.Visibility = index == 6 ? Visibility.Collapsed : Visibility.Visible;
            CancelButton.Visibility = index == 7 ? Visibility.Collapsed : Visibility.Visible;
            CancelButton.Content = index == 6 ? "Cancel install" : "Cancel";

            // Next doubles as the start, install and finish button: "Get started" on page 0,
            // "Install" on page 5, which Next() routes to Install(), and "Finish" on page 7.
            NextButton.Content = index == 0 ? "Get started"
                               : index == 5 ? "Install"
                               : index == 7 ? "Finish"
                               : "Next";

            // Page-specific work.
            switch (index)
            {
                // The check runs automatically only when the game has not already passed and no
                // check is running, so going Back and forward again does not re-hash a folder that
                // has already been verified.
                case 1:
                    if (!_gameOk && !_checking)
                    {
                        RunGameCheck();
                    }

                    break;
                case 2:
                    // The default folder is filled in only while the box is empty, so a path the
                    // user typed survives later visits; UpdateLocation then refreshes the space
                    // bar and the message each time.
                    if (string.IsNullOrWhiteSpace(InstallPath.Text))
                    {
                        InstallPath.Text = DefaultInstallPath();
                    }

                    UpdateLocation();
                    break;
                case 3:
                    // The component cards are built once; SelectedComponents falls back to the
                    // manifest defaults until then.
                    if (_componentBoxes.Count == 0)
                    {
                        BuildComponents();
                    }

                    UpdateComponentsTotal();
                    break;
                case 4:
                    // Solo is checked by default if nothing is, which fires ModeChanged and shows
                    // the matching panel.
                    if (!ModeSolo.IsChecked.GetValueOrDefault() && !ModeHost.IsChecked.GetValueOrDefault() && !ModeJoin.IsChecked.GetValueOrDefault())
                    {
                        ModeSolo.IsChecked = true;
                    }

                    // The local-address chips are built on the first visit only, so the list
                    // reflects the network adapters present at that moment.
                    if (AddressChips.Children.Count == 0)
                    {
                        BuildAddressChips();
                    }

                    break;
                case 5:
                    // The summary is rebuilt on every visit because any earlier page may have
                    // changed.
                    BuildSummary();
                    break;
            }

            // Runs last, after the page-specific work, so the enable state reflects values set
            // just above, such as the default install path.
            UpdateNext();
        }

        /// <summary>
        /// Pages 0, 3, 6 and 7 are always enabled; page 5 re-checks the location because the disk
        /// may have filled up since page 2. With no manifest, every page stays disabled.
        /// </summary>
        void UpdateNext()
        {
            if (_manifest == null)
            {
                NextButton.IsEnabled = false;
                return;
            }

            NextButton.IsEnabled = _page switch
            {
                1 => _gameOk && !_checking,
                2 => LocationValid(out _),
                4 => ModeValid(out _),
                5 => LocationValid(out _),
                _ => true,
            };
        }

        /// <summary>
        /// Page 5 starts the install, page 7 finishes, and every other page just advances one step;
        /// the per-page validity gate lives in UpdateNext.
        /// </summary>
        void Next(object sender, RoutedEventArgs e)
        {
            if (_page == 5)
            {
                // Install is started without awaiting it; it switches to page 6 itself and reports
                // failures through ShowDone rather than throwing here.
                _ = Install();
                return;
            }

            if (_page == 7)
            {
                // The launch happens only after a successful install and only if the exe is
                // actually in the install folder. The working directory is set to that folder.
                if (_installSucceeded && OptLaunch.IsChecked.GetValueOrDefault())
                {
                    var exe = Path.Combine(InstallPath.Text.Trim(), "ALDEREL Co-op.exe");
                    if (File.Exists(exe))
                    {
                        Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = InstallPath.Text.Trim() });
                    }
                }

                Close();
                return;
            }

            ShowPage(_page + 1);
        }

        void Back(object sender, RoutedEventArgs e)
        {
            if (_page > 0)
            {
                ShowPage(_page - 1);
            }
        }

        /// <summary>
        /// Starts each page 26 px to the right and transparent, then eases to place. Opacity
        /// finishes in 260 ms and the slide in 320 ms, so the fade ends just before the movement
        /// does.
        /// </summary>
        static void AnimateIn(FrameworkElement el)
        {
            var t = new TranslateTransform(26, 0);
            el.RenderTransform = t;
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            el.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(260)) { EasingFunction = ease });
            t.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(26, 0, TimeSpan.FromMilliseconds(320)) { EasingFunction = ease });
        }

        /// <summary>
        /// The whole rail is cleared and rebuilt on every page change rather than updated in place;
        /// each row is a numbered or checked dot plus a title.
        /// </summary>
        void BuildRail()
        {
            StepRail.Children.Clear();
            for (var i = 0; i < _stepTitles.Length; i++)
            {
                // Steps before the current one are done. On the done page, a successful install
                // also ticks the Done step itself, so all eight show checks; after a failure the
                // last step stays current instead.
                var done = i < _page || (_page == 7 && _installSucceeded);
                var current = i == _page;

                var row = new Grid { Margin = new Thickness(0, 0, 0, 16) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition());

                var dot = new Grid { Width = 26, Height = 26 };
                dot.Children.Add(new Ellipse
                {
                    Stroke = current || done ? (Brush)FindResource("Accent") : new SolidColorBrush(Color.FromArgb(0x55, 255, 255, 255)),
                    StrokeThickness = 1.5,
                    Fill = done ? (Brush)FindResource("AccentGradient") : current ? (Brush)FindResource("AccentSoft") : Brushes.Transparent,
                });
                if (done)
                {
                    dot.Children.Add(new System.Windows.Shapes.Path
                    {
                        Data = (Geometry)FindResource("GlyphCheck"),
                        Stroke = new SolidColorBrush(Color.FromRgb(27, 20, 8)),
                        StrokeThickness = 2.2,
                        Width = 11, Height = 9,
                        Stretch = Stretch.Uniform,
                        StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                    });
                }
                else
                {
                    dot.Children.Add(new TextBlock
                    {
                        Text = (i + 1).ToString(),
                        FontSize = 11.5,
                        FontFamily = (FontFamily)FindResource("DisplayFont"),
                        Foreground = current ? (Brush)FindResource("Accent") : (Brush)FindResource("Faint"),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                    });
                }

                // Only the current step gets the glow, which marks it out from done steps that
                // share the accent stroke.
                if (current)
                {
                    dot.Effect = new System.Windows.Media.Effects.DropShadowEffect
                    {
                        Color = Color.FromRgb(242, 169, 59),
                        BlurRadius = 14, ShadowDepth = 0, Opacity = 0.7,
                    };
                }

                row.Children.Add(dot);

                var title = new TextBlock
                {
                    Text = _stepTitles[i],
                    Margin = new Thickness(14, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    FontSize = 14,
                    FontFamily = (FontFamily)FindResource("DisplayFont"),
                    Foreground = current ? (Brush)FindResource("Text") : done ? (Brush)FindResource("Muted") : (Brush)FindResource("Faint"),
                };
                Grid.SetColumn(title, 1);
                row.Children.Add(title);

                StepRail.Children.Add(row);
            }
        }

        /// <summary>
        /// Appends a red card to the welcome page rather than opening a dialog; UpdateNext then
        /// keeps Next disabled while the manifest is null.
        /// </summary>
        void ShowFatal(string message)
        {
            var card = new Border { Style = (Style)FindResource("Card"), Margin = new Thickness(0, 14, 0, 0), BorderBrush = (Brush)FindResource("Bad") };
            card.Child = new TextBlock { Style = (Style)FindResource("Body"), Text = message, Foreground = (Brush)FindResource("Bad") };
            PageWelcome.Children.Add(card);
            UpdateNext();
        }

        // ------------------------------------------------------------------
        // Step 2: the game
        // ------------------------------------------------------------------
        void BrowseGame(object sender, RoutedEventArgs e)
        {
            // A cancelled picker returns null and leaves both the path and the check results as
            // they were.
            var picked = PickFolder("Select your official Escape from Tarkov folder (the one with EscapeFromTarkov.exe)", GamePath.Text);
            if (picked == null)
            {
                return;
            }

            GamePath.Text = picked;
            _ = RunGameCheck();
        }

        /// <summary>
        /// Runs on LostFocus; it only checks while the game page is showing and no check is
        /// running, so tabbing away during a check does not start a second one.
        /// </summary>
        void GamePathChanged(object sender, RoutedEventArgs e)
        {
            if (_page == 1 && !_checking)
            {
                _ = RunGameCheck();
            }
        }

        /// <summary>
        /// Enter runs the check straight away; marking the event handled stops the Return from
        /// reaching the default Next button.
        /// </summary>
        void GamePathKey(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                _ = RunGameCheck();
            }
        }

        /// <summary>
        /// The four titles below must match, in order, the indexes that GameCheck.Validate reports
        /// against, because each report replaces the row at its index.
        /// </summary>
        async Task RunGameCheck()
        {
            if (_manifest == null)
            {
                return;
            }

            // _gameOk is cleared before the check starts, so Next stays disabled until this run
            // passes, even if an earlier check had succeeded.
            _checking = true;
            _gameOk = false;
            var run = ++_checkRun;
            UpdateNext();

            var rows = new List<FrameworkElement>();
            GameChecks.Children.Clear();
            // Rows are added as Pending placeholders first, so every index from 0 to 3 exists
            // before the worker starts replacing rows.
            string[] titles = { "Escape from Tarkov found", "Game version " + _manifest.Eft.Display, "Game files verified", "Game is closed" };
            foreach (var t in titles)
            {
                var row = CheckRow(new CheckResult { Title = t, State = CheckState.Pending });
                rows.Add(row);
                GameChecks.Children.Add(row);
            }

            // The old folder path is trimmed of spaces and a trailing backslash before being
            // passed in.
            HashBar.Value = 0;
            var dir = GamePath.Text.Trim().TrimEnd('\\');

            // Validation runs on a worker thread. Row updates use Dispatcher.Invoke, so the worker
            // waits until each row is redrawn. The hash fraction uses BeginInvoke, so frequent
            // updates never stall the hashing.
            var ok = await Task.Run(() =>
                GameCheck.Validate(
                    dir,
                    _manifest.Eft,
                    (i, res) => Dispatcher.Invoke(() =>
                    {
                        if (run != _checkRun)
                        {
                            return;
                        }

                        // A row is rebuilt whole instead of edited, because CheckRow bakes the
                        // state into its colours and glyph.
                        var fresh = CheckRow(new CheckResult { Title = res.Title, Detail = res.Detail, State = res.State });
                        GameChecks.Children.RemoveAt(i);
                        GameChecks.Children.Insert(i, fresh);
                        // The hash bar is visible only while row 2, the file verification, is
                        // Running; any later report for another row hides it again.
                        HashBar.Visibility = i == 2 && res.State == CheckState.Running ? Visibility.Visible : Visibility.Collapsed;
                    }),
                    frac => Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (run == _checkRun)
                        {
                            HashBar.Value = frac;
                        }
                    }))));

            // A newer check has started since this one began; its results take over.
            if (run != _checkRun)
            {
                return;
            }

            // After the await the method is back on the UI thread, so it can update fields and
            // controls directly.
            HashBar.Visibility = Visibility.Collapsed;
            _gameOk = ok;
            _checking = false;

            // A failed check gets a "Check again" link below the rows, which restarts the whole
            // check; a passing check has no link.
            if (!ok)
            {
                var retry = new Button
                {
                    Style = (Style)FindResource("LinkButton"),
                    Content = "Check again",
                    Margin = new Thickness(40, 4, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Left,
                };
                retry.Click += (_, _) => _ = RunGameCheck();
                GameChecks.Children.Add(retry);
            }

            UpdateNext();
        }

        /// <summary>
        /// Builds a two-column row: a 40 px glyph column and a stacked title and optional detail
        /// line. Pending titles are faint, and the detail colour follows the state (red for Fail,
        /// amber for Warn).
        /// </summary>
        FrameworkElement CheckRow(CheckResult r)
        {
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 14) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.Children.Add(StatusGlyph(r.State));

            var t = new StackPanel();
            t.Children.Add(new TextBlock { Text = r.Title, Style = (Style)FindResource("Body"), FontSize = 14, Foreground = r.State == CheckState.Pending ? (Brush)FindResource("Faint") : (Brush)FindResource("Text") });
            if (!string.IsNullOrEmpty(r.Detail))
            {
                t.Children.Add(new TextBlock
                {
                    Text = r.Detail,
                    Style = (Style)FindResource("Small"),
                    Margin = new Thickness(0, 2, 0, 0),
                    Foreground = r.State == CheckState.Fail ? (Brush)FindResource("Bad") : r.State == CheckState.Warn ? (Brush)FindResource("Warn") : (Brush)FindResource("Muted"),
                });
            }

            Grid.SetColumn(t, 1);
            grid.Children.Add(t);
            return grid;
        }

        /// <summary>
        /// Picks one colour per state. Running draws a spinner; every other state draws a ring plus
        /// an optional glyph. Pending and any state not listed use a faint white ring with no
        /// glyph.
        /// </summary>
        FrameworkElement StatusGlyph(CheckState s)
        {
            var host = new Grid { Width = 24, Height = 24, VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Left };
            var color = s switch
            {
                CheckState.Ok => (Brush)FindResource("Ok"),
                CheckState.Fail => (Brush)FindResource("Bad"),
                CheckState.Warn => (Brush)FindResource("Warn"),
                CheckState.Running => (Brush)FindResource("Accent"),
                _ => new SolidColorBrush(Color.FromArgb(0x44, 255, 255, 255)),
            };

            // The arc is a quarter circle on a 24 px box that spins once every 0.9 s forever, over
            // a faint full ring, so it reads as an indeterminate spinner.
            if (s == CheckState.Running)
            {
                // Indeterminate spinner arc.
                var arc = new System.Windows.Shapes.Path
                {
                    Data = Geometry.Parse("M12,2 A10,10 0 0 1 22,12"),
                    Stroke = color,
                    StrokeThickness = 2.4,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    RenderTransformOrigin = new Point(0.5, 0.5),
                    Width = 24, Height = 24,
                };
                var spin = new RotateTransform();
                arc.RenderTransform = spin;
                spin.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(0, 360, TimeSpan.FromSeconds(0.9)) { RepeatBehavior = RepeatBehavior.Forever });
                host.Children.Add(new Ellipse { Stroke = new SolidColorBrush(Color.FromArgb(0x30, 255, 255, 255)), StrokeThickness = 2.4, Margin = new Thickness(2) });
                host.Children.Add(arc);
                return host;
            }

            // Pending rings are hollow; finished states get a faint fill behind the glyph.
            host.Children.Add(new Ellipse
            {
                Stroke = color,
                StrokeThickness = 1.6,
                Fill = s == CheckState.Pending ? Brushes.Transparent : new SolidColorBrush(Color.FromArgb(0x1E, 255, 255, 255)),
            });

            var glyph = s switch
            {
                CheckState.Ok => "GlyphCheck",
                CheckState.Fail => "GlyphCross",
                CheckState.Warn => "GlyphBang",
                _ => null,
            };
            if (glyph != null)
            {
                host.Children.Add(new System.Windows.Shapes.Path
                {
                    Data = (Geometry)FindResource(glyph),
                    Stroke = color,
                    StrokeThickness = 2,
                    Width = 11, Height = 10,
                    Stretch = Stretch.Uniform,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    StrokeLineJoin = PenLineJoin.Round,
                });
            }

            return host;
        }

        // ------------------------------------------------------------------
        // Step 3: location
        // ------------------------------------------------------------------
        long NeededBytes()
        {
            // Before the component cards exist, the estimate uses the manifest's default and
            // required components, the same set SelectedComponents returns in that case.
            var selected = _componentBoxes.Count > 0 ? SelectedComponents() : _manifest.Components.Where(c => c.Default || c.Required).ToList();
            // The game copy size comes from the manifest, or a flat 4 GiB (1 << 32 bytes) when
            // assets are skipped in dev mode.
            var assets = _devSkipAssets ? (1L << 32) : _manifest.Eft.Bytes;
            // Adds 2 GiB (2 << 30 bytes) of headroom. For example, a 40 GiB game copy plus 3 GiB
            // of components needs 45 GiB in total.
            return assets + selected.Sum(c => c.UnpackedBytes) + (2L << 30);
        }

        /// <summary>
        /// Picks a drive and then a folder name that is new or empty, so the suggested path passes
        /// LocationValid's emptiness check.
        /// </summary>
        string DefaultInstallPath()
        {
            var need = NeededBytes();
            var gameRoot = Path.GetPathRoot(GamePath.Text.Trim());
            // Only fixed, ready drives are considered, so removable, network and not-ready drives
            // are never suggested.
            var drives = DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady).ToList();

            // Prefer the game's own drive if it has enough room; else the
            // roomiest drive with enough room; else the roomiest drive.
            var drive = drives.FirstOrDefault(d => string.Equals(d.RootDirectory.FullName, gameRoot, StringComparison.OrdinalIgnoreCase) && d.AvailableFreeSpace > need)
                        ?? drives.Where(d => d.AvailableFreeSpace > need).OrderByDescending(d => d.AvailableFreeSpace).FirstOrDefault()
                        ?? drives.OrderByDescending(d => d.AvailableFreeSpace).First();

            // Tries "ALDEREL-Coop", then "ALDEREL-Coop 2", "ALDEREL-Coop 3" and so on, skipping only folders
            // that exist and are not empty; an existing empty folder is reused as it is.
            var baseName = Path.Combine(drive.RootDirectory.FullName, "ALDEREL-Coop");
            var candidate = baseName;
            var n = 2;
            while (Directory.Exists(candidate) && Directory.EnumerateFileSystemEntries(candidate).Any())
            {
                candidate = baseName + " " + n;
                n++;
            }

            return candidate;
        }

        void BrowseInstall(object sender, RoutedEventArgs e)
        {
            var picked = PickFolder("Choose an empty folder for ALDEREL Co-op (or a drive, a folder is added for you)", InstallPath.Text);
            if (picked == null)
            {
                return;
            }

            // When the picked folder already has content, an "ALDEREL-Coop" subfolder is used instead.
            // LocationValid still checks that subfolder, so an existing non-empty one is reported
            // there.
            if (Directory.Exists(picked) && Directory.EnumerateFileSystemEntries(picked).Any())
            {
                picked = Path.Combine(picked, "ALDEREL-Coop");
            }

            InstallPath.Text = picked;
        }

        void InstallPathChanged(object sender, TextChangedEventArgs e)
        {
            // TextChanged can fire while the window is still being built, before the manifest
            // fields are set; the IsLoaded guard skips those early calls.
            if (IsLoaded)
            {
                UpdateLocation();
            }
        }

        /// <summary>
        /// Returns the first failure in a fixed order, each with a message for the user: bad path,
        /// drive root, overlap with the game folder, existing file, non-empty folder, drive
        /// unavailable, wrong file system, then too little space.
        /// </summary>
        bool LocationValid(out string message)
        {
            message = null;
            if (_manifest == null)
            {
                return false;
            }

            // The trailing backslash is trimmed so that "D:\ALDEREL\" and "D:\ALDEREL" compare the same
            // below.
            var target = InstallPath.Text.Trim().TrimEnd('\\');
            string full;
            try
            {
                full = Path.GetFullPath(target);
            }
            catch
            {
                message = "That is not a valid folder path.";
                return false;
            }

            // A full path of three characters or fewer is a bare drive root such as "D:\", which
            // is refused along with relative input.
            if (!Path.IsPathRooted(target) || full.Length <= 3)
            {
                message = "Choose a folder, not the root of a drive.";
                return false;
            }

            var game = Path.GetFullPath(GamePath.Text.Trim().TrimEnd('\\'));
            // Refuses a target inside the game folder, the game folder itself, or a folder that
            // contains it. The added backslash keeps "D:\Games2" from matching "D:\Games". For
            // example, with the game at "D:\Games\EFT", a target of "D:\Games" is refused.
            if (full.StartsWith(game + "\\", StringComparison.OrdinalIgnoreCase) || string.Equals(full, game, StringComparison.OrdinalIgnoreCase) || game.StartsWith(full + "\\", StringComparison.OrdinalIgnoreCase))
            {
                message = "Choose a folder outside your official game folder.";
                return false;
            }

            if (File.Exists(full))
            {
                message = "A file with that name already exists.";
                return false;
            }

            // A missing folder or an empty one is accepted; only a folder with at least one entry
            // is refused.
            if (Directory.Exists(full) && Directory.EnumerateFileSystemEntries(full).Any())
            {
                message = "That folder is not empty. Choose a new or empty folder.";
                return false;
            }

            DriveInfo drive;
            try
            {
                drive = new DriveInfo(Path.GetPathRoot(full));
                if (!drive.IsReady)
                {
                    throw new IOException();
                }
            }
            catch
            {
                message = "That drive is not available.";
                return false;
            }

            // Only NTFS and ReFS pass; the drive's actual format name is shown in the message.
            if (drive.DriveFormat != "NTFS" && drive.DriveFormat != "ReFS")
            {
                message = "The drive is " + drive.DriveFormat + "; the game needs an NTFS drive.";
                return false;
            }

            // Compared against the same estimate shown on the page, which changes as components
            // are toggled.
            if (drive.AvailableFreeSpace < NeededBytes())
            {
                message = "Not enough space: needs " + Fmt.Bytes(NeededBytes()) + ", " + Fmt.Bytes(drive.AvailableFreeSpace) + " free.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Redraws the space text and bar for the drive under the current path, then shows
        /// LocationValid's verdict. Any path or drive error only blanks the free-space line; the
        /// validity message still appears.
        /// </summary>
        void UpdateLocation()
        {
            if (_manifest == null)
            {
                return;
            }

            var need = NeededBytes();
            SpaceNeed.Text = "Needs about " + Fmt.Bytes(need) + (_devSkipAssets ? " (dev: assets skipped)" : "");

            try
            {
                var root = Path.GetPathRoot(Path.GetFullPath(InstallPath.Text.Trim()));
                var drive = new DriveInfo(root);
                if (drive.IsReady)
                {
                    SpaceFree.Text = Fmt.Bytes(drive.AvailableFreeSpace) + " free of " + Fmt.Bytes(drive.TotalSize) + " on " + root.TrimEnd('\\');
                    // Before the first layout pass the track has no width, so a fallback of 560 px
                    // is used to keep the bars from drawing at zero width.
                    var barWidth = Math.Max(0, ((FrameworkElement)SpaceUsedBar.Parent).ActualWidth);
                    if (barWidth < 1)
                    {
                        barWidth = 560;
                    }

                    // For example, a 1000 GB drive with 400 GB free gives usedFrac 0.6, so on a
                    // 560 px track the used bar is 336 px wide.
                    var usedFrac = 1.0 - (double)drive.AvailableFreeSpace / drive.TotalSize;
                    SpaceUsedBar.Width = barWidth * usedFrac;
                    // The need bar runs from the start of the track to where the drive would be
                    // after installing, capped at the track width. With the same drive and 100 GB
                    // needed, that is min(560, 336 + 56) = 392 px.
                    SpaceNeedBar.Width = Math.Min(barWidth, barWidth * usedFrac + barWidth * need / drive.TotalSize);
                    SpaceNeedBar.Opacity = 0.9;
                    // The used bar is drawn on top, so only the part of the need bar past it
                    // shows, as the accent-coloured slice this install will take.
                    Panel.SetZIndex(SpaceUsedBar, 1);
                }
            }
            catch
            {
                SpaceFree.Text = "";
            }

            // Validity is checked even when the drive lookup failed above, so the user still sees
            // why the path is rejected.
            var ok = LocationValid(out var why);
            LocationMessage.Text = ok ? "Looks good. Your official game stays where it is." : why;
            LocationMessage.Foreground = ok ? (Brush)FindResource("Ok") : (Brush)FindResource("Bad");
            UpdateNext();
        }

        // ------------------------------------------------------------------
        // Step 4: components
        // ------------------------------------------------------------------
        readonly List<CheckBox> _componentBoxes = new List<CheckBox>();

        /// <summary>
        /// Builds one card per manifest component, storing the ComponentInfo in each switch's Tag;
        /// SelectedComponents reads the selection back from those Tags. Cards are built once per
        /// window.
        /// </summary>
        void BuildComponents()
        {
            foreach (var comp in _manifest.Components)
            {
                var card = new Border { Style = (Style)FindResource("Card"), Margin = new Thickness(0, 0, 0, 10) };
                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                // Required components are checked and locked; the others start at their manifest
                // default.
                var box = new CheckBox
                {
                    Style = (Style)FindResource("Switch"),
                    IsChecked = comp.Required || comp.Default,
                    IsEnabled = !comp.Required,
                    Tag = comp,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 2, 0, 0),
                };
                // The headless component is forced off and locked when HeadlessHost.RamOk fails;
                // the tooltip reports the machine's RAM as a whole number of GB.
                if (comp.Id == HeadlessHost.ComponentId && !HeadlessHost.RamOk())
                {
                    box.IsChecked = false;
                    box.IsEnabled = false;
                    box.ToolTip = string.Format("Needs 32 GB of RAM; this PC has {0:0} GB.", HeadlessHost.TotalRamGb());
                }

                // Both toggles refresh the total line, which is how the disk-space estimate
                // follows the selection.
                box.Checked += (_, _) => UpdateComponentsTotal();
                box.Unchecked += (_, _) => UpdateComponentsTotal();
                _componentBoxes.Add(box);
                grid.Children.Add(box);

                var text = new StackPanel { Margin = new Thickness(4, 0, 12, 0) };
                var titleLine = new StackPanel { Orientation = Orientation.Horizontal };
                titleLine.Children.Add(new TextBlock { Text = comp.Title, Style = (Style)FindResource("Body"), FontFamily = (FontFamily)FindResource("DisplayFont"), FontSize = 15 });
                if (comp.Required)
                {
                    titleLine.Children.Add(new Border
                    {
                        CornerRadius = new CornerRadius(8),
                        Padding = new Thickness(7, 1, 7, 2),
                        Margin = new Thickness(10, 0, 0, 0),
                        Background = (Brush)FindResource("AccentSoft"),
                        VerticalAlignment = VerticalAlignment.Center,
                        Child = new TextBlock { Text = "Required", FontSize = 10.5, Foreground = (Brush)FindResource("Accent"), FontFamily = (FontFamily)FindResource("DisplayFont") },
                    });
                }

                text.Children.Add(titleLine);
                text.Children.Add(new TextBlock { Text = comp.Description, Style = (Style)FindResource("Small"), Margin = new Thickness(0, 3, 0, 0) });
                Grid.SetColumn(text, 1);
                grid.Children.Add(text);

                var size = new TextBlock
                {
                    Text = Fmt.Bytes(comp.UnpackedBytes),
                    Style = (Style)FindResource("Small"),
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 2, 0, 0),
                };
                Grid.SetColumn(size, 2);
                grid.Children.Add(size);

                card.Child = grid;
                // Clicking anywhere on the card flips its switch, but only while the switch is
                // enabled, so required and locked components cannot be changed this way.
                card.MouseLeftButtonUp += (_, _) =>
                {
                    if (box.IsEnabled)
                    {
                        box.IsChecked = !box.IsChecked.GetValueOrDefault();
                    }
                };
                ComponentList.Children.Add(card);
            }
        }

        /// <summary>
        /// Before the cards exist, returns the manifest's required and default components;
        /// afterwards, returns whatever is checked, in manifest order.
        /// </summary>
        List<ComponentInfo> SelectedComponents()
        {
            if (_componentBoxes.Count == 0)
            {
                return _manifest.Components.Where(c => c.Required || c.Default).ToList();
            }

            return _componentBoxes
                .Where(b => b.IsChecked.GetValueOrDefault())
                .Select(b => (ComponentInfo)b.Tag)
                .ToList();
        }

        /// <summary>
        /// Reports the count and the component size separately from the game copy size; the
        /// dev-mode skip is not applied here.
        /// </summary>
        void UpdateComponentsTotal()
        {
            var sel = SelectedComponents();
            ComponentsTotal.Text = string.Format("{0} of {1} selected  ·  {2} of mods on top of the {3} game copy", sel.Count, _manifest.Components.Count, Fmt.Bytes(sel.Sum(c => c.UnpackedBytes)), Fmt.Bytes(_manifest.Eft.Bytes));
        }

        // ------------------------------------------------------------------
        // Step 5: play style
        // ------------------------------------------------------------------
        PlayMode Mode =>
            ModeHost.IsChecked.GetValueOrDefault() ? PlayMode.Host
            : ModeJoin.IsChecked.GetValueOrDefault() ? PlayMode.Join
            : PlayMode.Solo;

        /// <summary>
        /// Checked fires for the newly selected radio button only. Mode gives Host priority over
        /// Join, then falls back to Solo, so exactly one panel shows. The IsLoaded guard skips the
        /// Checked events raised while the window is being built.
        /// </summary>
        void ModeChanged(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded)
            {
                return;
            }

            HostPanel.Visibility = Mode == PlayMode.Host ? Visibility.Visible : Visibility.Collapsed;
            JoinPanel.Visibility = Mode == PlayMode.Join ? Visibility.Visible : Visibility.Collapsed;

            // The host address is pre-filled with the first local address, but only when the box
            // is blank, so a typed address is kept.
            if (Mode == PlayMode.Host && string.IsNullOrWhiteSpace(HostAddress.Text))
            {
                HostAddress.Text = Net.LocalAddresses().FirstOrDefault()?.Address ?? "";
            }

            // The join address is pre-filled from the manifest's default server, if there is one,
            // only while the box is empty.
            if (Mode == PlayMode.Join && string.IsNullOrWhiteSpace(JoinAddress.Text))
            {
                JoinAddress.Text = _manifest?.DefaultServer ?? "";
            }

            if (HostPanel.Visibility == Visibility.Visible)
            {
                AnimateIn(HostPanel);
            }

            if (JoinPanel.Visibility == Visibility.Visible)
            {
                AnimateIn(JoinPanel);
            }

            // Re-runs validation for the new mode; AddressChanged accepts null arguments because
            // it never reads them.
            AddressChanged(null, null);
        }

        /// <summary>
        /// One chip per local address, labelled VPN or LAN. Clicking a chip copies its address into
        /// the host box, which fires AddressChanged and re-validates.
        /// </summary>
        void BuildAddressChips()
        {
            foreach (var a in Net.LocalAddresses())
            {
                var chip = new Button
                {
                    Cursor = Cursors.Hand,
                    Margin = new Thickness(0, 0, 8, 8),
                    ToolTip = a.Label,
                    Focusable = false,
                };

                chip.Template = ChipTemplate();
                chip.Content = a.Address + "  ·  " + (a.IsVpn ? "VPN" : "LAN");

                // Each chip's handler captures its own copy of the address.
                var addr = a.Address;
                chip.Click += (_, _) => HostAddress.Text = addr;
                AddressChips.Children.Add(chip);
            }
        }

        /// <summary>
        /// Creates a pill-shaped button template in code. The TextBlock shows the button's Content
        /// through a template binding, so Content must be text.
        /// </summary>
        ControlTemplate ChipTemplate()
        {
            var template = new ControlTemplate(typeof(Button));
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(12));
            border.SetValue(Border.PaddingProperty, new Thickness(10, 4, 10, 5));
            border.SetValue(Border.BackgroundProperty, FindResource("Surface2"));
            border.SetValue(Border.BorderBrushProperty, FindResource("Line"));
            border.SetValue(Border.BorderThicknessProperty, new Thickness(1));

            var text = new FrameworkElementFactory(typeof(TextBlock));
            text.SetValue(TextBlock.TextProperty, new TemplateBindingExtension(ContentControl.ContentProperty));
            text.SetValue(TextBlock.FontSizeProperty, 12.0);
            text.SetValue(TextBlock.ForegroundProperty, FindResource("Text"));
            border.AppendChild(text);

            template.VisualTree = border;
            return template;
        }

        void AddressChanged(object sender, TextChangedEventArgs e)
        {
            if (!IsLoaded)
            {
                return;
            }

            // Solo is always valid. The message clears when the address parses and turns red text
            // when it does not.
            ModeValid(out var why);
            ModeMessage.Text = why ?? "";
            ModeMessage.Foreground = (Brush)FindResource("Bad");
            // Any earlier Test result is cleared, because it referred to the address as it was
            // before this edit.
            JoinResult.Text = "";
            UpdateNext();
        }

        /// <summary>
        /// Checks only that Net.TryParseEndpoint accepts the text for the active mode; reachability
        /// is tested separately and never blocks Next.
        /// </summary>
        bool ModeValid(out string message)
        {
            message = null;
            if (Mode == PlayMode.Host && !Net.TryParseEndpoint(HostAddress.Text, out _, out _))
            {
                message = "Enter the address friends will use to reach this PC.";
                return false;
            }

            if (Mode == PlayMode.Join && !Net.TryParseEndpoint(JoinAddress.Text, out _, out _))
            {
                message = "Enter your friend's server address.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// An async void click handler: it parses the join address, shows a connecting line, then
        /// awaits Net.CanConnect with 4000 as its third argument. A failure is shown in amber as a
        /// warning only; Next stays enabled.
        /// </summary>
        private async void TestJoin(object sender, RoutedEventArgs e)
        {
            if (!Net.TryParseEndpoint(JoinAddress.Text, out var host, out var port))
            {
                JoinResult.Text = "That address doesn't look right.";
                JoinResult.Foreground = (Brush)FindResource("Bad");
                return;
            }

            JoinResult.Text = "Connecting to " + host + ":" + port + "…";
            JoinResult.Foreground = (Brush)FindResource("Muted");
            var ok = await Net.CanConnect(host, port, 4000);
            JoinResult.Text = ok ? "Reached the server at " + host + ":" + port + "." : "Couldn't reach " + host + ":" + port + ". Your friend's server may be off, or a VPN/firewall is in the way. You can still continue.";
            JoinResult.Foreground = (Brush)FindResource(ok ? "Ok" : "Warn");
        }

        // ------------------------------------------------------------------
        // Step 6: the ready card
        // ------------------------------------------------------------------
        void BuildSummary()
        {
            // Both rows and children are cleared, since this runs on every visit to the ready
            // page.
            Summary.Children.Clear();
            Summary.RowDefinitions.Clear();

            // Each row is a label and a value. The host line shows the address and port parsed
            // from the host box, the same way Install parses them.
            Net.TryParseEndpoint(HostAddress.Text, out var hostAddr, out var hostPort);
            var rows = new List<string[]>
            {
                new[] { "Game", GamePath.Text.Trim() + "  ·  " + _manifest.Eft.Display },
                new[] { "Install to", InstallPath.Text.Trim() },
                new[] { "Components", string.Join(", ", SelectedComponents().Select(c => c.Title)) },
                new[] { "Play style", Mode == PlayMode.Host ? "Host for friends  ·  friends connect to " + hostAddr + ":" + hostPort : Mode == PlayMode.Join ? "Join a friend at " + JoinAddress.Text.Trim() : "Just me (server on this PC)" },
                new[] { "Disk space", "about " + Fmt.Bytes(NeededBytes()) },
            };

            // i is the grid row for each pair; labels go in column 0 and values in column 1.
            int i = 0;
            foreach (var row in rows)
            {
                Summary.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var k = new TextBlock { Text = row[0], Style = (Style)FindResource("Small"), Margin = new Thickness(0, 0, 0, 10) };
                var v = new TextBlock { Text = row[1], Style = (Style)FindResource("Body"), Margin = new Thickness(0, 0, 0, 10) };
                Grid.SetRow(k, i);
                Grid.SetRow(v, i);
                Grid.SetColumn(v, 1);
                Summary.Children.Add(k);
                Summary.Children.Add(v);
                i++;
            }
        }

        // ------------------------------------------------------------------
        // Step 7: install
        // ------------------------------------------------------------------
        async Task Install()
        {
            // The location is checked again at click time, since the folder or free space may have
            // changed after page 2; on failure the wizard stays on the ready page.
            if (!LocationValid(out var why))
            {
                MessageBox.Show(why, "ALDEREL Co-op", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Solo keeps the loopback address and port 6969; Host and Join overwrite both with
            // whatever Net.TryParseEndpoint parses from their address box.
            string address = "127.0.0.1";
            int port = 6969;
            if (Mode == PlayMode.Host)
            {
                Net.TryParseEndpoint(HostAddress.Text, out address, out port);
            }
            else if (Mode == PlayMode.Join)
            {
                Net.TryParseEndpoint(JoinAddress.Text, out address, out port);
            }

            // All option values are read here on the UI thread, so the worker never touches a
            // control.
            var options = new InstallOptions
            {
                GameDir = GamePath.Text.Trim().TrimEnd('\\'),
                InstallDir = Path.GetFullPath(InstallPath.Text.Trim().TrimEnd('\\')),
                Components = SelectedComponents(),
                Mode = Mode,
                Address = address,
                Port = port,
                DesktopShortcut = OptDesktop.IsChecked.GetValueOrDefault(),
                StartMenu = OptStartMenu.IsChecked.GetValueOrDefault(),
                Firewall = Mode == PlayMode.Host ? HostFirewall.IsChecked.GetValueOrDefault() : Mode == PlayMode.Join && JoinFirewall.IsChecked.GetValueOrDefault(),
                DevSkipAssets = _devSkipAssets,
            };

            // _installing is set before the page change, so a close attempt from now on goes
            // through the confirmation in OnClosing.
            _installing = true;
            ShowPage(6);
            _cts = new CancellationTokenSource();
            // Progress<T> is created on the UI thread, so each report from the worker is posted
            // back to it and the handler can update controls directly.
            var progress = new Progress<InstallProgress>(p =>
            {
                InstallPhase.Text = p.Phase;
                InstallBar.Value = p.Fraction;
                // The fraction is floored, so 0.426 shows as "42%"; 100% appears only when the
                // fraction reaches 1.
                InstallPercent.Text = Math.Floor(p.Fraction * 100) + "%";
                InstallDetail.Text = p.Detail ?? "";
                InstallItem.Text = p.Item ?? "";

                // The taskbar progress object is created on the first report and then reused for
                // the rest of the run.
                if (TaskbarItemInfo == null)
                {
                    TaskbarItemInfo = new System.Windows.Shell.TaskbarItemInfo();
                }

                TaskbarItemInfo.ProgressState = System.Windows.Shell.TaskbarItemProgressState.Normal;
                TaskbarItemInfo.ProgressValue = p.Fraction;
            });

            InstallResult result = null;
            Exception error = null;
            bool cancelled = false;
            try
            {
                var engine = new InstallEngine(_manifest, _payloadDir, options, progress, _cts.Token);
                // The engine is created on the UI thread but runs on a worker; its exceptions come
                // back through the await.
                result = await Task.Run(() => engine.Run());
            }
            catch (OperationCanceledException)
            {
                // Cancellation is told apart from failure, so the done page can show a warning
                // rather than an error.
                cancelled = true;
            }
            catch (Exception ex)
            {
                error = ex;
            }

            _installing = false;
            // Success means only that Run returned a result; a cancelled or failed run leaves
            // result null.
            _installSucceeded = result != null;

            if (TaskbarItemInfo != null)
            {
                TaskbarItemInfo.ProgressState = System.Windows.Shell.TaskbarItemProgressState.None;
            }

            // Taskbar progress is reset first, so the taskbar bar disappears whatever the outcome.
            ShowDone(result, error, cancelled, options);
        }

        void ShowDone(InstallResult result, Exception error, bool cancelled, InstallOptions o)
        {
            // ShowPage runs first, so the rail is redrawn using the _installSucceeded value set by
            // Install.
            ShowPage(7);
            DoneCards.Children.Clear();

            if (result == null)
            {
                DoneRing.Stroke = (Brush)FindResource(cancelled ? "Warn" : "Bad");
                DoneGlyph.Stroke = DoneRing.Stroke;
                DoneGlyph.Data = (Geometry)FindResource(cancelled ? "GlyphBang" : "GlyphCross");
                DoneTitle.Text = cancelled ? "Installation cancelled" : "Installation didn't finish";
                // Only a failure shows the exception message; a cancellation instead states that
                // the new folder was removed.
                DoneLead.Text = (cancelled ? "Nothing was kept: the new folder was removed. " : (error?.Message + " ")) + "Your official game was not touched. You can run Setup again any time.";
                // Clearing OptLaunch turns off the launch-on-Finish option after a failure; Next
                // also checks _installSucceeded.
                OptLaunch.IsChecked = false;
            }
            else
            {
                DoneTitle.Text = "You're all set";
                DoneLead.Text = o.Mode == PlayMode.Host
                    ? "Open ALDEREL Co-op and press Play: it starts your server and the ALDEREL launcher. Friends install the same pack and choose \"Join a friend\"."
                    : o.Mode == PlayMode.Join
                        ? "Open ALDEREL Co-op, press Play and log in on your friend's server. In the game, use Fika's raid list to join your friend's raid."
                        : "Open ALDEREL Co-op and press Play: it starts your server and the ALDEREL launcher.";

                // Only hosts get the address card, built from the parsed address and port that
                // were passed to the engine.
                if (o.Mode == PlayMode.Host)
                {
                    DoneCards.Children.Add(InfoCard("Give your friends this address", o.Address + ":" + o.Port, "They also need UDP 25565 reachable on whoever hosts a raid. Over the internet without a VPN, forward TCP 6969 and UDP 25565 on your router."));
                }

                // Solo and Host both run a local server, so both get the admin login card; Join
                // does not.
                if (o.Mode != PlayMode.Join)
                {
                    DoneCards.Children.Add(InfoCard("Server web admin", "alderel  /  " + result.AdminPassword, "Saved in \"Server admin login.txt\" in the install folder. Only reachable from this PC by default."));
                }

                foreach (var note in result.Notes)
                {
                    DoneCards.Children.Add(InfoCard("Note", note, null));
                }

                // The "open now" checkbox mirrors the one on the way in.
                var launchNow = new CheckBox { Style = (Style)FindResource("Switch"), Content = "Open ALDEREL Co-op now", IsChecked = OptLaunch.IsChecked, Margin = new Thickness(2, 8, 0, 0) };
                // This switch and OptLaunch are kept in step, because Next reads OptLaunch when
                // Finish is pressed.
                launchNow.Checked += (_, _) => OptLaunch.IsChecked = true;
                launchNow.Unchecked += (_, _) => OptLaunch.IsChecked = false;
                DoneCards.Children.Add(launchNow);
            }

            // A little ring + glyph animation for the celebration.
            var enter = new DoubleAnimation(20, 0, TimeSpan.FromMilliseconds(520))
            {
                BeginTime = TimeSpan.FromMilliseconds(180),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            };

            // The glyph has a dash array of 20 in XAML, so moving the dash offset from 20 to 0
            // draws the check or cross in after a 180 ms delay, while the ring fades in.
            DoneGlyph.BeginAnimation(System.Windows.Shapes.Shape.StrokeDashOffsetProperty, enter);
            DoneRing.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(300)));
        }

        /// <summary>
        /// The value sits in a read-only TextBox so it can be selected and copied; a null note adds
        /// no third line.
        /// </summary>
        Border InfoCard(string label, string value, string? note)
        {
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = label.ToUpperInvariant(), Style = (Style)FindResource("Label") });
            panel.Children.Add(new TextBox
            {
                Text = value,
                IsReadOnly = true,
                Margin = new Thickness(0, 6, 0, 0),
                FontFamily = new FontFamily("Cascadia Mono, Consolas"),
                FontSize = 14,
            });
            if (note != null)
            {
                panel.Children.Add(new TextBlock { Text = note, Style = (Style)FindResource("Small"), Margin = new Thickness(0, 6, 0, 0) });
            }

            return new Border { Style = (Style)FindResource("Card"), Margin = new Thickness(0, 0, 0, 10), Child = panel };
        }

        // ------------------------------------------------------------------
        // Screenshot maker: walk through the wizard and save a PNG of each
        // page, rendering the window's own content at 1.5x. Each shot waits
        // 700 ms first so the page animations have settled.
        // ------------------------------------------------------------------
        public async Task Snapshot(string dir, string installTo)
        {
            // Creates the output folder if it is missing; each page is saved as a PNG named after
            // its step.
            Directory.CreateDirectory(dir);

            // Waits 700 ms, then renders the window content without its outer margin at 1.5 times
            // scale. 144 DPI against 96 keeps the layout in device-independent units while the
            // bitmap gets 1.5 pixels per unit. The margin is put back afterwards.
            async Task Shot(string name)
            {
                await Task.Delay(700);
                var host = (FrameworkElement)Content;
                var margins = host.Margin;
                host.Margin = new Thickness(0); // render without the outer margin
                UpdateLayout();
                const double scale = 1.5;
                var bmp = new RenderTargetBitmap(
                    (int)(host.ActualWidth * scale),
                    (int)(host.ActualHeight * scale),
                    96 * scale,
                    96 * scale,
                    PixelFormats.Pbgra32);
                bmp.Render(host);
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bmp));
                using (var fs = File.Create(Path.Combine(dir, name + ".png")))
                {
                    encoder.Save(fs);
                }

                host.Margin = margins;
            }

            await Shot("0-welcome");

            ShowPage(1);
            // ShowPage(1) starts the game check without awaiting it, so this polls every 200 ms
            // until the rows exist and the check has finished.
            while (_checking || GameChecks.Children.Count == 0)
            {
                await Task.Delay(200);
            }

            await Shot("1-game");

            // The install path is set before the location page opens, so ShowPage keeps it instead
            // of picking a default.
            InstallPath.Text = installTo;
            ShowPage(2);
            await Shot("2-location");

            ShowPage(3);
            await Shot("3-components");

            ShowPage(4);
            // Each radio change fires ModeChanged, which shows the matching panel before the shot
            // is taken.
            ModeHost.IsChecked = true;
            await Shot("4-mode-host");
            ModeJoin.IsChecked = true;
            JoinAddress.Text = "203.0.113.56";
            await Shot("4-mode-join");
            ModeSolo.IsChecked = true;

            ShowPage(5);
            await Shot("5-ready");

            // Fake a mid-install frame for the showcase.
            ShowPage(6);
            InstallPhase.Text = "Copying game files";
            InstallBar.Value = 0.42;
            InstallPercent.Text = "42%";
            InstallDetail.Text = "36.6 GB of 87.2 GB  ·  412.0 MB/s  ·  about 2 min 3 s left";
            InstallItem.Text = "EscapeFromTarkov_Data/StreamingAssets/Windows/maps/shoreline_preset.bundle";
            await Shot("6-install");

            // Setting the flag first makes the rail draw every step as done on the final
            // screenshot.
            _installSucceeded = true;
            ShowDone(new InstallResult { AdminPassword = "ADMIN_PASSWORD_PLACEHOLDER" }, null, false, new InstallOptions { Mode = PlayMode.Host, Address = "203.0.113.79", Port = 6969 });
            await Shot("7-done");

            Close();
        }

        // ------------------------------------------------------------------
        // Window chrome
        // ------------------------------------------------------------------
        void Drag(object sender, MouseButtonEventArgs e)
        {
            // DragMove needs the left button held, so the move starts only while it is still down.
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        void Minimize(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        void CloseClicked(object sender, RoutedEventArgs e)
        {
            Close();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // While installing, closing is always cancelled here. A Yes only triggers
            // cancellation; the run then ends through Install's cancel path and the done page,
            // after which the window can be closed normally.
            if (_installing)
            {
                e.Cancel = true;
                if (MessageBox.Show(this, "Stop the installation? The new folder will be removed; your official game is not affected.", "ALDEREL Co-op", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    _cts?.Cancel();
                }

                return;
            }

            base.OnClosing(e);
        }

        // ------------------------------------------------------------------
        // Folder pickers
        // ------------------------------------------------------------------
        static string PickFolder(string description, string start)
        {
            // Uses the Windows Forms folder dialog, disposed after each use, and returns null when
            // the user cancels.
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                dialog.Description = description;
                dialog.ShowNewFolderButton = true;
                try
                {
                    // The starting path is used only if it is an existing folder; any path error
                    // is swallowed and the dialog opens at its default location.
                    if (!string.IsNullOrWhiteSpace(start) && Directory.Exists(start))
                    {
                        dialog.SelectedPath = start;
                    }
                }
                catch
                {
                    // keep the dialog default
                }

                return dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK ? dialog.SelectedPath : null;
            }
        }
    }
}
