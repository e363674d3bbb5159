namespace CydeLia.Core.ALDEREL;

/// <summary>
/// Where the launcher and the game keep their files. The launcher's own files live in ConfigFolder:
/// the user's config folder (%APPDATA%\ALDEREL.Launcher, ~/.config/ALDEREL.Launcher), or the folder
/// named by the ALDEREL_LAUNCHER_HOME environment variable; a test may also set ConfigFolder itself.
/// The game's files are found under GameFolder, which ConfigHelper keeps in step with the game path.
/// </summary>
public static class Paths
{
    public const string GameExecutable = "EscapeFromTarkov.exe";

    public static string ConfigFolder { get; set; } =
        Environment.GetEnvironmentVariable("ALDEREL_LAUNCHER_HOME") is { Length: > 0 } home
            ? home
            : Path.Join(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "ALDEREL.Launcher");

    /// <summary>The game folder in use (ConfigHelper.GetGamePath).</summary>
    public static string GameFolder { get; set; } = DefaultGameFolder;

    /// <summary>Without a custom game path the launcher is expected to sit in the game folder.</summary>
    public static string DefaultGameFolder => Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);

    public static string ConfigFile => Path.Join(ConfigFolder, "config.json");
    public static string LockFile => Path.Join(ConfigFolder, "launcher.lock");
    public static string LauncherLog => Path.Join(ConfigFolder, "Logs", "launcher.log");
    public static string BackgroundsPath => Path.Join(ConfigFolder, "backgrounds");

    /// <summary>The game's temp and cache folder: deleted by "clean temp files" and by clear-cache-on-launch.</summary>
    public static string AlderelAppDataFolder => Path.Join(Path.GetTempPath(), "ALDEREL");
    /// <summary>Downloaded asset bundles live in the cache, so clearing it fetches them again.</summary>
    public static string BundlesFolder => Path.Join(AlderelAppDataFolder, "bundles");

    /// <summary>The modded game's own settings, inside the game folder.</summary>
    public static string AlderelSettingsFolder => Path.Join(GameFolder, "user", "settings");
    public static string LogsFolder => Path.Join(GameFolder, "user", "logs");
    public static string ProfilesFolder => Path.Join(GameFolder, "user", "profiles");

    /// <summary>The unmodded game's settings, copied in by "load live settings".</summary>
    public static string EftSettingsFolder => Path.Join(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Battlestate Games", "Escape from Tarkov", "Settings");
}
