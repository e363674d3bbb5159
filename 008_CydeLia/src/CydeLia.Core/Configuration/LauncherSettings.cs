namespace CydeLia.Core.Configuration;

/// <summary>
/// The launcher's settings, kept as JSON in the user's config folder (Paths.ConfigFile) by ConfigHelper.
/// GetConfig hands out this object itself, so what a setter changes is read back at once.
/// </summary>
public class LauncherSettings
{
    public bool FirstRun { get; set; } = true;
    public bool AlwaysTop { get; set; }
    public bool CloseToTray { get; set; }
    public bool MinimizeOnLaunch { get; set; } = true;
    public bool CloseOnGameStart { get; set; }
    public bool UseBackground { get; set; } = true;
    public int BackgroundRotationSeconds { get; set; } = 30;
    public bool AutoConnectLastProfile { get; set; }
    public bool ClearCacheOnLaunch { get; set; }
    public bool EnableGamePath { get; set; }
    public bool DebugLogging { get; set; }
    public string Language { get; set; } = "en";
    public string GamePath { get; set; } = "";
    public WindowSize StartSize { get; set; } = new();
    public WindowLocation StartLocation { get; set; } = new();
    public PreferredProfile? PreferredProfile { get; set; }
    public LinuxSettings LinuxSettings { get; set; } = new();
    public List<Server> Servers { get; set; } = new();
}

public class LinuxSettings
{
    public string PrefixPath { get; set; } = "";
    public string UmuPath { get; set; } = "";
    public string ProtonVersion { get; set; } = "";
    /// <summary>Extra environment for the game, as KEY=VALUE pairs separated by spaces.</summary>
    public string LaunchSettings { get; set; } = "";
    public bool GameMode { get; set; }
    /// <summary>Folders added by the user that are searched for Proton builds, beside Steam's own.</summary>
    public List<string> ProtonSearchPaths { get; set; } = new();
}

public class Server
{
    public string ServerId { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>Host and port, e.g. 127.0.0.1:6969; https:// is assumed unless the address names http://.</summary>
    public string IpAddress { get; set; } = "";
    /// <summary>A locked server is shipped with the launcher and can't be edited or removed.</summary>
    public bool Locked { get; set; }
}

public class PreferredProfile
{
    public string ServerId { get; set; } = "";
    public string ProfileId { get; set; } = "";
}

public class WindowSize
{
    public int Width { get; set; } = 1280;
    public int Height { get; set; } = 720;
}

public class WindowLocation
{
    public int Top { get; set; }
    public int Left { get; set; }
}
