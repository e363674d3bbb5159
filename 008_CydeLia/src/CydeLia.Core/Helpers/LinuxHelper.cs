using CydeLia.Core.Configuration;

namespace CydeLia.Core.Helpers;

/// <summary>
/// Finds the Proton builds the game can run with on Linux: every folder holding a "proton" script,
/// in Steam's compatibility-tool and library folders and in the folders the user added.
/// </summary>
public class LinuxHelper
{
    private readonly ConfigHelper _config;

    public LinuxHelper(ConfigHelper config)
    {
        _config = config;
    }

    /// <summary>The names of the Proton builds found, sorted, each once.</summary>
    public Task<List<string>> GetProtonVersions()
    {
        LinuxSettings linux = _config.GetConfig().LinuxSettings;
        return Task.Run(() => SearchFolders(linux)
            .SelectMany(ProtonBuildsIn)
            .Select(Path.GetFileName)
            .OfType<string>()
            .Distinct()
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToList());
    }

    /// <summary>The folder of the named Proton build, or null when none is found.</summary>
    internal static string? FindProton(LinuxSettings linux, string version) =>
        SearchFolders(linux).SelectMany(ProtonBuildsIn).FirstOrDefault(build => Path.GetFileName(build) == version);

    internal static IEnumerable<string> DefaultProtonFolders()
    {
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME") is { Length: > 0 } xdg ? xdg : Path.Join(home, ".local", "share");

        return new[]
        {
            Path.Join(home, ".steam", "root", "compatibilitytools.d"),
            Path.Join(home, ".steam", "steam", "compatibilitytools.d"),
            Path.Join(dataHome, "Steam", "compatibilitytools.d"),
            Path.Join(home, ".var", "app", "com.valvesoftware.Steam", "data", "Steam", "compatibilitytools.d"),
            Path.Join(home, ".steam", "steam", "steamapps", "common"),
            Path.Join(dataHome, "Steam", "steamapps", "common"),
            "/usr/share/steam/compatibilitytools.d",
        };
    }

    private static IEnumerable<string> SearchFolders(LinuxSettings linux) =>
        linux.ProtonSearchPaths.Concat(DefaultProtonFolders());

    /// <summary>The Proton builds in a folder: the folder itself when it is one, else its sub-folders that are.</summary>
    internal static IEnumerable<string> ProtonBuildsIn(string folder)
    {
        if (IsProtonBuild(folder))
        {
            return [folder];
        }

        try
        {
            return Directory.Exists(folder) ? Directory.GetDirectories(folder).Where(IsProtonBuild).ToList() : [];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    private static bool IsProtonBuild(string folder) => File.Exists(Path.Join(folder, "proton"));
}
