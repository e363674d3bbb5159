/*
 * Runs the game helper end to end with a logged-in profile on the shared server. CheckGame fails
 * until the game's files are copied in, and PatchGame creates the user settings folder.
 * LaunchGameLinux runs the game through a shell script named umu-run that checks the prefix, tool
 * and game id. WaitForGameRunning and MonitorGame then follow the process until its log shows the
 * token and backend. A second test serves two bundles from a local web app and checks downloading,
 * skipping, and the error naming a missing file's key.
 */
using CydeLia.Core.ALDEREL;
using CydeLia.Core.ALDEREL.Bundles;
using Microsoft.AspNetCore.Http;

namespace CoreTests;

[Collection("server")]
public class GameTests(ServerFixture server)
{
    [Fact]
    public async Task The_stand_in_game_is_checked_launched_through_umu_and_monitored()
    {
        var launcher = new Launcher();
        // A short random suffix keeps usernames unique on the server that all the tests share.
        MiniProfile profile = await launcher.ConnectWithProfile(server.Address, "game-" + Guid.NewGuid().ToString("N")[..8]);
        Assert.True(await launcher.Session.LoginToProfileAsync(profile));

        string root = Temp.Folder("game");
        string prefix = Path.Join(root, "prefix");
        string game = Path.Join(prefix, "drive_c", "Games", "ALDEREL");
        Directory.CreateDirectory(game);
        launcher.Config.SetGamePath(game);
        launcher.Config.SetEnableGamePath(true);

        // The game folder exists but holds no executable, so the check fails and the error names
        // the expected file.
        Assert.False(await launcher.Game.CheckGame());
        Assert.Contains("EscapeFromTarkov.exe", launcher.Game.ErrorMessage);

        // The stand-in game, built beside the tests, under the game's name.
        File.Copy(Path.Join(AppContext.BaseDirectory, "EscapeFromTarkov"), Path.Join(game, "EscapeFromTarkov.exe"));
        // The executable is an apphost, so its dll and its runtimeconfig and deps json files must
        // sit beside it.
        foreach (string file in new[] { "EscapeFromTarkov.dll", "EscapeFromTarkov.runtimeconfig.json", "EscapeFromTarkov.deps.json" })
        {
            File.Copy(Path.Join(AppContext.BaseDirectory, file), Path.Join(game, file));
        }

        Assert.True(await launcher.Game.CheckGame());
        Assert.True(await launcher.Game.PatchGame());
        Assert.True(Directory.Exists(Path.Join(game, "user", "settings")));

        // umu-run stands in as a script that insists on the prefix, Proton and game id, then runs the game.
        string umu = Path.Join(root, "umu-run");
        // The script exits with 3 unless WINEPREFIX is a folder, PROTONPATH holds a proton file
        // and GAMEID is umu-default. Otherwise it execs its arguments, which start the game.
        File.WriteAllText(umu, "#!/bin/sh\n[ -d \"$WINEPREFIX\" ] && [ -f \"$PROTONPATH/proton\" ] && [ \"$GAMEID\" = umu-default ] || exit 3\nexec \"$@\"\n");
        // Without the execute bit the script could not be run.
        File.SetUnixFileMode(umu, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        string proton = Path.Join(root, "compatibilitytools.d", "GE-Proton9-1");
        Directory.CreateDirectory(proton);
        File.WriteAllText(Path.Join(proton, "proton"), "");

        // An umu-run path that does not exist makes the launch fail at once, with umu-run named in
        // the error.
        launcher.Config.SetLinuxUmuPath(Path.Join(root, "missing", "umu-run"));
        Assert.False(launcher.Game.LaunchGameLinux());
        Assert.Contains("umu-run", launcher.Game.ErrorMessage);

        launcher.Config.SetLinuxUmuPath(umu);
        // The prefix is detected from the game path, which lies under prefix/drive_c.
        launcher.Config.SetLinuxPrefixPath(launcher.Config.TryDetectPrefixFromGamePath());
        Assert.True(launcher.Config.AddLinuxProtonSearchPath(Path.GetDirectoryName(proton)!));
        launcher.Config.SetLinuxProtonVersion("GE-Proton9-1");
        launcher.Config.SetLinuxLaunchSettings($"ALDEREL_STANDIN_GAME_SECONDS=2 DOTNET_ROOT={DotnetRoot}");

        Assert.True(launcher.Game.LaunchGameLinux(), launcher.Game.ErrorMessage);
        Assert.True(await launcher.Game.WaitForGameRunning(TimeSpan.FromSeconds(20)), launcher.Game.ErrorMessage);
        Assert.False(await launcher.Game.CheckGame());

        // False: the game ran and has closed.
        Assert.False(await launcher.Game.MonitorGame());
        // The game writes this log under Logs in the game folder. The token is the profile id and
        // the backend is the server address.
        string log = File.ReadAllText(Path.Join(game, "Logs", "standin-game.log"));
        Assert.Contains($"token={profile.ProfileId} backend={server.Address}", log);
        Assert.Contains("closed", log);
    }

    [Fact]
    public async Task Bundles_are_downloaded_once_with_progress()
    {
        int port = Temp.FreePort();
        // A fixed seed of 1 makes the 300,000 random bytes the same on every run.
        byte[] content = new byte[300_000];
        new Random(1).NextBytes(content);
        await using WebApplication bundleServer = WebApplication.CreateBuilder().Build();
        bundleServer.Urls.Add($"http://127.0.0.1:{port}");
        // The listing handler captures this flag, so setting it later changes b.bundle's path in
        // the next listing without a restart.
        bool broken = false;
        bundleServer.MapGet("/launcher/v2/bundles", () => Results.Json(new
        {
            response = new object[]
            {
                new { key = "mod/a.bundle", path = "/files/a", size = content.Length },
                new { key = "mod/sub/b.bundle", path = broken ? "/files/missing" : "/files/b", size = 5 }
            }
        }));
        bundleServer.MapGet("/files/a", () => Results.Bytes(content));
        bundleServer.MapGet("/files/b", () => Results.Bytes("hello"u8.ToArray()));
        await bundleServer.StartAsync();

        // The bundle cache lies in the temp folder: a fresh one for this test.
        string temp = Environment.GetEnvironmentVariable("TMPDIR");
        Environment.SetEnvironmentVariable("TMPDIR", Temp.Folder("tmp"));
        try
        {
            var launcher = new Launcher();
            // The bundle list and the files are requested from this selected server's address.
            launcher.State.SetSelectedServer(new CydeLia.Core.Configuration.Server { IpAddress = $"http://127.0.0.1:{port}" });
            var reports = new List<BundleProgress>();
            // Reports are collected on the calling thread. Progress<T> would post them to a
            // captured context, and they could arrive after the await.
            var progress = new SyncProgress(reports.Add);

            Assert.True(await launcher.Game.AcquireBundles(progress), launcher.Game.ErrorMessage);
            Assert.Equal(content, File.ReadAllBytes(Path.Join(Paths.BundlesFolder, "mod", "a.bundle")));
            Assert.Equal("hello", File.ReadAllText(Path.Join(Paths.BundlesFolder, "mod", "sub", "b.bundle")));
            // The last report shows both bundles done, at 100 percent.
            Assert.Equal((2, 2, 100d), (reports[^1].Current, reports[^1].Total, reports[^1].Percentage));

            // Present at full size: nothing is fetched again, so a broken link doesn't matter.
            broken = true;
            reports.Clear();
            Assert.True(await launcher.Game.AcquireBundles(progress));
            Assert.DoesNotContain(reports, r => r.IsDownloading);

            // With b.bundle deleted, it must be fetched again from the now broken path, so
            // acquiring fails and the error names its key.
            File.Delete(Path.Join(Paths.BundlesFolder, "mod", "sub", "b.bundle"));
            Assert.False(await launcher.Game.AcquireBundles(progress));
            Assert.Contains("mod/sub/b.bundle", launcher.Game.ErrorMessage);
        }
        finally
        {
            Environment.SetEnvironmentVariable("TMPDIR", temp);
        }

        await bundleServer.StopAsync();
    }

    // The stand-in game's apphost finds the runtime this test runs on: <root>/shared/Microsoft.NETCore.App/<version>/.
    private static string DotnetRoot => Path.GetFullPath(Path.Join(System.Runtime.InteropServices.RuntimeEnvironment.GetRuntimeDirectory(), "..", "..", ".."));

    /// <summary>
    /// Calls the callback at once on the reporting thread, so every report is in the list as soon
    /// as Report returns.
    /// </summary>
    private sealed class SyncProgress(Action<BundleProgress> report) : IProgress<BundleProgress>
    {
        public void Report(BundleProgress value) => report(value);
    }
}
