/*
 * Drives the Home page with the dialog and popover hosts rendered first, and checks both what it
 * renders and what it writes to the config. Each test sets the server list with TwoServers, so the
 * locked local entry and the shared server keep fixed card positions. UI steps go through Act.
 * Results that depend on pings or connects are awaited with WaitForAssertion and explicit
 * timeouts, because they arrive after the click has returned.
 */
using AngleSharp.Dom;
using Microsoft.AspNetCore.Components.Web;
using CydeLia.Core.Configuration;
using CydeLia.Launcher.Pages;

namespace LauncherTests;

[Collection("server")]
public class HomeTests(ServerFixture server) : LauncherTest
{
    /// <summary>
    /// Order matters below. Card 0 is the locked local entry on loopback port 1, expected to be
    /// offline. Card 1 is the shared server. A server added later becomes index 2 in
    /// Config.GetServers().
    /// </summary>
    private void TwoServers() => Config.SetServers([
        new Server { ServerId = "local", Name = "Local", IpAddress = "127.0.0.1:1", Locked = true },
        new Server { ServerId = "standin", Name = "Stand-in", IpAddress = server.Address }
    ]);

    [Fact]
    public void Home_lists_the_servers_with_their_ping_status_and_a_locked_one_has_no_edit_or_remove()
    {
        TwoServers();
        Hosts();
        var home = Render<Home>();

        // Ping results come in asynchronously, so the status check is retried for up to ten
        // seconds until both cards show the expected status.
        home.WaitForAssertion(() =>
        {
            var cards = home.FindAll(".card-container");
            Assert.Contains(Text("server_card_status_offline"), cards[0].TextContent);
            Assert.Contains(Text("server_card_status_online"), cards[1].TextContent);
        }, TimeSpan.FromSeconds(10));

        // Only the unlocked card renders an actions block, and only the locked card renders a lock
        // marker, so each selector matches exactly one element.
        Assert.Single(home.FindAll(".card-actions"));
        Assert.Single(home.FindAll(".card-lock"));
    }

    [Fact]
    public void A_server_is_refused_without_a_name_then_added_edited_and_removed_and_each_change_is_saved()
    {
        TwoServers();
        var dialogs = Hosts();
        var home = Render<Home>();

        Act(() => Button(home, "home_add_server").Click());
        dialogs.WaitForAssertion(() => dialogs.Find(".form-dialog"));

        // Without a name the server is refused, by the button and by Enter.
        Act(() => dialogs.FindAll("input")[0].Input("   "));
        Act(() => dialogs.FindAll("input")[1].Input(" https://127.0.0.1:5 "));
        // A whitespace-only name counts as missing. The confirm button is disabled, and Enter in
        // the address field adds nothing, so the two seeded servers stay the only ones.
        Assert.True(Button(dialogs, "server_add_confirm").HasAttribute("disabled"));
        Act(() => dialogs.FindAll("input")[1].KeyDown(new KeyboardEventArgs { Key = "Enter" }));
        Assert.Equal(2, Config.GetServers().Count);

        Act(() => dialogs.FindAll("input")[0].Input("Second"));
        Act(() => Button(dialogs, "server_add_confirm").Click());

        home.WaitForAssertion(() => Assert.Equal(3, home.FindAll(".card-container").Count));
        Server added = Config.GetServers()[2];
        Assert.Equal(("Second", "127.0.0.1:5"), (added.Name, added.IpAddress));

        // The locked card has no actions block. That makes index 0 the shared server and index 1
        // the new "Second" server; its first button opens the edit dialog.
        Act(() => home.FindAll(".card-actions")[1].QuerySelector("button")!.Click());
        dialogs.WaitForAssertion(() => dialogs.Find(".form-dialog"));
        Act(() => dialogs.FindAll("input")[0].Input("Renamed"));
        Act(() => Button(dialogs, "server_edit_confirm").Click());
        home.WaitForAssertion(() => Assert.Equal("Renamed", Config.GetServers()[2].Name));

        // The same index logic applies to delete buttons: index 1 is the renamed server, and
        // removing it leaves the two seeded entries.
        Act(() => home.FindAll(".card-action-delete")[1].Click());
        dialogs.WaitForAssertion(() => Button(dialogs, "server_remove_confirm"));
        Act(() => Button(dialogs, "server_remove_confirm").Click());
        home.WaitForAssertion(() => Assert.Equal(2, home.FindAll(".card-container").Count));
        Assert.DoesNotContain(Config.GetServers(), s => s.Name == "Renamed");
    }

    [Fact]
    public void A_click_on_a_server_connects_to_it_and_opens_its_profiles_and_an_unreachable_one_is_reported()
    {
        TwoServers();
        var dialogs = Hosts();
        var home = Render<Home>();

        // Clicking card 0, the unreachable loopback entry, must fail with the default login
        // snackbar. No server may be selected and there must be no navigation to Profiles.
        Act(() => home.FindAll(".card-interactive")[0].Click());
        home.WaitForAssertion(() => Assert.True(SnackbarShows(Text("server_login_default"))), TimeSpan.FromSeconds(15));
        Assert.Null(State.SelectedServer);
        Assert.DoesNotContain("Profiles", Nav.Uri);

        // Clicking card 1 reaches the shared server. The page selects it, allows the server page
        // and navigates to /Profiles.
        Act(() => home.FindAll(".card-interactive")[1].Click());
        home.WaitForAssertion(() => Assert.EndsWith("/Profiles", Nav.Uri), TimeSpan.FromSeconds(15));
        Assert.Equal("Stand-in", State.SelectedServer!.Name);
        Assert.True(State.AllowServerPage);
    }

    [Fact]
    public async Task Auto_connect_logs_in_to_the_last_played_profile_and_drops_one_whose_server_is_gone()
    {
        // ConnectWithProfile names the server "standin". That is why the preferred profile below
        // is stored under "standin". LogoutAndDispose then clears the session, so Home starts as a
        // fresh launcher would.
        var profile = await ConnectWithProfile(server.Address, "auto-" + Guid.NewGuid().ToString("N")[..8]);
        State.LogoutAndDispose();
        Config.SetAutoConnectLastProfile(true);
        Config.SetPreferredProfile("standin", profile.ProfileId);
        Hosts();

        var home = Render<Home>();
        home.WaitForAssertion(() => Assert.EndsWith("/Profile", Nav.Uri), TimeSpan.FromSeconds(15));
        Assert.Equal(profile.ProfileId, State.SelectedProfile!.ProfileId);
        Assert.True(State.AllowServerPage);

        // Once per start: a second launcher with the server removed.
        State.AutoConnectAttempted = false;
        State.LogoutAndDispose();
        Config.SetServers([]);
        // AutoConnectAttempted was reset above, so this render tries again. With the server list
        // empty it cannot find the preferred profile's server, so it clears PreferredProfile and
        // reports the missing server.
        Render<Home>();
        Assert.Null(Config.GetConfig().PreferredProfile);
        Assert.True(SnackbarShows(Text("auto_connect_server_missing")));
    }
}
