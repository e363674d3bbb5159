/*
 * Drives SessionHelper against the shared server and against local listeners that are not game
 * servers. A failed connect reports the step that failed and tells a timeout apart from a cancel,
 * and a wrong username gives no login. Creating, wiping, removing and refreshing profiles answer
 * Success or Rejected as the server's profile list changes. Each test uses its own Launcher and
 * unique usernames, because the whole collection shares one server and its data.
 */
using System.Net;
using System.Net.Sockets;
using CydeLia.Core.ALDEREL;
using CydeLia.Core.ALDEREL.Requests;
using CydeLia.Core.ALDEREL.Responses;
using CydeLia.Core.Configuration;

namespace CoreTests;

[Collection("server")]
public class SessionTests(ServerFixture server)
{
    [Fact]
    public async Task A_web_server_that_is_no_game_server_fails_at_verifying()
    {
        int port = Temp.FreePort();
        // An empty ASP.NET Core app answers HTTP but has no game routes, so the connection gets
        // through and the verifying step fails.
        await using WebApplication other = WebApplication.CreateBuilder().Build();
        other.Urls.Add($"http://127.0.0.1:{port}");
        await other.StartAsync();
        var launcher = new Launcher();

        ConnectResult result = await launcher.Session.ConnectToServerAsync(launcher.AddServer($"http://127.0.0.1:{port}"));

        Assert.False(result.Success);
        Assert.Equal(ConnectStep.Verifying, result.FailedStep);
        await other.StopAsync();
    }

    [Fact]
    public async Task A_server_that_never_answers_times_out_and_a_cancel_is_no_time_out()
    {
        // Accepts connections and never answers.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        var accepted = new List<TcpClient>();
        // Accepted clients are kept open, so each request hangs without a reply. Once the listener
        // stops, AcceptTcpClientAsync throws and the loop ends.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                accepted.Add(await silent.AcceptTcpClientAsync());
            }
        });
        string address = $"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}";

        try
        {
            var launcher = new Launcher();
            // A 300 ms request timeout makes the silent server fail at the connecting step, with
            // TimedOut set.
            launcher.Session.RequestTimeout = TimeSpan.FromMilliseconds(300);
            ConnectResult timedOut = await launcher.Session.ConnectToServerAsync(launcher.AddServer(address));

            Assert.False(timedOut.Success);
            Assert.True(timedOut.TimedOut);
            Assert.Equal(ConnectStep.Connecting, timedOut.FailedStep);

            // The timeout is raised to 30 s, so only the token, cancelled after 300 ms, can end
            // the second attempt.
            launcher.Session.RequestTimeout = TimeSpan.FromSeconds(30);
            using var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));
            var clock = System.Diagnostics.Stopwatch.StartNew();
            ConnectResult cancelled = await launcher.Session.ConnectToServerAsync(launcher.AddServer(address), null, cancel.Token);

            Assert.False(cancelled.Success);
            Assert.False(cancelled.TimedOut);
            // Finishing in well under 10 s shows that the cancel, not the 30 s timeout, ended the
            // wait.
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(10));
            // A failed connect leaves no server selected.
            Assert.Null(launcher.State.SelectedServer);
        }
        finally
        {
            // The listener and every accepted client are closed whatever the outcome, freeing the
            // port and the sockets.
            silent.Stop();
            accepted.ForEach(c => c.Dispose());
        }
    }

    [Fact]
    public async Task Login_by_a_wrong_username_fails()
    {
        var launcher = new Launcher();
        Assert.True((await launcher.Session.ConnectToServerAsync(launcher.AddServer(server.Address))).Success);

        // An unknown username yields null, and no profile is selected.
        Assert.Null(await launcher.Session.LoginWithDetailsAsync("nobody-" + Guid.NewGuid().ToString("N")));
        Assert.Null(launcher.State.SelectedProfile);
    }

    [Fact]
    public async Task Create_wipe_and_remove_answer_as_the_launchers_expect()
    {
        var launcher = new Launcher();
        string name = "wipe-" + Guid.NewGuid().ToString("N")[..8];
        MiniProfile profile = await launcher.ConnectWithProfile(server.Address, name);

        // A taken username and an edition the server doesn't have are refused, with the list still sent.
        Assert.Equal(ProfileRequestResult.Rejected, await launcher.Session.CreateProfileAsync(name, "Standard"));
        Assert.Equal(ProfileRequestResult.Rejected, await launcher.Session.CreateProfileAsync(name + "x", "No Such Edition"));
        Assert.Contains(launcher.State.ProfileList, p => p.Username == name);

        // Wiping with a changed edition resets the profile under that edition, as the updated list
        // shows.
        profile.Edition = "Edge Of Darkness";
        Assert.Equal(ProfileRequestResult.Success, await launcher.Session.WipeProfileAsync(profile));
        Assert.Equal("Edge Of Darkness", launcher.State.ProfileList.Single(p => p.Username == name).Edition);

        // The launchers' own call, as the profile pages make it.
        ALDERELRemoveResponse? removed = await launcher.Http.GameServerPut<ALDERELRemoveResponse>(
            "/launcher/v2/remove", new ALDERELLoginRequest { Username = name }, CancellationToken.None);
        Assert.True(removed!.Response);
        Assert.DoesNotContain(removed.Profiles, p => p.Username == name);
        Assert.False(File.Exists(Path.Join(server.DataFolder, "profiles", profile.ProfileId + ".json")));

        // Once the profile is removed, both removing and wiping that username are rejected.
        Assert.Equal(ProfileRequestResult.Rejected, await launcher.Session.RemoveProfileAsync(name));
        Assert.Equal(ProfileRequestResult.Rejected, await launcher.Session.WipeProfileAsync(profile));
    }

    [Fact]
    public async Task Refresh_takes_the_selected_profile_again_from_the_server()
    {
        var launcher = new Launcher();
        MiniProfile profile = await launcher.ConnectWithProfile(server.Address, "refresh-" + Guid.NewGuid().ToString("N")[..8]);
        Assert.True(await launcher.Session.LoginToProfileAsync(profile));

        // Another launcher changes the profile on the server.
        var other = new Launcher();
        Assert.True((await other.Session.ConnectToServerAsync(other.AddServer(server.Address))).Success);
        // The wipe goes by username and gives a new edition. The first launcher's selected profile
        // keeps the old edition until it is refreshed.
        Assert.Equal(ProfileRequestResult.Success, await other.Session.WipeProfileAsync(new MiniProfile { Username = profile.Username, Edition = "Edge Of Darkness" }));

        Assert.True(await launcher.Session.RefreshSelectedProfileAsync());
        Assert.Equal("Edge Of Darkness", launcher.State.SelectedProfile!.Edition);

        Assert.Equal(ProfileRequestResult.Success, await other.Session.RemoveProfileAsync(profile.Username));
        // Once the profile has been removed elsewhere, refreshing it fails.
        Assert.False(await launcher.Session.RefreshSelectedProfileAsync());
    }
}
