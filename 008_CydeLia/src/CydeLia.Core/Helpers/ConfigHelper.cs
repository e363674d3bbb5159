using System.Text.Json;
using CydeLia.Core.ALDEREL;
using CydeLia.Core.Configuration;

namespace CydeLia.Core.Helpers;

/// <summary>
/// Holds the launcher's settings. They are read from Paths.ConfigFile when the helper is made and
/// written back after every change; GetConfig returns the live object, so a change is seen at once.
/// </summary>
public class ConfigHelper
{
    internal static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    private readonly object _sync = new();
    private readonly LauncherSettings _settings;

    public ConfigHelper()
    {
        _settings = Load();
        Paths.GameFolder = GetGamePath();
    }

    public LauncherSettings GetConfig() => _settings;

    private static LauncherSettings Load()
    {
        try
        {
            if (File.Exists(Paths.ConfigFile) &&
                JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(Paths.ConfigFile), Json) is { } loaded)
            {
                loaded.LinuxSettings ??= new LinuxSettings();
                loaded.Servers ??= new List<Server>();
                loaded.StartSize ??= new WindowSize();
                loaded.StartLocation ??= new WindowLocation();
                return loaded;
            }
        }
        catch (JsonException)
        {
            // A damaged file is replaced by the defaults on the next save.
        }

        return new LauncherSettings
        {
            // The local server this machine runs; shipped locked so it can't be lost.
            Servers = { new Server { ServerId = "local", Name = "Local", IpAddress = "127.0.0.1:6969", Locked = true } }
        };
    }

    private void Save()
    {
        lock (_sync)
        {
            Directory.CreateDirectory(Paths.ConfigFolder);
            string temp = Paths.ConfigFile + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(_settings, Json));
            File.Move(temp, Paths.ConfigFile, true);
        }
    }

    private void Change(Action<LauncherSettings> change)
    {
        change(_settings);
        Save();
    }

    #region Servers

    /// <summary>A copy of the saved servers; hand the edited list back to SetServers.</summary>
    public List<Server> GetServers() => _settings.Servers.ToList();

    public void SetServers(List<Server> servers) => Change(s => s.Servers = servers.ToList());

    public void SetPreferredProfile(string serverId, string profileId) =>
        Change(s => s.PreferredProfile = new PreferredProfile { ServerId = serverId, ProfileId = profileId });

    public void ClearPreferredProfile() => Change(s => s.PreferredProfile = null);

    #endregion

    #region Window and interface

    public void SetFirstRun(bool value) => Change(s => s.FirstRun = value);
    public void SetAlwaysOnTop(bool value) => Change(s => s.AlwaysTop = value);
    public void SetCloseToTray(bool value) => Change(s => s.CloseToTray = value);
    public void SetMinimizeOnLaunch(bool value) => Change(s => s.MinimizeOnLaunch = value);
    public void SetCloseOnGameStart(bool value) => Change(s => s.CloseOnGameStart = value);
    public void SetUseBackground(bool value) => Change(s => s.UseBackground = value);
    public void SetBackgroundRotationSeconds(int seconds) => Change(s => s.BackgroundRotationSeconds = seconds);
    public void SetAutoConnectLastProfile(bool value) => Change(s => s.AutoConnectLastProfile = value);
    public void SetClearCacheOnLaunch(bool value) => Change(s => s.ClearCacheOnLaunch = value);
    public void SetDebugLogging(bool value) => Change(s => s.DebugLogging = value);
    public void SetLocale(string language) => Change(s => s.Language = language);

    public void SetClientSize(int height, int width) => Change(s =>
    {
        s.StartSize.Height = height;
        s.StartSize.Width = width;
    });

    public void SetClientLocation(int top, int left) => Change(s =>
    {
        s.StartLocation.Top = top;
        s.StartLocation.Left = left;
    });

    #endregion

    #region Game path

    /// <summary>The custom game path when it is switched on, else the launcher's own folder.</summary>
    public string GetGamePath() =>
        _settings.EnableGamePath && !string.IsNullOrWhiteSpace(_settings.GamePath) ? _settings.GamePath : Paths.DefaultGameFolder;

    public bool IsGamePathValid(string path) => !string.IsNullOrWhiteSpace(path) && Directory.Exists(path);

    public void SetGamePath(string path)
    {
        Change(s => s.GamePath = path);
        Paths.GameFolder = GetGamePath();
    }

    public void SetEnableGamePath(bool value)
    {
        Change(s => s.EnableGamePath = value);
        Paths.GameFolder = GetGamePath();
    }

    #endregion

    #region Linux

    public bool IsPrefixPathValid(string path) => !string.IsNullOrEmpty(path) && Directory.Exists(path);

    public bool IsUmuPathValid(string path) =>
        !string.IsNullOrEmpty(path) && File.Exists(path) && Path.GetFileName(path) == "umu-run";

    /// <summary>Valid when a Proton build of that name is found in the search folders now.</summary>
    public bool IsProtonVersionValid(string version) =>
        !string.IsNullOrEmpty(version) && LinuxHelper.FindProton(_settings.LinuxSettings, version) is not null;

    /// <summary>
    /// A Wine prefix holds drive_c; a game installed inside a prefix (…/prefix/drive_c/Games/…)
    /// gives that prefix. Returns "" when the game path lies in no prefix.
    /// </summary>
    public string TryDetectPrefixFromGamePath()
    {
        for (var dir = new DirectoryInfo(GetGamePath()); dir is not null; dir = dir.Parent)
        {
            if (dir.Name == "drive_c" && dir.Parent is not null)
            {
                return dir.Parent.FullName;
            }
        }

        return "";
    }

    /// <summary>umu-run from PATH or its usual install places; "" when none is found.</summary>
    public string TryDetectUmuPath()
    {
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        IEnumerable<string> folders = (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Concat([Path.Join(home, ".local", "bin"), "/usr/bin", "/usr/local/bin"]);

        return folders.Select(f => Path.Join(f, "umu-run")).FirstOrDefault(File.Exists) ?? "";
    }

    /// <summary>
    /// Adds a folder to search for Proton builds. Refused (false) when the folder doesn't exist,
    /// is already searched, or holds no Proton build.
    /// </summary>
    public bool AddLinuxProtonSearchPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
        {
            return false;
        }

        string full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        LinuxSettings linux = _settings.LinuxSettings;
        if (linux.ProtonSearchPaths.Contains(full) || LinuxHelper.DefaultProtonFolders().Contains(full) ||
            !LinuxHelper.ProtonBuildsIn(full).Any())
        {
            return false;
        }

        Change(s => s.LinuxSettings.ProtonSearchPaths.Add(full));
        return true;
    }

    /// <summary>Takes over the values of the given settings, keeping the live object the same.</summary>
    public void SetLinuxSettings(LinuxSettings linux) => Change(s =>
    {
        if (ReferenceEquals(s.LinuxSettings, linux))
        {
            return;
        }

        s.LinuxSettings.PrefixPath = linux.PrefixPath;
        s.LinuxSettings.UmuPath = linux.UmuPath;
        s.LinuxSettings.ProtonVersion = linux.ProtonVersion;
        s.LinuxSettings.LaunchSettings = linux.LaunchSettings;
        s.LinuxSettings.GameMode = linux.GameMode;
        s.LinuxSettings.ProtonSearchPaths = linux.ProtonSearchPaths.ToList();
    });

    public void SetLinuxPrefixPath(string path) => Change(s => s.LinuxSettings.PrefixPath = path);
    public void SetLinuxUmuPath(string path) => Change(s => s.LinuxSettings.UmuPath = path);
    public void SetLinuxProtonVersion(string version) => Change(s => s.LinuxSettings.ProtonVersion = version);
    public void SetLinuxLaunchSettings(string settings) => Change(s => s.LinuxSettings.LaunchSettings = settings);
    public void SetLinuxGameMode(bool value) => Change(s => s.LinuxSettings.GameMode = value);

    #endregion
}
