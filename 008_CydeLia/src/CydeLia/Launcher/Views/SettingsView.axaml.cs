/*
 * Fills the launcher's settings page from the stored config, and each handler then writes its
 * setting back to ConfigHelper. The _loading flag stays true until the constructor ends, so
 * setting Language and GamePath from code does not change the locale or restart validation. Game
 * path edits restart a half-second timer before ValidateGamePath runs. UpdateGamePathState
 * compares the field with the stored path to decide whether saving is possible. Each
 * troubleshooting action returns a TroubleshootResult, which Report turns into a localized toast.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using CydeLia.Core.Configuration;
using CydeLia.Core.Helpers;
using CydeLia.Core.ALDEREL;
using CydeLia.Launcher.Controls;

namespace CydeLia.Launcher.Views;

/// <summary>
/// Settings tab: panels of launcher settings and troubleshooting actions. Changes that need the shell
/// (locale, background) are raised as events for the main window.
/// </summary>
public partial class SettingsView : UserControl
{
    /// <summary>
    /// The services are resolved from App.Services when the fields are initialized, which is before
    /// InitializeComponent runs. GetRequiredService throws if a service is not registered, so the
    /// container must be built before this view is created.
    /// </summary>
    private readonly ConfigHelper _config = App.Services.GetRequiredService<ConfigHelper>();
    private readonly LocaleHelper _locale = App.Services.GetRequiredService<LocaleHelper>();
    private readonly TroubleshootingHelper _troubleshooting = App.Services.GetRequiredService<TroubleshootingHelper>();

    // Game path validation is debounced so it settles while typing.
    private readonly DispatcherTimer _validateDebounce = new() { Interval = TimeSpan.FromMilliseconds(500) };

    /// <summary>
    /// OnLanguageChanged and OnGamePathPropertyChanged return early while this is true, so the
    /// constructor's own assignments are not treated as user changes.
    /// </summary>
    private bool _loading = true;

    /// <summary>
    /// The scroll-to-top button appears only once the vertical offset passes 300 units.
    /// </summary>
    private const double ScrollTopThreshold = 300;

    private static readonly IBrush SaveReady = Brush.Parse("#0BBA83");
    private static readonly IBrush SaveIdle = Brush.Parse("#42FFFFFF");

    /// <summary>Raised after a locale-affecting setting changes so the shell can refresh all labels.</summary>
    public event Action? LocaleChanged;

    /// <summary>Raised after the background setting changes so the shell applies it immediately.</summary>
    public event Action? BackgroundChanged;

    public SettingsView()
    {
        InitializeComponent();

        var settings = _config.GetConfig();

        CloseToTray.IsChecked = settings.CloseToTray;
        MinimizeOnLaunch.IsChecked = settings.MinimizeOnLaunch;
        CloseOnGameStart.IsChecked = settings.CloseOnGameStart;
        AlwaysOnTop.IsChecked = settings.AlwaysTop;
        // The stored value is still shown on other platforms, but it can only be toggled on
        // Windows.
        AlwaysOnTop.IsEnabled = OperatingSystem.IsWindows();
        UseBackground.IsChecked = settings.UseBackground;
        AutoConnect.IsChecked = settings.AutoConnectLastProfile;
        ClearCache.IsChecked = settings.ClearCacheOnLaunch;
        EnableGamePath.IsChecked = settings.EnableGamePath;
        DebugLogging.IsChecked = settings.DebugLogging;

        // On Linux an auto-sized row is appended, the troubleshooting panel moves to row 3, and
        // the Linux panel is shown with its own settings control.
        if (OperatingSystem.IsLinux())
        {
            Panels.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            Grid.SetRow(TroubleshootingPanel, 3);
            LinuxPanel.IsVisible = true;
            LinuxSettingsHost.Content = new LinuxSettingsPanel();
        }

        // This must run after CloseOnGameStart has been loaded, because the result depends on that
        // checkbox.
        UpdateCloseToTrayAvailability();

        var locales = _locale.GetAvailableLocales()
            .Select(l => new LocaleOption(l.Key, l.Value))
            .ToList();
        Language.ItemsSource = locales;
        // If the stored language tag matches no available locale, FirstOrDefault returns null and
        // nothing is selected.
        Language.SelectedItem = locales.FirstOrDefault(l => l.Tag == settings.Language);

        GamePath.Text = _config.GetGamePath();
        GamePath.PropertyChanged += OnGamePathPropertyChanged;
        // The tick stops the timer first, so validation runs once per pause in typing rather than
        // every 500 ms.
        _validateDebounce.Tick += (_, _) =>
        {
            _validateDebounce.Stop();
            ValidateGamePath();
        };

        Scroller.ScrollChanged += (_, _) => ScrollTop.IsVisible = Scroller.Offset.Y > ScrollTopThreshold;

        // Validation and the save-button state are brought in line before _loading is cleared.
        ValidateGamePath();
        UpdateGamePathState();
        _loading = false;
    }

    // ----- Appearance -----
    /// <summary>
    /// Close-to-tray is only available on Windows, and is disabled while close-on-game-start is on.
    /// </summary>
    private void UpdateCloseToTrayAvailability()
    {
        // For example, on Windows with close-on-game-start checked the box is disabled; on any
        // other OS it is always disabled.
        CloseToTray.IsEnabled = OperatingSystem.IsWindows() && !(CloseOnGameStart.IsChecked ?? false);
    }

    private void OnCloseToTray(object? sender, RoutedEventArgs e) => _config.SetCloseToTray(CloseToTray.IsChecked ?? false);

    private void OnMinimizeOnLaunch(object? sender, RoutedEventArgs e) => _config.SetMinimizeOnLaunch(MinimizeOnLaunch.IsChecked ?? false);

    private void OnCloseOnGameStart(object? sender, RoutedEventArgs e)
    {
        var enabled = CloseOnGameStart.IsChecked ?? false;
        _config.SetCloseOnGameStart(enabled);
        if (enabled)
        {
            // Turning close-on-game-start on clears the tray option, so the two are never shown
            // checked together.
            CloseToTray.IsChecked = false;
        }
        UpdateCloseToTrayAvailability();
    }

    private void OnAlwaysOnTop(object? sender, RoutedEventArgs e)
    {
        var enabled = AlwaysOnTop.IsChecked ?? false;
        // Topmost is applied only when the view is hosted in a Window; the setting is saved either
        // way.
        if (TopLevel.GetTopLevel(this) is Window window)
        {
            window.Topmost = enabled;
        }
        _config.SetAlwaysOnTop(enabled);
    }

    private void OnUseBackground(object? sender, RoutedEventArgs e)
    {
        _config.SetUseBackground(UseBackground.IsChecked ?? false);
        BackgroundChanged?.Invoke();
    }

    private void OnLanguageChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_loading || Language.SelectedItem is not LocaleOption option)
        {
            return;
        }

        // The locale is switched before the event fires, so labels refreshed by the shell read the
        // new language.
        _locale.SetLocale(option.Tag);
        _config.SetLocale(option.Tag);
        LocaleChanged?.Invoke();
    }

    private void OnAutoConnect(object? sender, RoutedEventArgs e)
        => _config.SetAutoConnectLastProfile(AutoConnect.IsChecked ?? false);

    private void OnClearCache(object? sender, RoutedEventArgs e)
        => _config.SetClearCacheOnLaunch(ClearCache.IsChecked ?? false);

    private void OnDebugLogging(object? sender, RoutedEventArgs e)
        => _config.SetDebugLogging(DebugLogging.IsChecked ?? false);

    // ----- Game path -----
    private void OnEnableGamePath(object? sender, RoutedEventArgs e)
    {
        _config.SetEnableGamePath(EnableGamePath.IsChecked ?? false);
        // Reload the field from the config after toggling.
        GamePath.Text = _config.GetGamePath();
        ValidateGamePath();
        UpdateGamePathState();
    }

    private void OnGamePathPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property != OutlinedField.TextProperty || _loading)
        {
            return;
        }

        // Stopping and then starting the timer resets the interval. For example, typing four
        // characters quickly validates once, 500 ms after the last keystroke.
        _validateDebounce.Stop();
        _validateDebounce.Start();
        UpdateGamePathState();
    }

    private void ValidateGamePath()
        => GamePath.HasError = !_config.IsGamePathValid(GamePath.Text ?? "");

    /// <summary>Save is enabled only when the custom path is on and the field differs from the stored path.</summary>
    private void UpdateGamePathState()
    {
        var enabled = EnableGamePath.IsChecked ?? false;
        // The field is compared with GetConfig().GamePath, not GetGamePath(), so an edit counts as
        // changed relative to the saved value.
        var unchanged = GamePath.Text == _config.GetConfig().GamePath;

        GamePathRow.IsEnabled = enabled;
        SaveGamePath.IsEnabled = enabled && !unchanged;
        SaveIcon.Foreground = SaveGamePath.IsEnabled ? SaveReady : SaveIdle;
    }

    private void OnSaveGamePath(object? sender, RoutedEventArgs e)
    {
        // The path is re-validated here because the debounce timer may not have fired since the
        // last edit.
        ValidateGamePath();
        if (GamePath.HasError)
        {
            ToastHost.Show(_locale.Get("setting_save_path_error_1"), ToastSeverity.Error);
            return;
        }

        _config.SetGamePath(GamePath.Text ?? "");
        UpdateGamePathState();
    }

    private async void OnBrowseGamePath(object? sender, RoutedEventArgs e)
    {
        // A null result means the picker was cancelled. A chosen folder goes straight through
        // OnSaveGamePath, including its validation and error toast.
        var folder = await Pickers.PickFolderAsync(this, GamePath.Text);
        if (folder is null)
        {
            return;
        }

        GamePath.Text = folder;
        OnSaveGamePath(sender, e);
    }

    // ----- Troubleshooting -----
    private void OnScrollTop(object? sender, RoutedEventArgs e) => Scroller.ScrollToHome();

    private void OnLoadLiveSettings(object? sender, RoutedEventArgs e)
        => Report(_troubleshooting.LoadLiveSettings(), "setting_load_live_success", "setting_load_live_error_1", "setting_load_live_error_2");

    private void OnClearGameSettings(object? sender, RoutedEventArgs e)
        => Report(_troubleshooting.ClearGameSettings(), "setting_clear_game_success", "setting_clear_game_error_1", "setting_clear_game_error_2");

    private void OnCleanTempFiles(object? sender, RoutedEventArgs e)
        => Report(
            _troubleshooting.CleanTempFiles(),
            "setting_clean_temp_success",
            "setting_clean_temp_error_1",
            "setting_clean_temp_error_2",
            blockedSeverity: ToastSeverity.Warning);

    private async void OnCopyLogs(object? sender, RoutedEventArgs e)
    {
        // Both a clipboard and a storage provider are required; without them the method returns
        // silently, with no toast.
        if (TopLevel.GetTopLevel(this) is not { Clipboard: { } clipboard, StorageProvider: { } storage })
        {
            return;
        }

        var profile = App.Services.GetRequiredService<StateHelper>().SelectedProfile;

        try
        {
            var files = new List<IStorageItem>();
            foreach (var path in _troubleshooting.CollectLogFiles(profile))
            {
                // Paths the storage provider cannot resolve are skipped. The clipboard receives
                // whatever remains, which may be an empty list.
                if (await storage.TryGetFileFromPathAsync(path) is { } file)
                {
                    files.Add(file);
                }
            }

            await clipboard.SetFilesAsync(files);
        }
        catch (Exception)
        {
            // An exception from collecting the logs or writing to the clipboard ends the method
            // here, so the success toast is never shown.
            ToastHost.Show(_locale.Get("setting_copy_logs_error_1"), ToastSeverity.Error);
            return;
        }

        ToastHost.Show(_locale.Get("setting_copy_logs_success"), ToastSeverity.Success);
    }

    private void Report(
        TroubleshootResult result,
        string success,
        string blocked,
        string failed,
        ToastSeverity blockedSeverity = ToastSeverity.Error)
    {
        // Cleaned shows the success key. InUse or NotFound shows the blocked key at
        // blockedSeverity, which is Warning for temp files and Error otherwise. Any other result
        // shows the failed key as an Error.
        switch (result)
        {
            case TroubleshootResult.Cleaned:
                ToastHost.Show(_locale.Get(success), ToastSeverity.Success);
                break;
            case TroubleshootResult.InUse or TroubleshootResult.NotFound:
                ToastHost.Show(_locale.Get(blocked), blockedSeverity);
                break;
            default:
                ToastHost.Show(_locale.Get(failed), ToastSeverity.Error);
                break;
        }
    }
}
