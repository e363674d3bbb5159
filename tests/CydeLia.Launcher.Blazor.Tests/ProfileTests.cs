/*
 * Exercises the Profiles and Profile pages against the shared server of the "server" collection.
 * Each test creates its own profile through ConnectWithProfile, so usernames carry a random suffix
 * and cannot clash across runs on one server. Buttons are found by their localized text and
 * clicked through Act. The game-start tests install StandInGame into the config and then wait on
 * snackbars and State.AllowNavigation. The page clears AllowNavigation while a start runs and sets
 * it again when the start ends.
 */
using CydeLia.Core.ALDEREL;
using CydeLia.Launcher.Pages;

namespace LauncherTests;

[Collection("server")]
public class ProfileTests(ServerFixture server) : LauncherTest
{
    /// <summary>
    /// Guid format "N" is 32 hex digits without dashes, and the first 8 are kept. With prefix
    /// "list" this gives a name such as "list-3f9a0c1e".
    /// </summary>
    private static string Name(string prefix) => prefix + "-" + Guid.NewGuid().ToString("N")[..8];

    [Fact]
    public async Task Profiles_lists_creates_removes_and_logs_in_by_username()
    {
        var first = await ConnectWithProfile(server.Address, Name("list"));
        var dialogs = Hosts();
        var page = Render<Profiles>();
        Assert.Contains(first.Username, page.Markup);

        string created = Name("new");
        Act(() => Button(page, "profiles_create").Click());
        dialogs.WaitForAssertion(() => dialogs.Find(".form-dialog"));
        Act(() => dialogs.Find("input").Input(created));
        Act(() => Button(dialogs, "profile_add_confirm").Click());
        page.WaitForAssertion(() => Assert.Contains(created, page.Markup), TimeSpan.FromSeconds(10));

        // The delete action is looked up inside the card that holds the new name. This leaves the
        // first profile in place for the login by username further down.
        Act(() => page.FindAll(".card-container").First(c => c.TextContent.Contains(created)).QuerySelector(".card-action-delete")!.Click());
        dialogs.WaitForAssertion(() => Button(dialogs, "profile_remove_confirm"));
        Act(() => Button(dialogs, "profile_remove_confirm").Click());
        page.WaitForAssertion(() => Assert.DoesNotContain(created, page.Markup), TimeSpan.FromSeconds(10));
        Assert.DoesNotContain(State.ProfileList, p => p.Username == created);

        Act(() => Button(page, "profiles_login").Click());
        dialogs.WaitForAssertion(() => dialogs.Find("input"));
        // Without a username nothing is sent and the form stays.
        Act(() => Button(dialogs, "profile_login_confirm").Click());
        // Find throws when no input is present, so this line is itself the check that the login
        // form is still open.
        dialogs.Find("input");
        Act(() => dialogs.Find("input").Input(first.Username));
        Act(() => Button(dialogs, "profile_login_confirm").Click());
        page.WaitForAssertion(() => Assert.EndsWith("/Profile", Nav.Uri), TimeSpan.FromSeconds(10));
        Assert.Equal(first.ProfileId, State.SelectedProfile!.ProfileId);
    }

    [Fact]
    public async Task A_click_on_a_profile_logs_in_and_its_page_shows_its_stats_and_logs_out()
    {
        var profile = await ConnectWithProfile(server.Address, Name("card"));
        var dialogs = Hosts();
        var list = Render<Profiles>();

        Act(() => list.FindAll(".card-interactive").First(c => c.TextContent.Contains(profile.Username)).Click());
        list.WaitForAssertion(() => Assert.EndsWith("/Profile", Nav.Uri), TimeSpan.FromSeconds(10));

        // The list page only navigates. The Profile page is rendered separately on the same
        // services and shows the profile the click selected.
        var page = Render<Profile>();
        Assert.Contains(profile.ProfileId, page.Markup);
        Assert.Contains(Text("profile_stats_raids"), page.Markup);
        // A freshly created profile is expected to show zero GP. The profile's own page carries no
        // delete action.
        Assert.Contains("GP: 0", page.Markup);
        Assert.Empty(page.FindAll(".card-action-delete"));

        Act(() => Button(page, "profile_logout").Click());
        // Logout navigates at once to the server page with the route argument false, and it clears
        // the selected profile.
        Assert.EndsWith("/ServerPageWrapper/false", Nav.Uri);
        Assert.Null(State.SelectedProfile);
    }

    [Fact]
    public async Task Start_game_checks_patches_fetches_bundles_launches_the_stand_in_game_and_watches_it_close()
    {
        var profile = await ConnectWithProfile(server.Address, Name("game"));
        Assert.True(await Session.LoginToProfileAsync(profile));
        // StandInGame.Install fills the game path and launch settings in the config. It returns
        // the game folder whose Logs directory the started game writes to.
        string game = StandInGame.Install(Config);

        var dialogs = Hosts();
        var page = Render<Profile>();
        Act(() => Button(page, "profile_start_game").Click());
        // Navigation is locked as soon as the click is handled, before any step of the start has
        // finished.
        Assert.False(State.AllowNavigation);

        // The whole chain, from patch check to the game closing, gets up to a minute. The launch
        // settings ask the game to run for one second.
        page.WaitForAssertion(() => Assert.True(SnackbarShows(Text("profile_page_game_closed"))), TimeSpan.FromSeconds(60));
        page.WaitForAssertion(() => Assert.True(State.AllowNavigation), TimeSpan.FromSeconds(20));
        string log = File.ReadAllText(Path.Join(game, "Logs", "standin-game.log"));
        // The game log shows that the launch passed the profile id as the token and the server
        // address as the backend.
        Assert.Contains($"token={profile.ProfileId} backend={server.Address}", log);
        Assert.Contains("closed", log);
        Assert.True(SnackbarShows(Text("profile_page_task_4")));
        // After the game closes, no progress bar is left in the success colour and the start
        // button is enabled again.
        Assert.Empty(page.FindAll(".mud-progress-linear-color-success"));
        Assert.False(Button(page, "profile_start_game").HasAttribute("disabled"));
    }

    [Fact]
    public async Task Without_the_game_the_start_stops_at_the_check_and_says_why()
    {
        var profile = await ConnectWithProfile(server.Address, Name("nogame"));
        Assert.True(await Session.LoginToProfileAsync(profile));
        string game = StandInGame.Install(Config);
        // Without the executable the first check fails. The second step's snackbar must then never
        // appear, and navigation must be unlocked again.
        File.Delete(Path.Join(game, Paths.GameExecutable));

        Hosts();
        var page = Render<Profile>();
        Act(() => Button(page, "profile_start_game").Click());

        page.WaitForAssertion(() => Assert.True(SnackbarShows(Text("profile_page_task_1_fail"))), TimeSpan.FromSeconds(20));
        Assert.False(SnackbarShows(Text("profile_page_task_2")));
        page.WaitForAssertion(() => Assert.True(State.AllowNavigation));
    }

    [Fact]
    public async Task Ticking_wipe_asks_first_and_only_a_confirmation_turns_start_into_wipe_and_start()
    {
        var profile = await ConnectWithProfile(server.Address, Name("wipe"));
        // Wipe is set to false on this copy, which is placed in State directly, so the page starts
        // with the box unticked and the plain start label.
        profile.Wipe = false;
        State.SelectedProfile = profile;
        var dialogs = Hosts();
        var page = Render<Profile>();

        // Ticking only opens a confirm dialog. Cancelling keeps the start label. A second tick
        // followed by confirm turns the button into the single danger-styled wipe-and-start
        // button.
        Act(() => page.Find(".wipe-checkbox input").Change(true));
        dialogs.WaitForAssertion(() => Button(dialogs, "profile_wipe_cancel_button"));
        Act(() => Button(dialogs, "profile_wipe_cancel_button").Click());
        page.WaitForAssertion(() => Assert.Empty(dialogs.FindAll(".wipe-dialog")));
        Assert.Contains(Text("profile_start_game"), page.Markup);

        Act(() => page.Find(".wipe-checkbox input").Change(true));
        dialogs.WaitForAssertion(() => Button(dialogs, "profile_wipe_confirm_button"));
        Act(() => Button(dialogs, "profile_wipe_confirm_button").Click());
        page.WaitForAssertion(() => Assert.Contains(Text("profile_wipe_and_start"), page.Markup));
        Assert.Single(page.FindAll(".danger-button"));
    }
}
