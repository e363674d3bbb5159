using CydeLia.Core.ALDEREL;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace CydeLia.Core.Helpers;

/// <summary>
/// The settings page's troubleshooting actions: copy the unmodded game's settings in, clear the
/// modded game's settings, clean the game's temp files, and gather the logs worth sending.
/// </summary>
public class TroubleshootingHelper
{
    private readonly ConfigHelper _config;
    private readonly ILogger<TroubleshootingHelper> _logger;

    public TroubleshootingHelper(ConfigHelper config, ILogger<TroubleshootingHelper>? logger = null)
    {
        _config = config;
        _logger = logger ?? NullLogger<TroubleshootingHelper>.Instance;
    }

    /// <summary>Copies the live game's settings over the modded game's; NotFound when there are none.</summary>
    public TroubleshootResult LoadLiveSettings()
    {
        string source = Paths.EftSettingsFolder;
        string target = Paths.AlderelSettingsFolder;
        if (!Directory.Exists(source))
        {
            _logger.LogWarning("Settings can not be loaded from live, path given: {Folder}", source);
            return TroubleshootResult.NotFound;
        }

        try
        {
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                string copy = Path.Join(target, Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
                File.Copy(file, copy, true);
            }
        }
        catch (Exception e)
        {
            _logger.LogWarning("Unable to load live settings {Exception}", e);
            return TroubleshootResult.Failed;
        }

        return TroubleshootResult.Cleaned;
    }

    /// <summary>Empties the modded game's settings folder.</summary>
    public TroubleshootResult ClearGameSettings()
    {
        var folder = new DirectoryInfo(Paths.AlderelSettingsFolder);
        if (!folder.Exists)
        {
            return TroubleshootResult.NotFound;
        }

        return Delete(() =>
        {
            folder.Delete(true);
            Directory.CreateDirectory(folder.FullName);
        }, "game settings");
    }

    /// <summary>Deletes the game's temp and cache folder (downloaded bundles included).</summary>
    public TroubleshootResult CleanTempFiles()
    {
        var folder = new DirectoryInfo(Paths.AlderelAppDataFolder);
        if (!folder.Exists)
        {
            return TroubleshootResult.Cleaned;
        }

        return Delete(() => folder.Delete(true), "temp files");
    }

    private TroubleshootResult Delete(Action delete, string what)
    {
        try
        {
            delete();
            _logger.LogInformation("Cleared {What}", what);
            return TroubleshootResult.Cleaned;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _logger.LogError("Unable to clear {What}: {Exception}", what, e);
            return TroubleshootResult.InUse;
        }
        catch (Exception e)
        {
            _logger.LogError("Clearing {What} failed: {Exception}", what, e);
            return TroubleshootResult.Failed;
        }
    }

    /// <summary>
    /// The files worth sending with a problem report that exist now: the selected profile, the
    /// client's BepInEx log, today's server and trace logs, and the launcher's log.
    /// </summary>
    public List<string> CollectLogFiles(MiniProfile? profile)
    {
        string game = _config.GetGamePath();
        var files = new List<string>();
        if (profile is not null)
        {
            files.Add(Path.Join(Paths.ProfilesFolder, profile.ProfileId + ".json"));
        }

        files.Add(Path.Join(game, "BepInEx", "LogOutput.log"));
        files.Add(Path.Join(Paths.LogsFolder, $"alderel{DateTime.Now:yyyy-MM-dd}.log"));
        files.Add(Paths.LauncherLog);

        string traces = Path.Join(game, "Logs");
        if (Directory.Exists(traces))
        {
            files.AddRange(Directory.GetFiles(traces, $"{DateTime.Now:yyyy.MM.dd}_* traces.log", SearchOption.AllDirectories).Take(1));
        }

        return files.Where(File.Exists).ToList();
    }
}
