/*
 * Handles page switching. Each ShowX method creates a new view, subscribes its events to the
 * action methods as fire-and-forget calls, and passes the view to Show. Show closes the mod pages
 * panel, refreshes the rail and mod pages, swaps PageHost's content and sets the title.
 * ShowServerPage picks home, profiles or profile from the selected server and profile.
 * TryAutoConnectAsync shows a spinner page, then opens the profile page on success or returns home
 * with a toast.
 */
using Avalonia;
using Avalonia.Threading;
using CydeLia.Core.Configuration;
using CydeLia.Core.Helpers;
using CydeLia.Core.ALDEREL;
using CydeLia.Launcher.Controls;
using CydeLia.Launcher.Views;
using CydeLia.Launcher.Views.Dialogs;
using Avalonia.Layout;
using Avalonia.Media;
using Arc = Avalonia.Controls.Shapes.Arc;
using Avalonia.Controls;

namespace CydeLia.Launcher;

public partial class MainWindow
{
    /// <summary>
    /// The delay the connect and login paths wait before their real work, so a dialog never opens
    /// and closes within 250 ms.
    /// </summary>
    private static readonly TimeSpan DialogFlashGuard = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// The process ID in the file name gives each running instance its own icon file.
    /// </summary>
    private static readonly string TrayIconPath = Path.Join(
        Path.GetTempPath(),
        "ALDEREL.Launcher",
        $"alderel-logo-{Environment.ProcessId}.ico");

    private void RefreshShell()
    {
        Rail.Refresh();
        ModPages.Refresh();
    }

    private void ShowHome()
    {
        var home = new HomeView();
        // Each returned task is discarded, so the handler returns at once and the action runs on
        // its own.
        home.AddServerRequested += () => _ = AddServerAsync();
        home.EditRequested += server => _ = EditServerAsync(server);
        home.RemoveRequested += server => _ = RemoveServerAsync(server);
        home.ServerSelected += server => _ = ConnectAsync(server);
        Show(home, LauncherPage.Home);
    }

    private void ShowProfiles()
    {
        var profiles = new ProfilesView();
        profiles.DisconnectRequested += Disconnect;
        profiles.CreateRequested += () => _ = CreateProfileAsync();
        profiles.LoginRequested += () => _ = LoginWithUsernameAsync();
        profiles.RemoveRequested += profile => _ = RemoveProfileAsync(profile);
        profiles.ProfileSelected += profile => _ = LoginAsync(profile);
        Show(profiles, LauncherPage.Profiles);
    }

    private void ShowProfile()
    {
        var profile = new ProfileView();
        profile.LogoutRequested += () => {
            _state.SetSelectedProfile(null);
            ShowServerPage();
        };
        Show(profile, LauncherPage.Profile);
    }

    private void ShowSettings()
    {
        var settings = new SettingsView();
        // Rebuilding the settings page after a locale change makes its strings appear in the new
        // language.
        settings.LocaleChanged += () => ShowSettings();
        settings.BackgroundChanged += RebuildBackdrop;
        Show(settings, LauncherPage.Settings);
    }

    private void ShowInfo()
    {
        Show(new InfoView(), LauncherPage.Info);
    }

    private void ShowServerPage()
    {
        if (_state.SelectedServer is null)
        {
            ShowHome();
        }
        else if (_state.SelectedProfile is null)
        {
            ShowProfiles();
        }
        else
        {
            ShowProfile();
        }
    }

    private void Show(Control page, LauncherPage kind)
    {
        // The panel is closed before RefreshShell so the rail and mod pages show the closed state.
        _state.SetModPagesPanelOpen(false);
        RefreshShell();
        PageHost.Content = page;
        Title = _title.For(kind);
    }

    private async Task TryAutoConnectAsync()
    {
        LauncherSettings settings = _config.GetConfig();
        // Auto-connect is skipped if it was already attempted, if it is turned off, or if there is
        // no preferred profile.
        if (_state.AutoConnectAttempted || !settings.AutoConnectLastProfile || settings.PreferredProfile is null)
        {
            return;
        }

        // PageHost is set directly rather than through Show, so the title and shell stay as they
        // were while connecting.
        PageHost.Content = Connecting(_locale.Get("auto_connect_connecting"));

        // Success returns before the final ShowHome; every other outcome ends on home, and a
        // result not listed here goes there without a toast.
        switch (await _session.TryAutoConnectAsync())
        {
            case AutoConnectResult.Success:
                ShowProfile();
                return;
            case AutoConnectResult.ServerUnavailable:
                ToastHost.Show(_locale.Get("auto_connect_server_missing"), ToastSeverity.Warning);
                break;
            case AutoConnectResult.ProfileMissing:
                ToastHost.Show(_locale.Get("auto_connect_profile_missing"), ToastSeverity.Warning);
                break;
            case AutoConnectResult.ConnectionFailed:
            case AutoConnectResult.LoginFailed:
                ToastHost.Show(_locale.Get("auto_connect_failed"), ToastSeverity.Error);
                break;
        }

        ShowHome();
    }

    /// <summary>
    /// The spinner is an Arc with the "spinner" class and its own RotateTransform, and sits above
    /// the centered status text.
    /// </summary>
    private static Control Connecting(string text) => new StackPanel
    {
        Margin = new Thickness(16, 44, 16, 8), Spacing = 16,
        Children =
        {
            new Arc { Classes = { "spinner" }, HorizontalAlignment = HorizontalAlignment.Center, RenderTransform = new RotateTransform() },
            new TextBlock { Text = text, HorizontalAlignment = HorizontalAlignment.Center }
        }
    };
}
