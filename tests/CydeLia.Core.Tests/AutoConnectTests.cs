/*
 * Walks TryAutoConnectAsync through its outcomes against the shared server. A preference naming a
 * server that is not in the list, or a profile the server lacks, is cleared. A server that cannot
 * be reached keeps the preference for a later try. Each attempt sets AutoConnectAttempted, so the
 * test resets that flag before every new try, and with the auto-connect setting off nothing is
 * tried.
 */
using CydeLia.Core.ALDEREL;
using CydeLia.Core.Configuration;

namespace CoreTests;

[Collection("server")]
public class AutoConnectTests(ServerFixture server)
{
    [Fact]
    public async Task Auto_connect_drops_a_preference_whose_server_or_profile_is_gone_and_keeps_an_unreachable_one()
    {
        var launcher = new Launcher();
        launcher.Config.SetAutoConnectLastProfile(true);

        launcher.Config.SetPreferredProfile("no-such-server", "x");
        Assert.Equal(AutoConnectResult.ServerUnavailable, await launcher.Session.TryAutoConnectAsync());
        Assert.Null(launcher.Config.GetConfig().PreferredProfile);
        Assert.Equal(AutoConnectResult.NotAttempted, await launcher.Session.TryAutoConnectAsync());

        launcher.State.AutoConnectAttempted = false;
        // Nothing listens on a port that was just freed, so the connection fails.
        Server down = launcher.AddServer($"http://127.0.0.1:{Temp.FreePort()}");
        launcher.Config.SetPreferredProfile(down.ServerId, "x");
        Assert.Equal(AutoConnectResult.ConnectionFailed, await launcher.Session.TryAutoConnectAsync());
        Assert.NotNull(launcher.Config.GetConfig().PreferredProfile);

        launcher.State.AutoConnectAttempted = false;
        Server up = launcher.AddServer(server.Address);
        // The server has no profile with this id, so besides clearing the preference the server
        // selection is undone.
        launcher.Config.SetPreferredProfile(up.ServerId, "000000000000000000000000");
        Assert.Equal(AutoConnectResult.ProfileMissing, await launcher.Session.TryAutoConnectAsync());
        Assert.Null(launcher.Config.GetConfig().PreferredProfile);
        Assert.Null(launcher.State.SelectedServer);

        launcher.State.AutoConnectAttempted = false;
        launcher.Config.SetAutoConnectLastProfile(false);
        launcher.Config.SetPreferredProfile(up.ServerId, "x");
        Assert.Equal(AutoConnectResult.NotAttempted, await launcher.Session.TryAutoConnectAsync());
    }
}
