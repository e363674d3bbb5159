/*
 * Checks ConfigHelper against a fresh config folder for each Launcher. Values written through the
 * setters are saved and read back by a new ConfigHelper. The game path and the settings folder
 * follow the enable switch. The Linux prefix, umu-run and compatibility-tool paths are validated
 * and detected from the file system and PATH. Locale texts fall back to English and then to the
 * key, and SingleInstanceGuard lets only one holder claim the primary role.
 */
using CydeLia.Core.ALDEREL;
using CydeLia.Core.Configuration;
using CydeLia.Core.Helpers;

namespace CoreTests;

public class ConfigTests
{
    [Fact]
    public void Settings_survive_a_restart_and_are_read_back_live()
    {
        var launcher = new Launcher();
        // This is fetched before the setters run, to show that later changes reach this same
        // object.
        LinuxSettings linux = launcher.Config.GetConfig().LinuxSettings;

        launcher.Config.SetLinuxPrefixPath("/games/prefix");
        launcher.Config.SetLocale("de");
        launcher.Config.SetMinimizeOnLaunch(false);
        launcher.Config.SetClientSize(700, 1100);
        launcher.Config.SetPreferredProfile("s1", "p1");
        launcher.AddServer("10.0.0.1:6969");

        // The object handed out earlier sees the change at once.
        Assert.Equal("/games/prefix", linux.PrefixPath);

        // A new ConfigHelper reads the saved settings from the same config folder.
        LauncherSettings read = new ConfigHelper().GetConfig();
        Assert.Equal("/games/prefix", read.LinuxSettings.PrefixPath);
        Assert.Equal("de", read.Language);
        Assert.False(read.MinimizeOnLaunch);
        Assert.Equal(1100, read.StartSize.Width);
        Assert.Equal("p1", read.PreferredProfile?.ProfileId);
        Assert.Equal(["127.0.0.1:6969", "10.0.0.1:6969"], read.Servers.Select(s => s.IpAddress));
        Assert.True(read.Servers[0].Locked);
    }

    [Fact]
    public void The_game_path_is_the_custom_one_only_while_it_is_switched_on()
    {
        var launcher = new Launcher();
        string game = Temp.Folder("game");

        // Setting the path alone is not enough: until it is switched on, GetGamePath returns the
        // default folder.
        launcher.Config.SetGamePath(game);
        Assert.Equal(Paths.DefaultGameFolder, launcher.Config.GetGamePath());

        launcher.Config.SetEnableGamePath(true);
        Assert.Equal(game, launcher.Config.GetGamePath());
        // The settings folder follows the active game path.
        Assert.Equal(Path.Join(game, "user", "settings"), Paths.AlderelSettingsFolder);
        // Only an existing folder is valid. A missing subfolder or an empty string is not.
        Assert.True(launcher.Config.IsGamePathValid(game));
        Assert.False(launcher.Config.IsGamePathValid(Path.Join(game, "missing")));
        Assert.False(launcher.Config.IsGamePathValid(""));
    }

    [Fact]
    public void Linux_paths_are_checked_and_detected()
    {
        var launcher = new Launcher();
        string root = Temp.Folder("linux");
        string game = Path.Join(root, "prefix", "drive_c", "Games", "ALDEREL");
        Directory.CreateDirectory(game);
        string bin = Path.Join(root, "bin");
        Directory.CreateDirectory(bin);
        string umu = Path.Join(bin, "umu-run");
        // Empty files are enough here. A path passes only if the file exists and is named umu-run,
        // so bin/umu fails, and so does an umu-run path where no file exists.
        File.WriteAllText(umu, "");
        File.WriteAllText(Path.Join(bin, "umu"), "");

        Assert.True(launcher.Config.IsUmuPathValid(umu));
        Assert.False(launcher.Config.IsUmuPathValid(Path.Join(bin, "umu")));
        Assert.False(launcher.Config.IsUmuPathValid(Path.Join(root, "umu-run")));
        Assert.True(launcher.Config.IsPrefixPathValid(Path.Join(root, "prefix")));
        Assert.False(launcher.Config.IsPrefixPathValid(""));

        // Without a prefix around the game there is nothing to detect.
        Assert.Equal("", launcher.Config.TryDetectPrefixFromGamePath());
        launcher.Config.SetGamePath(game);
        launcher.Config.SetEnableGamePath(true);
        // With the custom path on, the prefix is found as the folder above drive_c in
        // root/prefix/drive_c/Games/ALDEREL, giving root/prefix.
        Assert.Equal(Path.Join(root, "prefix"), launcher.Config.TryDetectPrefixFromGamePath());

        // PATH is saved and restored in finally, so the change cannot reach later tests, which run
        // one at a time.
        string path = Environment.GetEnvironmentVariable("PATH")!;
        try
        {
            Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
            // bin comes first on PATH, so detection finds the umu-run placed there.
            Assert.Equal(umu, launcher.Config.TryDetectUmuPath());
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    [Fact]
    public async Task Proton_builds_are_found_in_an_added_folder()
    {
        var launcher = new Launcher();
        string tools = Temp.Folder("proton");
        // A build is a folder that holds a file named proton. not-a-build has no such file and is
        // left out.
        foreach (string build in new[] { "GE-Proton9-1", "Proton 8.0" })
        {
            Directory.CreateDirectory(Path.Join(tools, build));
            File.WriteAllText(Path.Join(tools, build, "proton"), "");
        }

        Directory.CreateDirectory(Path.Join(tools, "not-a-build"));
        string empty = Temp.Folder("no-proton");

        // The build is unknown until a search folder that holds it is added.
        Assert.False(launcher.Config.IsProtonVersionValid("GE-Proton9-1"));
        // Adding fails for a folder without builds, for a missing folder, and for a folder already
        // added, even when it has a trailing slash. Only the first add of tools succeeds.
        Assert.False(launcher.Config.AddLinuxProtonSearchPath(empty));
        Assert.False(launcher.Config.AddLinuxProtonSearchPath(Path.Join(tools, "missing")));
        Assert.True(launcher.Config.AddLinuxProtonSearchPath(tools));
        Assert.False(launcher.Config.AddLinuxProtonSearchPath(tools + "/"));

        List<string> versions = await launcher.Linux.GetProtonVersions();
        Assert.Contains("GE-Proton9-1", versions);
        Assert.Contains("Proton 8.0", versions);
        Assert.DoesNotContain("not-a-build", versions);
        Assert.True(launcher.Config.IsProtonVersionValid("GE-Proton9-1"));

        // The added folder is kept with the settings.
        Assert.Contains(tools, new ConfigHelper().GetConfig().LinuxSettings.ProtonSearchPaths);
    }

    [Fact]
    public void A_missing_text_falls_back_to_English_then_to_its_key()
    {
        var launcher = new Launcher();
        string locales = Temp.Folder("locales");
        // de has no "info", so that text comes from en. A key found in neither file returns the
        // key itself.
        File.WriteAllText(Path.Join(locales, "en.json"), """{ "home": "Home", "info": "Info" }""");
        File.WriteAllText(Path.Join(locales, "de.json"), """{ "home": "Startseite" }""");
        launcher.Config.SetLocale("de");

        var locale = new LocaleHelper(launcher.Config, locales);

        Assert.Equal("Startseite", locale.Get("home"));
        Assert.Equal("Info", locale.Get("info"));
        Assert.Equal("no_such_key", locale.Get("no_such_key"));
        // One locale is listed for each JSON file in the folder.
        Assert.Equal(["de", "en"], locale.GetAvailableLocales().Keys);

        locale.SetLocale("en");
        Assert.Equal("Home", locale.Get("home"));
        // An unknown locale leaves texts in English.
        locale.SetLocale("xx");
        Assert.Equal("Home", locale.Get("home"));
    }

    [Fact]
    public void Only_one_launcher_claims_the_instance()
    {
        // A Launcher is created only to set Paths.ConfigFolder to a fresh temp folder before the
        // guards are made.
        _ = new Launcher();
        using var first = new SingleInstanceGuard();
        using var second = new SingleInstanceGuard();

        Assert.True(first.TryClaimPrimary());
        Assert.False(second.TryClaimPrimary());

        // Disposing the first guard releases its claim. The using declaration disposes it once
        // more when the test ends.
        first.Dispose();
        Assert.True(second.TryClaimPrimary());
    }
}
