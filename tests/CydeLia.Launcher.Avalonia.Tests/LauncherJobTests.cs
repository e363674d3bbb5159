using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Input.Platform;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using CydeLia.Core.ALDEREL;
using CydeLia.Core.Configuration;
using CydeLia.Launcher.Controls;
using CydeLia.Launcher.Models;
using CydeLia.Launcher.Views;
using CydeLia.Launcher.Views.Dialogs;

namespace CydeLia.Launcher.Avalonia.Tests;

using Server = CydeLia.Core.Configuration.Server;

/// <summary>One test a job, each driven through the launcher's window and views as a user drives them.</summary>
public class LauncherJobTests : LauncherTest
{
    /// <summary>
    /// A server card is the GlassBorder whose data context is a ServerCardModel with that name.
    /// Tapping it connects; the tests treat its first button as edit and its last as remove.
    /// </summary>
    private static Control Card(HomeView home, string name) =>
        home.GetVisualDescendants().OfType<GlassBorder>().First(b => b.DataContext is ServerCardModel card && card.Name == name);

    /// <summary>
    /// Matched by the bound profile's Username; First throws if the card is not rendered, so
    /// callers await PageAsync first.
    /// </summary>
    private static ProfileCard ProfileCardOf(ProfilesView view, string username) =>
        view.GetVisualDescendants().OfType<ProfileCard>().First(c => c.Profile?.Username == username);

    /// <summary>
    /// Tapping the card connects, and this returns once the profiles page shows with no dialog left
    /// open.
    /// </summary>
    private static async Task<ProfilesView> ConnectAsync(MainWindow window, string serverName = "Stand-in")
    {
        Tap(Card(await PageAsync<HomeView>(window), serverName));
        return await PageAsync<ProfilesView>(window);
    }

    /// <summary>A profile with figures, shown on the profile page as the server page shows it.</summary>
    private static async Task<ProfileView> ShowProfileAsync(MainWindow window, MiniProfile profile)
    {
        // No StandIn is started here. The state is set directly: a placeholder server, the given
        // profile and permission for the server page. The rail's servers button then shows the
        // profile page for that profile.
        State.SetSelectedServer(new Server { ServerId = "x", Name = "x", IpAddress = "127.0.0.1:1" });
        State.SetSelectedProfile(profile);
        State.SetAllowServerPage(true);
        Tap(window.Rail.FindControl<Button>("ServersButton")!);
        return await PageAsync<ProfileView>(window);
    }

    [AvaloniaFact]
    public async Task Servers_are_added_edited_and_removed_but_locked_ones_are_not_editable()
    {
        await using var server = await StandIn.StartAsync();
        var window = await OpenAsync();

        Tap(ButtonWith(await PageAsync<HomeView>(window), Upper("home_add_server")));
        var add = await DialogAsync<ServerFormDialog>(window);
        Type(Find<OutlinedField>(add, "NameField"), "Mine");
        Type(Find<OutlinedField>(add, "AddressField"), server.Address);
        Tap(Find<Button>(add, "ConfirmButton"));

        var home = await PageAsync<HomeView>(window);
        // The built-in Local server's card must show no visible buttons, so it can be neither
        // edited nor removed.
        Assert.Contains(Config.GetServers(), s => s.Name == "Mine" && s.IpAddress == server.Address);
        Assert.DoesNotContain(Card(home, "Local").GetVisualDescendants().OfType<Button>(), b => b.IsEffectivelyVisible);

        // The edit dialog opens prefilled with the current name, which the next lines check.
        Tap(Card(home, "Mine").GetVisualDescendants().OfType<Button>().First());
        var edit = await DialogAsync<ServerFormDialog>(window);
        Assert.Equal("Mine", Find<OutlinedField>(edit, "NameField").Text);
        // Setting Text replaces the whole name, whereas Type would add to it.
        Find<OutlinedField>(edit, "NameField").Text = "Renamed";
        Tap(Find<Button>(edit, "ConfirmButton"));
        home = await PageAsync<HomeView>(window);
        Assert.Equal("Renamed", Config.GetServers().Single(s => s.IpAddress == server.Address).Name);

        // Removing another server keeps the connected one's session.
        var connected = new Server { ServerId = "x", Name = "x", IpAddress = "127.0.0.1:1" };
        // A different server is made the connected one before this one is removed, to check that
        // removal leaves the session alone.
        State.SetSelectedServer(connected);
        Tap(Card(home, "Renamed").GetVisualDescendants().OfType<Button>().Last());
        Tap(ButtonWith(await DialogAsync<RemoveDialog>(window), Upper("server_remove_confirm")));
        await PageAsync<HomeView>(window);
        Assert.DoesNotContain(Config.GetServers(), s => s.IpAddress == server.Address);
        // Same rather than Equal: the selected server must still be the very instance set above.
        Assert.Same(connected, State.SelectedServer);
        Assert.Contains(Config.GetServers(), s => s.Name == "Local");
    }

    [AvaloniaFact]
    public async Task An_empty_server_name_or_address_is_refused()
    {
        var window = await OpenAsync();
        Tap(ButtonWith(await PageAsync<HomeView>(window), Upper("home_add_server")));
        var form = await DialogAsync<ServerFormDialog>(window);
        var confirm = Find<Button>(form, "ConfirmButton");

        // With only a name, confirm stays disabled. An address of spaces still counts as empty, so
        // pressing Enter must not submit and Result stays incomplete.
        Type(Find<OutlinedField>(form, "NameField"), "Mine");
        Assert.False(confirm.IsEnabled);
        Type(Find<OutlinedField>(form, "AddressField"), "   ");
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        Assert.False(confirm.IsEnabled);
        Assert.False(form.Result.IsCompleted);

        // A name of a single space is refused in the same way, even with a valid address.
        Find<OutlinedField>(form, "NameField").Text = " ";
        Type(Find<OutlinedField>(form, "AddressField"), "127.0.0.1:6970");
        Assert.False(confirm.IsEnabled);

        Tap(ButtonWith(form, Upper("server_add_cancel")));
        await PageAsync<HomeView>(window);
        // Cancelling leaves only the default Local server in the config.
        Assert.Single(Config.GetServers());
    }

    [AvaloniaFact]
    public async Task Server_cards_show_online_and_offline()
    {
        await using var server = await StandIn.StartAsync();
        var window = await OpenAsync(server.AsServer(), new Server { ServerId = "dead", Name = "Dead", IpAddress = "http://127.0.0.1:1" });
        var home = await PageAsync<HomeView>(window);

        string Status(string name) => Card(home, name).GetVisualDescendants().OfType<TextBlock>().First(t => t.Classes.Contains("status")).Text!;
        // Statuses arrive asynchronously, so the test waits until both cards show their expected
        // text instead of reading them once.
        await Until(() => Status("Stand-in") == Upper("server_card_status_online") && Status("Dead") == Upper("server_card_status_offline"));
    }

    [AvaloniaFact]
    public async Task Connecting_shows_progress_and_can_be_cancelled()
    {
        await using var server = await StandIn.StartAsync();
        // A server that takes the connection and never answers, so the connect waits for the user.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        // The listener accepts the connection but never writes back, so the connect stays at its
        // first step until the user cancels.
        silent.Start();
        using var held = silent.AcceptTcpClientAsync();
        var window = await OpenAsync(server.AsServer(),
            new Server { ServerId = "silent", Name = "Silent", IpAddress = $"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}" });

        Tap(Card(await PageAsync<HomeView>(window), "Silent"));
        var progress = await DialogAsync<ProgressDialog>(window);
        // Cancelling only after the first step text appears makes sure the request is already in
        // flight.
        await Until(() => progress.Step == L("server_login_task_1"));
        Tap(ButtonWith(progress, Upper("server_login_cancel")));
        await PageAsync<HomeView>(window);
        // Cancelling leaves no server selected and shows no toast at all.
        Assert.Null(State.SelectedServer);
        Assert.Empty(Toasts());
        silent.Stop();

        Tap(Card(await PageAsync<HomeView>(window), "Stand-in"));
        await DialogAsync<ProgressDialog>(window);
        await PageAsync<ProfilesView>(window);
        Assert.Equal(server.Address, State.SelectedServer?.IpAddress);
        // After a successful connect, the rail shows its server tiles.
        Assert.True(window.Rail.FindControl<StackPanel>("ServerTiles")!.IsVisible);
    }

    [AvaloniaFact]
    public async Task Connecting_to_a_server_that_is_down_reports_it_and_stays_home()
    {
        var window = await OpenAsync(new Server { ServerId = "dead", Name = "Dead", IpAddress = "http://127.0.0.1:1" });
        Tap(Card(await PageAsync<HomeView>(window), "Dead"));

        // Waits both for the progress dialog to close and for at least one toast. The toast must
        // be non-empty and different from the success text.
        await Until(() => Dialog<Control>(window) is null && Toasts().Count > 0);
        Assert.IsType<HomeView>(Page<Control>(window));
        Assert.Null(State.SelectedServer);
        Assert.Contains(Toasts(), t => t is { Length: > 0 } && t != L("server_login_task_success"));
    }

    [AvaloniaFact]
    public async Task A_profile_is_created_with_the_chosen_edition()
    {
        await using var server = await StandIn.StartAsync();
        var window = await OpenAsync(server.AsServer());
        Tap(ButtonWith(await ConnectAsync(window), Upper("profiles_create")));

        var dialog = await DialogAsync<CreateProfileDialog>(window);
        // The item is set directly; the description comes from the en.json entry that StartAsync
        // wrote for this edition.
        Find<OutlinedSelect>(dialog, "Edition").SelectedItem = "Edge Of Darkness";
        Assert.Equal("More room, more money", Find<TextBlock>(dialog, "EditionDescription").Text);
        Type(Find<OutlinedField>(dialog, "Username"), "alice");
        Tap(Find<Button>(dialog, "ConfirmButton"));

        var card = ProfileCardOf(await PageAsync<ProfilesView>(window), "alice");
        Assert.Equal("Edge Of Darkness", Find<TextBlock>(card, "Edition").Text);
        // Single also proves that exactly one profile was created on the server.
        Assert.Equal("Edge Of Darkness", (await server.ProfilesAsync()).Single().Edition);
    }

    [AvaloniaFact]
    public async Task A_taken_username_is_refused_on_create()
    {
        await using var server = await StandIn.StartAsync();
        await server.RegisterAsync("alice");
        var window = await OpenAsync(server.AsServer());
        Tap(ButtonWith(await ConnectAsync(window), Upper("profiles_create")));

        var dialog = await DialogAsync<CreateProfileDialog>(window);
        Find<OutlinedSelect>(dialog, "Edition").SelectedItem = "Standard";
        Type(Find<OutlinedField>(dialog, "Username"), "alice");
        Tap(Find<Button>(dialog, "ConfirmButton"));

        await PageAsync<ProfilesView>(window);
        // A duplicate username gives the failure toast, and the server still holds only the
        // profile registered earlier.
        await Until(() => Toasts().Contains(L("profile_add_task_fail")));
        Assert.Single(await server.ProfilesAsync());
    }

    [AvaloniaFact]
    public async Task Logging_in_by_username_and_by_card_opens_the_profile()
    {
        await using var server = await StandIn.StartAsync();
        var window = await OpenAsync(server.AsServer());
        var profiles = await ConnectAsync(window);
        // The profile is registered only after the profiles page is already showing.
        string id = await server.RegisterAsync("bob");

        Tap(Find<Button>(profiles, "LoginButton"));
        var login = await DialogAsync<LoginDialog>(window);
        Type(Find<OutlinedField>(login, "Username"), "bob");
        // Enter submits the login dialog in place of a button tap.
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        var page = await PageAsync<ProfileView>(window);
        Assert.Equal(id, State.SelectedProfile?.ProfileId);
        Assert.Equal("bob", Find<TextBlock>(page, "Username").Text);

        // Logging out returns to the profiles page, and disconnecting returns home. Reconnecting
        // lists bob again, so tapping his card logs in a second way.
        Tap(Find<Button>(page, "LogoutButton"));
        Tap(ButtonWith(await PageAsync<ProfilesView>(window), Upper("profiles_disconnect")));
        Tap(ProfileCardOf(await ConnectAsync(window), "bob"));
        await PageAsync<ProfileView>(window);
        Assert.Equal(id, State.SelectedProfile?.ProfileId);
    }

    [AvaloniaFact]
    public async Task A_profile_is_deleted_after_confirmation()
    {
        await using var server = await StandIn.StartAsync();
        await server.RegisterAsync("carol");
        var window = await OpenAsync(server.AsServer());

        Tap(Find<Button>(ProfileCardOf(await ConnectAsync(window), "carol"), "Delete"));
        // Cancelling the confirmation must leave the profile on the server.
        Tap(ButtonWith(await DialogAsync<RemoveDialog>(window), Upper("profile_remove_cancel")));
        await PageAsync<ProfilesView>(window);
        Assert.Single(await server.ProfilesAsync());

        // The current page is fetched again rather than reusing the instance returned by
        // ConnectAsync.
        Tap(Find<Button>(ProfileCardOf(Page<ProfilesView>(window)!, "carol"), "Delete"));
        Tap(ButtonWith(await DialogAsync<RemoveDialog>(window), Upper("profile_remove_confirm")));
        var profiles = await PageAsync<ProfilesView>(window);
        Assert.Empty(await server.ProfilesAsync());
        // With no profiles left, the page shows its empty state.
        Assert.True(Find<Control>(profiles, "EmptyState").IsVisible);
    }

    [AvaloniaFact]
    public async Task The_profile_id_is_copied()
    {
        await using var server = await StandIn.StartAsync();
        string id = await server.RegisterAsync("dave");
        var window = await OpenAsync(server.AsServer());

        Tap(Find<Button>(ProfileCardOf(await ConnectAsync(window), "dave"), "CopyId"));
        await Until(() => Toasts().Contains(L("profile_copy_id_success")));
        // The headless window's clipboard must hold exactly the registered profile id.
        Assert.Equal(id, await window.Clipboard!.TryGetTextAsync());
    }

    [AvaloniaFact]
    public async Task The_profile_page_shows_stats_currencies_and_experience()
    {
        var window = await OpenAsync();
        var page = await ShowProfileAsync(window, new MiniProfile
        {
            Username = "erin", Nickname = "Erin", ProfileId = "p1", Edition = "Standard", Side = "Usec",
            CurrentLevel = 12, CurrentExp = 1500, NextLevel = 6000,
            ProfileCurrency = new ProfileCurrency { Roubles = 250000, Dollars = 300, Euros = 40, GP = 7 },
            ProfileStats = new ProfileStats
            {
                Overall = new() { ["Raids"] = "31" },
                Pmc = new() { ["Raids"] = "20" },
                Scav = new() { ["Raids"] = "11" }
            }
        });

        Assert.Equal("Erin", Find<TextBlock>(page, "Nickname").Text);
        // Currencies appear in the order roubles, dollars, euros, GP, each as symbol, colon and
        // the plain number without grouping.
        Assert.Equal(["₽: 250000", "$: 300", "€: 40", "GP: 7"], Find<StackPanel>(page, "Currencies").Children.OfType<TextBlock>().Select(t => t.Text));
        Assert.Equal($"{L("profile_level")}: 12", Find<TextBlock>(page, "CurrentLevel").Text);
        // The next-level line shows CurrentLevel + 1 (12 gives 13), not the NextLevel figure of
        // 6000.
        Assert.Equal($"{L("profile_next_level")}: 13", Find<TextBlock>(page, "NextLevel").Text);
        var bar = Find<Panel>(page, "ExpBar");
        // Bounds stay zero until a layout pass gives the bar a size, so the test waits before
        // comparing widths.
        await Until(() => bar.Bounds.Width > 0);
        // CurrentExp over NextLevel is 1500 / 6000 = 0.25, so the fill must be a quarter of the
        // bar's width, compared to 3 decimal places.
        Assert.Equal(bar.Bounds.Width / 4, Find<Border>(page, "ExpFill").Width, 3);

        // The second TextBlock in TopStats holds the raids value: 31 for Overall by default, then
        // 20 and 11 after switching to the Pmc and Scav tabs.
        string Raids() => Find<Grid>(page, "TopStats").GetVisualDescendants().OfType<TextBlock>().ElementAt(1).Text!;
        Assert.Equal("31", Raids());
        Tap(Find<RadioButton>(page, "PmcTab"));
        Assert.Equal("20", Raids());
        Tap(Find<RadioButton>(page, "ScavTab"));
        Assert.Equal("11", Raids());
        // BottomStats shows a dash where the given stats hold no value.
        Assert.Equal("—", Find<Grid>(page, "BottomStats").GetVisualDescendants().OfType<TextBlock>().ElementAt(1).Text);
    }

    [AvaloniaFact]
    public async Task Wipe_is_switched_on_only_after_confirmation()
    {
        var window = await OpenAsync();
        var page = await ShowProfileAsync(window, new MiniProfile { Username = "frank", ProfileId = "p2", Wipe = false });
        var toggle = Find<ToggleButton>(page, "WipeToggle");

        // Tapping the switch while off opens a confirmation instead of switching. Cancelling must
        // leave it off and keep the normal start caption.
        Tap(toggle);
        var dialog = await DialogAsync<WipeDialog>(window);
        Assert.Equal("Wipe the profile frank?", dialog.GetVisualDescendants().OfType<TextBlock>().First().Inlines!.Text);
        Tap(ButtonWith(dialog, Upper("profile_wipe_cancel_button")));
        await PageAsync<ProfileView>(window);
        Assert.False(toggle.IsChecked);
        Assert.Equal(Upper("profile_start_game"), Find<TextBlock>(page, "StartText").Text);

        // Confirming turns wipe on, changes the caption to wipe-and-start and gives the start
        // button the danger class.
        Tap(toggle);
        Tap(ButtonWith(await DialogAsync<WipeDialog>(window), Upper("profile_wipe_confirm_button")));
        await PageAsync<ProfileView>(window);
        Assert.True(toggle.IsChecked);
        Assert.Equal(Upper("profile_wipe_and_start"), Find<TextBlock>(page, "StartText").Text);
        Assert.Contains("danger", Find<Button>(page, "StartButton").Classes);

        // Switching wipe off needs no confirmation, so no dialog appears.
        Tap(toggle);
        Assert.False(toggle.IsChecked);
        Assert.Null(Dialog<Control>(window));
    }

    [AvaloniaFact]
    public async Task Start_game_checks_patches_fetches_bundles_launches_and_watches_the_game()
    {
        await using var server = await StandIn.StartAsync();
        string id = await server.RegisterAsync("gina");
        // The game path points at the prepared folder, and auto-connect is on; after the launch,
        // the test checks that this profile was saved as preferred.
        Config.SetEnableGamePath(true);
        Config.SetGamePath(Machine.Game);
        Config.SetAutoConnectLastProfile(true);
        var window = await OpenAsync(server.AsServer());
        Tap(ProfileCardOf(await ConnectAsync(window), "gina"));
        var page = await PageAsync<ProfileView>(window);
        // Every test uses the same game folder, so the lines already in the log are counted and
        // skipped when reading this launch's line.
        string log = Path.Join(Machine.Game, "Logs", "standin-game.log");
        int before = File.Exists(log) ? File.ReadAllLines(log).Length : 0;

        Tap(Find<Button>(page, "StartButton"));
        // Right after the tap, the start button is disabled and navigation is locked while the
        // launch runs.
        Assert.False(Find<Button>(page, "StartButton").IsEnabled);
        Assert.False(State.AllowNavigation);
        // The game-closed toast shows that the launcher saw the game exit, and the wait allows 30
        // seconds for the whole sequence.
        await Until(() => Toasts().Contains(L("profile_page_game_closed")), 30000);
        await Until(() => Find<Button>(page, "StartButton").IsEnabled);

        string started = File.ReadAllLines(log).Skip(before).First();
        Assert.Contains($"token={id}", started);
        Assert.Contains($"backend={server.Address}", started);
        // A completed launch stores this profile as the preferred one.
        Assert.Equal(id, Config.GetConfig().PreferredProfile?.ProfileId);
        Assert.True(State.AllowNavigation);
    }

    [AvaloniaFact]
    public async Task Start_game_stops_at_the_check_when_the_game_is_missing()
    {
        await using var server = await StandIn.StartAsync();
        await server.RegisterAsync("hank");
        Config.SetEnableGamePath(true);
        // A new empty folder holds no game executable, so the start stops at its first check.
        Config.SetGamePath(Machine.NewFolder("empty-game"));
        var window = await OpenAsync(server.AsServer());
        Tap(ProfileCardOf(await ConnectAsync(window), "hank"));
        var page = await PageAsync<ProfileView>(window);

        Tap(Find<Button>(page, "StartButton"));
        // The failure toast is the localized step-one message followed by ": " and further text.
        await Until(() => Toasts().Any(t => t.StartsWith(L("profile_page_task_1_fail") + ": ")));
        await Until(() => Find<Button>(page, "StartButton").IsEnabled);
        // A start that failed stores no preferred profile.
        Assert.Null(Config.GetConfig().PreferredProfile);
    }

    [AvaloniaFact]
    public async Task The_last_profile_is_connected_on_start()
    {
        await using var server = await StandIn.StartAsync();
        string id = await server.RegisterAsync("ivy");
        Config.SetAutoConnectLastProfile(true);
        Config.SetPreferredProfile("Stand-in", id);

        var window = await OpenAsync(server.AsServer());
        await PageAsync<ProfileView>(window);
        Assert.Equal(id, State.SelectedProfile?.ProfileId);
        Assert.Equal(server.Address, State.SelectedServer?.IpAddress);
    }

    [AvaloniaFact]
    public async Task Each_settings_switch_persists()
    {
        var window = await OpenAsync();
        Tap(window.Rail.FindControl<Button>("SettingsButton")!);
        var settings = await PageAsync<SettingsView>(window);

        // Reads the config file from disk on each call, so the check covers what was written, not
        // an in-memory value.
        bool Saved(string property) => JsonDocument.Parse(File.ReadAllText(Paths.ConfigFile)).RootElement.GetProperty(property).GetBoolean();
        // Pairs of toggle name and config property; two of them differ, AutoConnect and
        // ClearCache. Each toggle is tapped once and must then hold the opposite of the value
        // saved just before.
        foreach (var (toggle, property) in new[]
                 {
                     ("MinimizeOnLaunch", "MinimizeOnLaunch"), ("CloseOnGameStart", "CloseOnGameStart"), ("UseBackground", "UseBackground"),
                     ("AutoConnect", "AutoConnectLastProfile"), ("ClearCache", "ClearCacheOnLaunch"), ("EnableGamePath", "EnableGamePath"),
                     ("DebugLogging", "DebugLogging")
                 })
        {
            var button = Find<ToggleButton>(settings, toggle);
            bool was = Saved(property);
            Tap(button);
            Assert.Equal(!was, button.IsChecked);
            Assert.Equal(!was, Saved(property));
        }

        // Close to tray is a Windows feature, and close-on-start rules it out.
        Assert.False(Find<ToggleButton>(settings, "CloseToTray").IsEnabled);
    }

    [AvaloniaFact]
    public async Task The_game_path_is_validated_before_it_is_saved()
    {
        var window = await OpenAsync();
        Tap(window.Rail.FindControl<Button>("SettingsButton")!);
        var settings = await PageAsync<SettingsView>(window);
        var path = Find<OutlinedField>(settings, "GamePath");
        var save = Find<Button>(settings, "SaveGamePath");

        // The game-path row stays disabled until EnableGamePath is switched on.
        Assert.False(Find<Control>(settings, "GamePathRow").IsEnabled);
        Tap(Find<ToggleButton>(settings, "EnableGamePath"));
        // A folder that does not exist marks the field with an error. Saving anyway is refused
        // with a toast, and the stored path stays empty.
        path.Text = Path.Join(Machine.Root, "nowhere");
        await Until(() => path.HasError);
        Tap(save);
        await Until(() => Toasts().Contains(L("setting_save_path_error_1")));
        Assert.Equal("", Config.GetConfig().GamePath);

        // The prepared game folder clears the error and is saved. The save button is disabled
        // afterwards.
        path.Text = Machine.Game;
        await Until(() => !path.HasError);
        Tap(save);
        Assert.Equal(Machine.Game, Config.GetConfig().GamePath);
        Assert.Equal(Machine.Game, Config.GetGamePath());
        Assert.False(save.IsEnabled);
    }

    [AvaloniaFact]
    public async Task The_linux_panel_saves_valid_paths_only()
    {
        var window = await OpenAsync();
        Tap(window.Rail.FindControl<Button>("SettingsButton")!);
        var settings = await PageAsync<SettingsView>(window);
        Assert.True(Find<Control>(settings, "LinuxPanel").IsVisible);
        var panel = settings.GetVisualDescendants().OfType<LinuxSettingsPanel>().Single();
        // The version list fills asynchronously, so the test waits until Proton-Test is selected
        // before acting on the panel.
        await Until(() => Find<OutlinedSelect>(panel, "Proton").SelectedItem as string == "Proton-Test");

        // A prefix folder that does not exist is refused, and the prefix that OpenAsync set stays
        // stored.
        Find<OutlinedField>(panel, "Prefix").Text = Path.Join(Machine.Root, "no-prefix");
        Tap(Find<Button>(panel, "SavePrefix"));
        await Until(() => Toasts().Contains(L("setting_save_path_error_1")));
        Assert.Equal(Machine.Prefix, Config.GetConfig().LinuxSettings.PrefixPath);

        string other = Machine.NewFolder("prefix");
        Find<OutlinedField>(panel, "Prefix").Text = other;
        Tap(Find<Button>(panel, "SavePrefix"));
        Assert.Equal(other, Config.GetConfig().LinuxSettings.PrefixPath);

        // Free text such as an environment assignment is stored exactly as typed.
        Type(Find<OutlinedField>(panel, "Launch"), "DXVK_HUD=fps");
        Tap(Find<Button>(panel, "SaveLaunch"));
        Assert.Equal("DXVK_HUD=fps", Config.GetConfig().LinuxSettings.LaunchSettings);
    }

    [AvaloniaFact]
    public async Task Troubleshooting_cleans_temp_files_and_clears_game_settings()
    {
        // A temp file and a game settings file are created before the window opens; each of the
        // two troubleshooting buttons must delete its file.
        Config.SetEnableGamePath(true);
        Config.SetGamePath(Machine.NewFolder("game"));
        Directory.CreateDirectory(Paths.AlderelAppDataFolder);
        File.WriteAllText(Path.Join(Paths.AlderelAppDataFolder, "cache.tmp"), "x");
        Directory.CreateDirectory(Paths.AlderelSettingsFolder);
        File.WriteAllText(Path.Join(Paths.AlderelSettingsFolder, "Graphics.ini"), "x");
        var window = await OpenAsync();
        Tap(window.Rail.FindControl<Button>("SettingsButton")!);
        var settings = await PageAsync<SettingsView>(window);

        Tap(ButtonWith(settings, Upper("setting_clean_temp")));
        await Until(() => Toasts().Contains(L("setting_clean_temp_success")));
        Assert.False(File.Exists(Path.Join(Paths.AlderelAppDataFolder, "cache.tmp")));

        Tap(ButtonWith(settings, Upper("setting_clear_game")));
        await Until(() => Toasts().Contains(L("setting_clear_game_success")));
        Assert.False(File.Exists(Path.Join(Paths.AlderelSettingsFolder, "Graphics.ini")));
    }

    [AvaloniaFact]
    public async Task Info_cards_open_their_links()
    {
        var window = await OpenAsync();
        Tap(window.Rail.FindControl<Button>("InfoButton")!);
        var info = await PageAsync<InfoView>(window);

        // Tapping the first info card sends its link to the fake xdg-open, which records it in
        // Machine.OpenedLinks.
        Tap(info.GetVisualDescendants().OfType<GlassBorder>().First(c => c.Classes.Contains("info")));
        await Until(() => Machine.Opened().Contains("https://mods.example/"));
    }

    [AvaloniaFact]
    public async Task The_mod_pages_panel_lists_the_servers_pages_and_opens_them()
    {
        var window = await OpenAsync();
        await PageAsync<HomeView>(window);
        // Selecting a server, adding a mod page and allowing the server page together make the
        // rail show the mod-pages tile.
        State.SetSelectedServer(new Server { ServerId = "m", Name = "m", IpAddress = "127.0.0.1:7001" });
        State.ModPages.Add(new ModPage { Name = "Casino", Description = "Games of chance", HomePage = "/casino" });
        State.SetAllowServerPage(true);

        var tile = window.Rail.FindControl<StackPanel>("ModPagesTile")!;
        await Until(() => tile.IsEffectivelyVisible);
        var panel = window.GetVisualDescendants().OfType<ModPagesPanel>().Single();
        // The panel ignores hits until the pointer is over the tile.
        Assert.False(panel.IsHitTestVisible);

        var button = tile.GetVisualDescendants().OfType<Button>().Single();
        var top = TopLevel.GetTopLevel(button)!;
        // Only a mouse move, with no click: hovering over the tile is what opens the panel.
        top.MouseMove(button.TranslatePoint(new(button.Bounds.Width / 2, button.Bounds.Height / 2), top)!.Value, RawInputModifiers.None);
        await Until(() => panel.IsHitTestVisible);

        Tap(panel.GetVisualDescendants().OfType<Border>().First(b => b.Classes.Contains("entry")));
        // The entry's relative HomePage is appended to the selected server's host and port under
        // an https scheme.
        await Until(() => Machine.Opened().Contains("https://127.0.0.1:7001/casino"));
        // After the link is opened, the panel stops taking hits again.
        await Until(() => !panel.IsHitTestVisible);
    }
}
