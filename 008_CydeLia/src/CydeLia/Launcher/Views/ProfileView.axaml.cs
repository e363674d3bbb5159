/*
 * Fills a profile page from the profile held in shared state, and runs the game start sequence.
 * The constructor reads that profile, ties the experience bar's fill to the panel's size and draws
 * everything once; a later refresh swaps the profile and draws again. OnStartGame locks the
 * controls and awaits StartGameAsync, which checks, optionally wipes, optionally clears the cache,
 * patches, downloads bundles, launches, then either exits the launcher or watches the game. Any
 * failed step ends through Fail with an error toast. A false result leads to a profile refresh and
 * unlocked controls. Logout is only raised as an event for the host.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Microsoft.Extensions.DependencyInjection;
using CydeLia.Core.Configuration;
using CydeLia.Core.Helpers;
using CydeLia.Core.ALDEREL;
using CydeLia.Core.ALDEREL.Bundles;
using CydeLia.Launcher.Controls;
using CydeLia.Launcher.Helpers;
using CydeLia.Launcher.Views.Dialogs;

namespace CydeLia.Launcher.Views;

// The profile page of the launcher. It shows the character, its currencies and level, and the stat grids
// switched between Overall, PMC, and Scav. It also carries the Logout, Wipe and Start controls.
public partial class ProfileView : UserControl
{
    // How long to wait for the game to come up before the launcher gives up closing itself.
    private static readonly TimeSpan GameStartTimeout = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Must match the start icon's colour in the XAML, since UpdateStartButton restores this brush
    /// when wipe is switched off.
    /// </summary>
    private static readonly IBrush StartIconColor = Brush.Parse("#0BBA83");

    /// <summary>
    /// Each inner array is one grid column, read top to bottom. Fill places the four columns at
    /// grid columns 0, 2, 4 and 6, which are the Auto columns of TopStats' seven-column definition.
    /// </summary>
    private static readonly (string Key, string LocaleKey)[][] TopColumns =
    {
        new[] { ("Raids", "profile_stats_raids"), ("RunThrough", "profile_stats_run_through") },
        new[] { ("Survived", "profile_stats_survived"), ("AWOL", "profile_stats_awol") },
        new[] { ("KIA", "profile_stats_kia"), ("MIA", "profile_stats_mia") },
        new[] { ("Kills", "profile_stats_kills"), ("KD", "profile_stats_kd") },
    };

    /// <summary>
    /// Three columns at grid columns 0, 2 and 4, matching the five-column definition of
    /// BottomStats.
    /// </summary>
    private static readonly (string Key, string LocaleKey)[][] BottomColumns =
    {
        new[] { ("SurvivalRate", "profile_stats_survival_rate"), ("LeaveRate", "profile_stats_leave_rate") },
        new[] { ("AverageLifeSpan", "profile_stats_average_life_span"), ("SurvivalsInARow", "profile_stats_survivals_row") },
        new[] { ("Online", "profile_stats_online"), ("AccountLifetime", "profile_stats_account_lifetime") },
    };

    /// <summary>
    /// GetRequiredService throws when a service is not registered, so a missing helper stops the
    /// view from being constructed.
    /// </summary>
    private readonly LocaleHelper _locale = App.Services.GetRequiredService<LocaleHelper>();
    private readonly StateHelper _state = App.Services.GetRequiredService<StateHelper>();
    private readonly ConfigHelper _config = App.Services.GetRequiredService<ConfigHelper>();
    private readonly GameHelper _game = App.Services.GetRequiredService<GameHelper>();
    private readonly SessionHelper _session = App.Services.GetRequiredService<SessionHelper>();

    private MiniProfile _profile;

    public ProfileView()
    {
        InitializeComponent();
        // With no profile selected, an empty MiniProfile is drawn rather than leaving the fields
        // unset.
        _profile = _state.SelectedProfile ?? new MiniProfile();
        // The bar's width is not known until layout, so the fill is worked out again whenever the
        // panel is resized.
        ExpBar.SizeChanged += (_, e) => UpdateExpBar(e.NewSize.Width);
        ShowProfile();
    }

    /// <summary>
    /// Raised by OnLogout; the subscriber does the actual logout.
    /// </summary>
    public event Action LogoutRequested;

    /// <summary>
    /// Null when the view is not hosted in a MainWindow, so every use goes through ?. or a pattern
    /// match.
    /// </summary>
    private MainWindow Window => TopLevel.GetTopLevel(this) as MainWindow;
    private bool WipeOnStart => WipeToggle.IsChecked == true;

    #region Display

    private void ShowProfile()
    {
        WipeBox.IsVisible = !_profile.Wipe;
        NameIcon.Foreground = Brush.Parse(ModPageVisual.GetColor(_profile.Username));
        // The literal "unknown" nickname is shown as the localized no-character text.
        Nickname.Text = _profile.Nickname == "unknown" ? _locale.Get("profile_no_character") : _profile.Nickname;
        Card.Show(_profile, true);

        var currency = _profile.ProfileCurrency;
        // Cleared first so that drawing again after a refresh does not add the currencies twice.
        Currencies.Children.Clear();
        foreach (var value in new[] { $"₽: {currency.Roubles}", $"$: {currency.Dollars}", $"€: {currency.Euros}", $"GP: {currency.GP}" })
        {
            Currencies.Children.Add(new TextBlock { Classes = { "h6" }, Text = value });
        }

        CurrentLevel.Text = $"{_locale.Get("profile_level")}: {_profile.CurrentLevel}";
        NeededExp.Text = $"{_locale.Get("profile_needed_exp")}: {_profile.NextLevel}";
        NextLevel.Text = $"{_locale.Get("profile_next_level")}: {_profile.CurrentLevel + 1}";
        UpdateExpBar(ExpBar.Bounds.Width);

        var stats = _profile.ProfileStats;
        // The grids follow whichever tab is checked, so a refresh keeps the tab the user was on.
        ShowStats(PmcTab.IsChecked == true
            ? stats.Pmc
            : ScavTab.IsChecked == true ? stats.Scav : stats.Overall);
    }

    // The fill is a width, set in pixels, because the panel has no percentage sizing.
    private void UpdateExpBar(double width)
    {
        // With CurrentExp 1500 and NextLevel 6000 the ratio is 0.25, so 25 percent, and a
        // 400-pixel bar gets a 100-pixel fill. Experience above NextLevel clamps to a full bar,
        // and NextLevel 0 gives an empty bar instead of a division by zero.
        var percentage = _profile.NextLevel > 0 ? Math.Clamp((double)_profile.CurrentExp / _profile.NextLevel, 0, 1) * 100 : 0;
        ExpFill.Width = width * percentage / 100;
    }

    private void OnTabChanged(object sender, RoutedEventArgs e)
    {
        // IsCheckedChanged fires for the tab being unchecked as well; only the newly checked one
        // redraws. The TopStats check skips calls made before the grid is available.
        if (sender is not RadioButton { IsChecked: true } || TopStats == null)
        {
            return;
        }

        var stats = _profile.ProfileStats;
        ShowStats(sender == PmcTab ? stats.Pmc : sender == ScavTab ? stats.Scav : stats.Overall);
    }

    private void ShowStats(IReadOnlyDictionary<string, string> stats)
    {
        Fill(TopStats, TopColumns, stats);
        Fill(BottomStats, BottomColumns, stats);
    }

    // Each column stacks a caption over its value for every stat in it; a stat the profile lacks reads as a dash.
    private void Fill(Grid grid, (string Key, string LocaleKey)[][] columns, IReadOnlyDictionary<string, string> stats)
    {
        grid.Children.Clear();
        for (var column = 0; column < columns.Length; column++)
        {
            var cell = new StackPanel { Classes = { "stat" } };
            foreach (var (key, localeKey) in columns[column])
            {
                cell.Children.Add(new TextBlock { Classes = { "caption" }, Text = _locale.Get(localeKey) + ":" });
                cell.Children.Add(new TextBlock { Classes = { "h6" }, Text = stats.TryGetValue(key, out var value) ? value : "—", Margin = new Thickness(0, -8, 0, 0) });
            }

            // Doubling skips the star spacer columns, so column 2 lands in grid column 4.
            Grid.SetColumn(cell, column * 2);
            grid.Children.Add(cell);
        }
    }

    /// <summary>
    /// Only switching wipe on asks for confirmation. The dialog's answer is written back to the
    /// toggle, so declining unchecks it, and switching it off needs no dialog.
    /// </summary>
    private async void OnWipeToggled(object sender, RoutedEventArgs e)
    {
        if (WipeOnStart && Window is { } window)
        {
            var dialog = new WipeDialog(_profile.Username);
            WipeToggle.IsChecked = await window.ShowDialogAsync<bool>(dialog, dialog.Result);
        }

        UpdateStartButton();
    }

    /// <summary>
    /// The glyph, danger class, caption and icon colour all derive from the toggle, so this runs
    /// after every toggle change.
    /// </summary>
    private void UpdateStartButton()
    {
        WipeGlyph.Data = (Geometry)this.FindResource(WipeOnStart ? "IconCheckBox" : "IconCheckBoxBlank");
        StartButton.Classes.Set("danger", WipeOnStart);
        StartText.Text = _locale.Get(WipeOnStart ? "profile_wipe_and_start" : "profile_start_game").ToUpperInvariant();
        StartIcon.Foreground = WipeOnStart ? Brushes.Black : StartIconColor;
    }

    // Starting is a sequence of awaited work, so the buttons and the navigation are closed for the
    // duration of it.
    private void SetBusy(bool busy)
    {
        LogoutButton.IsEnabled = !busy;
        StartButton.IsEnabled = !busy;
        WipeToggle.IsEnabled = !busy;
        _state.SetAllowNavigation(!busy);
    }

    #endregion

    #region Game

    private async void OnStartGame(object sender, RoutedEventArgs e)
    {
        SetBusy(true);
        var exiting = await StartGameAsync();

        // True means the launcher has been asked to exit, so the controls stay locked.
        if (exiting)
        {
            return;
        }

        // Unless the launcher is closing, the profile is fetched again, since the server's figures
        // may have changed since login.
        await RefreshProfileAsync();
        // Setting IsChecked from code raises no Click, so no dialog appears; the reset keeps the
        // next start from wiping again.
        WipeToggle.IsChecked = false;
        UpdateStartButton();
        SetBusy(false);

        // False is also returned after the game has run and closed, so a window minimized at
        // launch is restored here.
        if (_config.GetConfig().MinimizeOnLaunch)
        {
            Window?.RestoreFromMinimized();
        }
    }

    private async Task<bool> StartGameAsync()
    {
        ToastHost.Show(_locale.Get("profile_page_task_1"), ToastSeverity.Normal);

        if (!await _game.CheckGame())
        {
            return Fail("profile_page_task_1_fail");
        }

        // The wipe comes before patching and launch, so a failed wipe never starts the game.
        if (WipeOnStart)
        {
            ToastHost.Show(_locale.Get("profile_wipe"), ToastSeverity.Normal);
            if (await _session.WipeProfileAsync(_profile) != ProfileRequestResult.Success)
            {
                ToastHost.Show(_locale.Get("profile_unable_wipe"), ToastSeverity.Error);
                return false;
            }
        }

        if (_config.GetConfig().ClearCacheOnLaunch)
        {
            ToastHost.Show(_locale.Get("profile_clear"), ToastSeverity.Normal);
            App.Services.GetRequiredService<TroubleshootingHelper>().CleanTempFiles();
        }

        ToastHost.Show(_locale.Get("profile_page_task_2"), ToastSeverity.Normal);
        if (!await _game.PatchGame())
        {
            return Fail("profile_page_task_2_fail");
        }

        ToastHost.Show(_locale.Get("profile_page_task_4"), ToastSeverity.Normal);
        // Shows the card at zero at once, before the first progress report arrives.
        ShowBundleProgress(new BundleProgress());
        // Progress<T> posts its reports to the context it was created on, here the UI thread, so
        // ShowBundleProgress can touch controls.
        var downloaded = await _game.AcquireBundles(new Progress<BundleProgress>(ShowBundleProgress));
        // Hidden whether the download succeeded or not.
        BundleCard.IsVisible = false;
        if (!downloaded)
        {
            return Fail("profile_page_task_4_fail");
        }

        ToastHost.Show(_locale.Get("profile_page_task_3"), ToastSeverity.Normal);
        if (!_game.LaunchGame())
        {
            return Fail("profile_page_task_3_fail");
        }

        var settings = _config.GetConfig();
        // The preferred profile is stored only after a successful launch.
        if (settings.AutoConnectLastProfile && _state.SelectedServer is { } server && _state.SelectedProfile is { } profile)
        {
            _config.SetPreferredProfile(server.ServerId, profile.ProfileId);
        }

        if (settings.CloseOnGameStart)
        {
            // The only path that returns true.
            if (await _game.WaitForGameRunning(GameStartTimeout))
            {
                Window?.RequestExit();
                return true;
            }

            // If the game is not seen running within the timeout, the launcher stays open and
            // carries on to minimize and monitoring.
            ToastHost.Show(_locale.Get("profile_page_close_on_start_fail"), ToastSeverity.Warning);
        }

        if (settings.MinimizeOnLaunch)
        {
            Window?.Minimize();
        }

        // Awaited until monitoring ends; a false result gets an info toast.
        if (!await _game.MonitorGame())
        {
            ToastHost.Show(_locale.Get("profile_page_game_closed"), ToastSeverity.Info);
        }

        return false;
    }

    /// <summary>
    /// Returns false so each step can end with return Fail(...); the helper's ErrorMessage is
    /// appended to the localized text.
    /// </summary>
    private bool Fail(string messageKey)
    {
        BundleCard.IsVisible = false;
        ToastHost.Show($"{_locale.Get(messageKey)}: {_game.ErrorMessage}", ToastSeverity.Error);
        return false;
    }

    private void ShowBundleProgress(BundleProgress progress)
    {
        BundleCard.IsVisible = true;
        BundleCount.Text = $"{_locale.Get("profile_page_task_4")}: {progress.Current} / {progress.Total}";
        BundleBar.Value = progress.Percentage;
        BundleDownload.IsVisible = progress.IsDownloading;
        BundleName.Text = progress.BundleName;
        BundleSpeed.Text = $"{progress.DownloadSpeed} | {progress.FileSizeInfo}";
    }

    // The fetch is best-effort: if it fails, the figures already shown stay.
    private async Task RefreshProfileAsync()
    {
        ToastHost.Show(_locale.Get("profile_update_request"), ToastSeverity.Normal);

        // The view's profile is replaced only when the refresh succeeds and a profile is still
        // selected.
        if (await _session.RefreshSelectedProfileAsync() && _state.SelectedProfile is { } profile)
        {
            _profile = profile;
            ShowProfile();
        }
    }

    private void OnLogout(object sender, RoutedEventArgs e)
    {
        LogoutRequested?.Invoke();
    }

    #endregion
}
