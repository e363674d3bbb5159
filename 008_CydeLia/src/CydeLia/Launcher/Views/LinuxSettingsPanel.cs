/*
 * Edits the Linux launch settings (prefix path, Umu path, launch options, Proton version and
 * GameMode) and stores them through ConfigHelper. Each text field has its own save button: every
 * edit refreshes the button at once, while validation waits for a 500 ms pause in typing. Folder
 * and file pickers and the Proton selection save as soon as the value passes validation, and show
 * a toast when it fails. The _loading flag makes the change handlers ignore values that the
 * constructor or the Proton list loader writes into the controls.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using CydeLia.Core.Configuration;
using CydeLia.Core.Helpers;
using CydeLia.Launcher.Controls;
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;

namespace CydeLia.Launcher.Views;

public partial class LinuxSettingsPanel : UserControl
{
    /// <summary>
    /// Services are resolved from App.Services when the panel is built, so they must be registered
    /// before any panel is created.
    /// </summary>
    private readonly ConfigHelper _config = App.Services.GetRequiredService<ConfigHelper>();
    private readonly LinuxHelper _linux = App.Services.GetRequiredService<LinuxHelper>();
    private readonly LocaleHelper _locale = App.Services.GetRequiredService<LocaleHelper>();
    /// <summary>
    /// While true, the text and Proton change handlers return early, so values set by code are not
    /// treated as user edits or saves.
    /// </summary>
    private bool _loading = true;

    // Save-button icon colours: SaveReady only when the field differs from saved.
    private static readonly IBrush SaveReady = Brush.Parse("#0BBA83");
    private static readonly IBrush SaveIdle = Brush.Parse("#42FFFFFF");

    public bool ShowGameMode
    {
        get => GameMode.IsVisible;
        set => GameMode.IsVisible = value;
    }

    /// <summary>
    /// Checks the stored settings, not the field text, so an invalid value that was never saved
    /// does not count as an error.
    /// </summary>
    public bool HasErrors
    {
        get
        {
            LinuxSettings l = _config.GetConfig().LinuxSettings;
            return !_config.IsPrefixPathValid(l.PrefixPath)
                   || !_config.IsUmuPathValid(l.UmuPath)
                   || !_config.IsProtonVersionValid(l.ProtonVersion);
        }
    }

    public LinuxSettingsPanel()
    {
        InitializeComponent();

        LinuxSettings l = _config.GetConfig().LinuxSettings;
        // An empty stored prefix, or an Umu path that is blank or whitespace, is filled in by
        // auto-detection before the fields are populated.
        if (string.IsNullOrEmpty(l.PrefixPath))
            _config.SetLinuxPrefixPath(_config.TryDetectPrefixFromGamePath());

        if (string.IsNullOrWhiteSpace(l.UmuPath))
            _config.SetLinuxUmuPath(_config.TryDetectUmuPath());

        Prefix.Text = l.PrefixPath;
        Umu.Text = l.UmuPath;
        Launch.Text = l.LaunchSettings;

        // Validate after the user stops typing; refresh save buttons on every change.
        Watch(Prefix, () => Prefix.HasError = !_config.IsPrefixPathValid(Prefix.Text ?? ""));
        Watch(Umu, () => Umu.HasError = !_config.IsUmuPathValid(Umu.Text ?? ""));
        Watch(Launch, null);
               
        Proton.PropertyChanged += OnProtonChanged;

        // Initial (unmarked) error state without the field ever being "changed".
        Prefix.HasError = !_config.IsPrefixPathValid(Prefix.Text ?? "");
        Umu.HasError = !_config.IsUmuPathValid(Umu.Text ?? "");
        UpdateSaveButtons();

        // The constructor does not wait for this, so the Proton list fills in whenever
        // GetProtonVersions completes.
        _ = LoadProtonVersionsAsync();
        CheckGameMode();
        _loading = false;
    }

    private void Watch(OutlinedField field, Action? validate)
    {
        // One timer per field, restarted by every text change, so validate runs once, 500 ms after
        // the last keystroke. For example, keys at 0, 200 and 400 ms are validated at 900 ms.
        var debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        debounce.Tick += (_, _) =>
        {
            // Stopping inside Tick makes the timer fire once per pause instead of repeating.
            debounce.Stop();
            validate?.Invoke();
        };

        field.PropertyChanged += (_, e) =>
        {
            // Only Text changes count, so property changes such as HasError do not restart the
            // timer.
            if (e.Property != OutlinedField.TextProperty || _loading) return;
            debounce.Stop();
            debounce.Start();
            UpdateSaveButtons();
        };
    }

    // Enable each save button only when its field differs from the stored value,
    // and tint the icon accordingly (green "save ready" vs neutral idle).
    private void UpdateSaveButtons()
    {
        LinuxSettings l = _config.GetConfig().LinuxSettings;
        SetSave(SavePrefix, Prefix.Text != l.PrefixPath);
        SetSave(SaveUmu, Umu.Text != l.UmuPath);
        SetSave(SaveLaunch, Launch.Text != l.LaunchSettings);
    }

    private static void SetSave(Button button, bool unsaved)
    {
        // The cast below requires each save button's Content to be a MaterialIcon and throws
        // otherwise.
        button.IsEnabled = unsaved;
        ((MaterialIcon)button.Content!).Foreground = unsaved ? SaveReady : SaveIdle;
    }

    private async Task LoadProtonVersionsAsync(string? select = null)
    {
        var versions = await _linux.GetProtonVersions();

        // This is set only after the await, so assigning ItemsSource and SelectedItem does not
        // reach OnProtonChanged and save the version again.
        _loading = true;
        Proton.ItemsSource = versions;
        string? current = select ?? _config.GetConfig().LinuxSettings.ProtonVersion;
        // If the stored version is not in the discovered list, nothing is selected, and HasError
        // still reflects the stored name.
        Proton.SelectedItem = versions.Contains(current!) ? current : null;
        Proton.HasError = !_config.IsProtonVersionValid(current!);
        _loading = false;
    }

    private void OnProtonChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property != OutlinedSelect.SelectedItemProperty || _loading) return;
        // A null or non-string selection, such as after the list is cleared, is ignored.
        if (Proton.SelectedItem is not string selection) return;

        // Choosing a version saves it at once, because Proton has no separate save button.
        SavePath(Proton, selection, _config.IsProtonVersionValid, _config.SetLinuxProtonVersion);
    }

    // Validate-and-save for path fields. Shows the path error state + a toast on
    // failure, otherwise persists.
    private void SavePath(Control field, string? value, Func<string, bool> isValid, Action<string> save)
    {
        var valid = isValid(value!);

        if (field is OutlinedField path)
            path.HasError = !valid;
        else if (field is OutlinedSelect select)
            select.HasError = !valid;

        // Invalid input is never stored. The field keeps its text and error flag so the user can
        // correct it.
        if (!valid)
        {
            ToastHost.Show(_locale.Get("setting_save_path_error_1"), ToastSeverity.Error);
            return;
        }

        save(value!);
        // Re-reads the stored config so this field's save button matches what is now stored.
        UpdateSaveButtons();
    }

    private void OnSavePrefix(object? sender, RoutedEventArgs e) =>
        SavePath(Prefix, Prefix.Text, _config.IsPrefixPathValid, _config.SetLinuxPrefixPath);

    private void OnSaveUmu(object? sender, RoutedEventArgs e) =>
        SavePath(Umu, Umu.Text, _config.IsUmuPathValid, _config.SetLinuxUmuPath);

    private void OnSaveLaunch(object? sender, RoutedEventArgs e)
    {
        _config.SetLinuxLaunchSettings(Launch.Text ?? "");
        UpdateSaveButtons();
    }

    private async void OnBrowsePrefix(object? sender, RoutedEventArgs e)
    {
        var picked = await Pickers.PickFolderAsync(this, Prefix.Text);
        if (picked is not null)
        {
            // Setting Text triggers the field's Watch handler before the save below. A cancelled
            // picker returns null and changes nothing.
            Prefix.Text = picked;
            OnSavePrefix(sender, e);
        }
    }

    private async void OnBrowseUmu(object? sender, RoutedEventArgs e)
    {
        var picked = await Pickers.PickFileAsync(this, Umu.Text);
        if (picked is not null)
        {
            Umu.Text = picked;
            OnSaveUmu(sender, e);
        }
    }

    private async void OnAddProtonPath(object? sender, RoutedEventArgs e)
    {
        var folder = await Pickers.PickFolderAsync(this, Proton.SelectedItem as string);
        if (folder is null) return;

        // A false result shows a warning and skips the reload. On success the list is reloaded so
        // versions in the new folder can appear.
        if (!_config.AddLinuxProtonSearchPath(folder))
        {
            ToastHost.Show(_locale.Get("setting_save_path_error_2"), ToastSeverity.Warning);
            return;
        }

        ToastHost.Show(_locale.Get("setting_save_path_success"), ToastSeverity.Success);
        await LoadProtonVersionsAsync();
    }

    private void CheckGameMode()
    {
        var available = false;
        try
        {
            var psi = new ProcessStartInfo("gamemoded", "-version")
            {
                RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true
            };
            // Blocks the calling thread until gamemoded exits. A missing executable throws, which
            // leaves available false.
            using var process = Process.Start(psi);
            process?.WaitForExit();
            available = process?.ExitCode == 0;
        }
        catch
        {
            // gamemoded not installed
        }

        // When GameMode is unavailable, the stored flag is forced off and the checkbox is disabled
        // and unchecked.
        if (!available)
            _config.SetLinuxGameMode(false);

        GameMode.IsEnabled = available;
        GameMode.IsChecked = available && _config.GetConfig().LinuxSettings.GameMode;
    }

    /// <summary>
    /// IsChecked is nullable, so only an explicit true turns GameMode on.
    /// </summary>
    private void OnGameMode(object? sender, RoutedEventArgs e) =>
        _config.SetLinuxGameMode(GameMode.IsChecked == true);
}
