using CydeLia.Core.Helpers;

namespace LauncherTests;

/// <summary>
/// The stand-in game (built beside the tests) in a game folder inside a Wine prefix, with an umu-run
/// script that insists on the prefix, Proton and game id before it runs the game, and a Proton build.
/// </summary>
public static class StandInGame
{
    public static string Install(ConfigHelper config)
    {
        string root = Temp.Folder("game");
        string game = Path.Join(root, "prefix", "drive_c", "Games", "ALDEREL");
        Directory.CreateDirectory(game);
        File.Copy(Path.Join(AppContext.BaseDirectory, "EscapeFromTarkov"), Path.Join(game, "EscapeFromTarkov.exe"));
        foreach (string file in new[] { "EscapeFromTarkov.dll", "EscapeFromTarkov.runtimeconfig.json", "EscapeFromTarkov.deps.json" })
        {
            File.Copy(Path.Join(AppContext.BaseDirectory, file), Path.Join(game, file));
        }

        string umu = Path.Join(root, "umu-run");
        File.WriteAllText(umu, "#!/bin/sh\n[ -d \"$WINEPREFIX\" ] && [ -f \"$PROTONPATH/proton\" ] && [ \"$GAMEID\" = umu-default ] || exit 3\nexec \"$@\"\n");
        File.SetUnixFileMode(umu, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        string proton = Path.Join(root, "compatibilitytools.d", "GE-Proton9-1");
        Directory.CreateDirectory(proton);
        File.WriteAllText(Path.Join(proton, "proton"), "");

        config.SetGamePath(game);
        config.SetEnableGamePath(true);
        config.SetLinuxUmuPath(umu);
        config.SetLinuxPrefixPath(config.TryDetectPrefixFromGamePath());
        config.AddLinuxProtonSearchPath(Path.GetDirectoryName(proton)!);
        config.SetLinuxProtonVersion("GE-Proton9-1");
        config.SetLinuxLaunchSettings($"ALDEREL_STANDIN_GAME_SECONDS=1 DOTNET_ROOT={DotnetRoot}");
        return game;
    }

    // The stand-in game's apphost finds the runtime the tests run on.
    private static string DotnetRoot => Path.GetFullPath(Path.Join(System.Runtime.InteropServices.RuntimeEnvironment.GetRuntimeDirectory(), "..", "..", ".."));
}
