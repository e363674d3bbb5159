/*
 * Builds and runs the window's lifetime. The constructor uses field initializers to pull shared
 * helpers from App.Services, then wires rail buttons, tray callbacks and state changes to
 * UI-thread actions, and starts on the home page. On open, the window restores its saved size
 * centered on its screen. On Linux it then shows a setup dialog when the saved prefix, umu path or
 * Proton version is invalid, and finally attempts auto-connect. On close it saves the window
 * geometry unless an exit was requested. On Windows with CloseToTray set, it cancels the close and
 * hides to a tray icon written to a temp file; otherwise it disposes the tray and deletes that
 * file.
 */
using CydeLia.Core.Configuration;
using CydeLia.Core.Helpers;
using CydeLia.Core.ALDEREL;
using CydeLia.Launcher.Views;
using CydeLia.Launcher.Views.Dialogs;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using Avalonia.Threading;

namespace CydeLia.Launcher;

public partial class MainWindow
{
    /// <summary>
    /// These initializers run before the constructor body, so App.Services must already be built
    /// when the window is created.
    /// </summary>
    private readonly StateHelper _state = App.Services.GetRequiredService<StateHelper>();
    private readonly SessionHelper _session = App.Services.GetRequiredService<SessionHelper>();
    private readonly LocaleHelper _locale = App.Services.GetRequiredService<LocaleHelper>();
    private readonly ConfigHelper _config = App.Services.GetRequiredService<ConfigHelper>();
    private readonly WindowTitle _title = App.Services.GetRequiredService<WindowTitle>();
    private readonly TrayHelper _tray = App.Services.GetRequiredService<TrayHelper>();

    public MainWindow()
    {
        InitializeComponent();

        Topmost = _config.GetConfig().AlwaysTop;

        // The tray callbacks are posted through the dispatcher so Surface and RequestExit run on
        // the UI thread.
        _tray.Configure(
            TrayIconPath,
            () => Dispatcher.UIThread.Post(Surface),
            () => Dispatcher.UIThread.Post(RequestExit));

        Rail.ServersRequested += () => ShowServerPage();
        Rail.SettingsRequested += () => ShowSettings();
        Rail.InfoRequested += () => ShowInfo();
        // Posting lets OnStateChanged be raised from any thread while RefreshShell still runs on
        // the UI thread.
        _state.OnStateChanged += () => Dispatcher.UIThread.Post(RefreshShell);

        Opened += OnOpened;
        Closing += OnClosing;

        ShowHome();
    }

    public void Surface()
    {
        _tray.Hide();
        Show();
        WindowState = WindowState.Normal;
        Activate();
    }

    public void Minimize()
    {
        WindowState = WindowState.Minimized;
    }

    public void RestoreFromMinimized()
    {
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }
    }

    public void RequestExit()
    {
        // The flag is set before Close so that OnClosing skips both saving the geometry and hiding
        // to the tray.
        _exitRequested = true;
        Close();
    }

    private async void OnOpened(object? sender, EventArgs e)
    {
        RestoreSize();

        if (OperatingSystem.IsLinux() && LinuxSettingsInvalid())
        {
            var setup = new LinuxSetupDialog();
            await ShowDialogAsync(setup, setup.Result);
        }

        await TryAutoConnectAsync();
    }

    private void RestoreSize()
    {
        LauncherSettings settings = _config.GetConfig();
        // On first run, the size from the markup is kept and the window is not recentered.
        if (settings.FirstRun)
        {
            return;
        }

        // OnClosing saves the outer frame size, so the chrome is subtracted here: a saved 1000x700
        // frame with 16x39 chrome gives 984x661, raised to MinWidth/MinHeight if smaller.
        Size frame = FrameSize ?? ClientSize;
        Size chrome = frame - ClientSize;

        Width = Math.Max(MinWidth, settings.StartSize.Width - chrome.Width);
        Height = Math.Max(MinHeight, settings.StartSize.Height - chrome.Height);

        Screen? screen = Screens.ScreenFromWindow(this);

        // Width and Height are logical units, so they are scaled to pixels before halving: 984
        // wide at scaling 1.25 offsets the position by 615 pixels from the center. Position is
        // left unchanged when no screen is found.
        Position = screen is not null
            ? screen.WorkingArea.Center -
              new PixelPoint((int) (Width * RenderScaling / 2), (int) (Height * RenderScaling / 2))
            : Position;
    }

    private bool LinuxSettingsInvalid()
    {
        LinuxSettings linux = _config.GetConfig().LinuxSettings;
        return !_config.IsPrefixPathValid(linux.PrefixPath) ||
               !_config.IsUmuPathValid(linux.UmuPath) ||
               !_config.IsProtonVersionValid(linux.ProtonVersion);
    }

    private void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        if (!_exitRequested)
        {
            Size frame = FrameSize ?? ClientSize;
            // The setters take Y before X and height before width.
            _config.SetClientLocation(Position.Y, Position.X);
            _config.SetClientSize((int) frame.Height, (int) frame.Width);
            _config.SetFirstRun(false);
        }

        // Hiding to the tray applies only on Windows, with CloseToTray set, and when no explicit
        // exit was requested.
        if (!_exitRequested && OperatingSystem.IsWindows() && _config.GetConfig().CloseToTray)
        {
            e.Cancel = true;
            Hide();
            // The icon file is written again on each hide; FileMode.Create overwrites any copy
            // already there.
            WriteTrayIcon();
            _tray.Show();
            return;
        }

        _tray.Dispose();
        DeleteTrayIcon();
    }

    private void WriteTrayIcon()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(TrayIconPath)!);
            using Stream asset = AssetLoader.Open(new Uri("avares://ALDEREL.Launcher/Assets/alderel-logo.ico"));
            using var file = new FileStream(TrayIconPath, FileMode.Create, FileAccess.Write, FileShare.Read);
            asset.CopyTo(file);
        }
        catch (Exception ex)
        {
            // Failures are logged rather than thrown, so the close continues without a tray icon
            // file.
            App.Services.GetRequiredService<Microsoft.Extensions.Logging.ILogger<MainWindow>>()
                .LogError("Failed to extract tray icon: {ex}", ex);
        }
    }

    private void DeleteTrayIcon()
    {
        try
        {
            File.Delete(TrayIconPath);
        }
        catch (Exception ex)
        {
            App.Services.GetRequiredService<Microsoft.Extensions.Logging.ILogger<MainWindow>>()
                .LogError("Failed to remove tray icon temp file: {ex}", ex);
        }
    }
}
