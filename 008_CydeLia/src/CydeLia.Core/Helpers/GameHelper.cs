using System.Diagnostics;
using CydeLia.Core.ALDEREL;
using CydeLia.Core.ALDEREL.Bundles;
using CydeLia.Core.ALDEREL.Responses;
using CydeLia.Core.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace CydeLia.Core.Helpers;

/// <summary>
/// Starts the game for the selected profile: checks the install, prepares the game folder, fetches
/// the server's bundles, launches (on Linux through umu-run with the chosen Proton build, prefix,
/// launch environment and optionally gamemoderun) and watches the game until it closes. A step
/// that fails returns false and leaves the reason in ErrorMessage.
/// </summary>
public class GameHelper
{
    private static readonly string GameName = Path.GetFileNameWithoutExtension(Paths.GameExecutable);

    private readonly ConfigHelper _config;
    private readonly StateHelper _state;
    private readonly HttpHelper _http;
    private readonly ILogger<GameHelper> _logger;

    private Process? _launched;

    public GameHelper(ConfigHelper config, StateHelper state, HttpHelper http, ILogger<GameHelper>? logger = null)
    {
        _config = config;
        _state = state;
        _http = http;
        _logger = logger ?? NullLogger<GameHelper>.Instance;
    }

    public string ErrorMessage { get; private set; } = "";

    /// <summary>How long MonitorGame waits for the game to show up before it gives up watching.</summary>
    private static readonly TimeSpan StartTimeout = TimeSpan.FromMinutes(2);

    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(500);

    /// <summary>The game folder exists, holds the game, and the game isn't running already.</summary>
    public Task<bool> CheckGame()
    {
        string folder = _config.GetGamePath();
        if (!Directory.Exists(folder))
        {
            return Fail($"Game folder not found: {folder}");
        }

        if (!File.Exists(Path.Join(folder, Paths.GameExecutable)))
        {
            return Fail($"{Paths.GameExecutable} not found in {folder}");
        }

        if (IsGameRunning())
        {
            return Fail("The game is already running");
        }

        return Task.FromResult(true);
    }

    /// <summary>Prepares the game folder for the modded client: it must be writable and hold the client's settings folder.</summary>
    public Task<bool> PatchGame()
    {
        string folder = _config.GetGamePath();
        try
        {
            Directory.CreateDirectory(Paths.AlderelSettingsFolder);
            string probe = Path.Join(folder, $".launcher-{Environment.ProcessId}.tmp");
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return Task.FromResult(true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return Fail($"The game folder can't be written: {e.Message}");
        }
    }

    /// <summary>
    /// Downloads the bundles the server's mods ship into the cache (Paths.BundlesFolder), skipping
    /// those already there at full size, and reports each file's progress.
    /// </summary>
    public async Task<bool> AcquireBundles(IProgress<BundleProgress> progress)
    {
        List<BundleInfo>? bundles;
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            bundles = (await _http.GameServerGet<ALDERELBundlesResponse>("/launcher/v2/bundles", timeout.Token))?.Response;
        }
        catch (Exception e)
        {
            return await Fail($"The bundle list could not be fetched: {e.Message}");
        }

        if (bundles is null)
        {
            return await Fail("The server sent no bundle list");
        }

        for (var i = 0; i < bundles.Count; i++)
        {
            BundleInfo bundle = bundles[i];
            string target = Path.GetFullPath(Path.Join(Paths.BundlesFolder, bundle.Key));
            if (!target.StartsWith(Path.GetFullPath(Paths.BundlesFolder) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            {
                return await Fail($"Bad bundle name: {bundle.Key}");
            }

            if (File.Exists(target) && new FileInfo(target).Length == bundle.Size)
            {
                progress.Report(Progress(i + 1, bundles.Count, bundle, bundle.Size, 0, false));
                continue;
            }

            try
            {
                await Download(bundle, target, i, bundles.Count, progress);
            }
            catch (Exception e)
            {
                return await Fail($"{bundle.Key}: {e.Message}");
            }
        }

        return true;
    }

    private async Task Download(BundleInfo bundle, string target, int index, int total, IProgress<BundleProgress> progress)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        string part = target + ".part";

        using (var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(5)))
        using (HttpResponseMessage response = await _http.DownloadAsync(bundle.Path, timeout.Token))
        await using (Stream source = await response.Content.ReadAsStreamAsync(timeout.Token))
        await using (FileStream file = File.Create(part))
        {
            var buffer = new byte[81920];
            var clock = Stopwatch.StartNew();
            long done = 0;
            long lastReport = -1;
            int read;
            while ((read = await source.ReadAsync(buffer, timeout.Token)) > 0)
            {
                await file.WriteAsync(buffer.AsMemory(0, read), timeout.Token);
                done += read;
                if (clock.ElapsedMilliseconds - lastReport >= 100)
                {
                    lastReport = clock.ElapsedMilliseconds;
                    progress.Report(Progress(index, total, bundle, done, done / Math.Max(clock.Elapsed.TotalSeconds, 0.001), true));
                }
            }

            progress.Report(Progress(index + 1, total, bundle, done, done / Math.Max(clock.Elapsed.TotalSeconds, 0.001), false));
        }

        File.Move(part, target, true);
    }

    private static BundleProgress Progress(int current, int total, BundleInfo bundle, long done, double bytesPerSecond, bool downloading)
    {
        double fileShare = downloading && bundle.Size > 0 ? (double)done / bundle.Size : 0;
        return new BundleProgress
        {
            Current = current,
            Total = total,
            Percentage = total == 0 ? 100 : Math.Min(100, (current + fileShare) * 100 / total),
            IsDownloading = downloading,
            BundleName = bundle.Key,
            DownloadSpeed = $"{Megabytes((long)bytesPerSecond)}/s",
            FileSizeInfo = $"{Megabytes(done)} / {Megabytes(bundle.Size)}"
        };
    }

    private static string Megabytes(long bytes) => $"{bytes / 1048576d:0.0} MB";

    /// <summary>Starts the game for the selected profile; on Linux through LaunchGameLinux.</summary>
    public bool LaunchGame()
    {
        if (OperatingSystem.IsLinux())
        {
            return LaunchGameLinux();
        }

        if (StartInfo() is not { } game)
        {
            return false;
        }

        var start = new ProcessStartInfo(game.Executable) { WorkingDirectory = game.Folder, UseShellExecute = false };
        game.Arguments.ForEach(start.ArgumentList.Add);
        return Start(start);
    }

    /// <summary>
    /// Starts the game through umu-run: WINEPREFIX is the prefix, PROTONPATH the chosen Proton
    /// build, the launch settings add KEY=VALUE pairs to the environment, and with GameMode on the
    /// whole runs under gamemoderun.
    /// </summary>
    public bool LaunchGameLinux()
    {
        LinuxSettings linux = _config.GetConfig().LinuxSettings;
        if (!_config.IsUmuPathValid(linux.UmuPath))
        {
            ErrorMessage = $"umu-run not found: {linux.UmuPath}";
            return false;
        }

        if (!_config.IsPrefixPathValid(linux.PrefixPath))
        {
            ErrorMessage = $"Wine prefix not found: {linux.PrefixPath}";
            return false;
        }

        if (LinuxHelper.FindProton(linux, linux.ProtonVersion) is not { } proton)
        {
            ErrorMessage = $"Proton version not found: {linux.ProtonVersion}";
            return false;
        }

        if (StartInfo() is not { } game)
        {
            return false;
        }

        var start = new ProcessStartInfo(linux.GameMode ? "gamemoderun" : linux.UmuPath)
        {
            WorkingDirectory = game.Folder,
            UseShellExecute = false
        };

        if (linux.GameMode)
        {
            start.ArgumentList.Add(linux.UmuPath);
        }

        start.ArgumentList.Add(game.Executable);
        game.Arguments.ForEach(start.ArgumentList.Add);

        start.Environment["WINEPREFIX"] = linux.PrefixPath;
        start.Environment["PROTONPATH"] = proton;
        start.Environment["GAMEID"] = "umu-default";
        foreach ((string key, string value) in LaunchEnvironment(linux.LaunchSettings))
        {
            start.Environment[key] = value;
        }

        return Start(start);
    }

    /// <summary>"DXVK_HUD=fps PROTON_LOG=1" gives two variables; words without '=' are skipped.</summary>
    internal static IEnumerable<(string Key, string Value)> LaunchEnvironment(string settings) =>
        settings.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Select(word => word.Split('=', 2))
            .Where(pair => pair.Length == 2 && pair[0].Length > 0)
            .Select(pair => (pair[0], pair[1]));

    private (string Folder, string Executable, List<string> Arguments)? StartInfo()
    {
        if (_state.SelectedServer is not { } server || _state.SelectedProfile is not { } profile)
        {
            ErrorMessage = "No server and profile are selected";
            return null;
        }

        string folder = _config.GetGamePath();
        string backend = HttpHelper.BaseUri(server.IpAddress).GetLeftPart(UriPartial.Authority);
        return (folder, Path.Join(folder, Paths.GameExecutable),
            [$"-token={profile.ProfileId}", $"-config={{'BackendUrl':'{backend}','Version':'live','MatchingVersion':'live'}}"]);
    }

    private bool Start(ProcessStartInfo start)
    {
        try
        {
            _launched = Process.Start(start);
            _logger.LogInformation("Started {File} {Arguments}", start.FileName, string.Join(' ', start.ArgumentList));
            return true;
        }
        catch (Exception e)
        {
            ErrorMessage = e.Message;
            return false;
        }
    }

    /// <summary>True once the game is seen running, false when the time-out passes first.</summary>
    public async Task<bool> WaitForGameRunning(TimeSpan timeout)
    {
        var clock = Stopwatch.StartNew();
        while (!IsGameRunning())
        {
            if (clock.Elapsed >= timeout || LaunchFailed())
            {
                return await Fail("The game was not seen running");
            }

            await Task.Delay(PollInterval);
        }

        return true;
    }

    /// <summary>
    /// Waits for the game to show up and then to close. False once the game has closed; true when
    /// it never showed up within StartTimeout, so there was nothing to watch (ErrorMessage says so).
    /// </summary>
    public async Task<bool> MonitorGame()
    {
        if (!await WaitForGameRunning(StartTimeout))
        {
            return true;
        }

        while (IsGameRunning())
        {
            await Task.Delay(PollInterval);
        }

        _logger.LogInformation("The game has closed");
        return false;
    }

    // The started program (umu-run, or the game itself) ended without the game showing up.
    private bool LaunchFailed() => _launched is { HasExited: true };

    /// <summary>
    /// A process of the game, by name. Linux cuts process names to 15 characters and Wine names a
    /// process after its .exe, so the name is matched by its start.
    /// </summary>
    internal static bool IsGameRunning()
    {
        string prefix = GameName[..Math.Min(15, GameName.Length)];
        foreach (Process process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    if (process.Id != Environment.ProcessId && process.ProcessName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
                catch (InvalidOperationException)
                {
                    // The process ended while it was being looked at.
                }
            }
        }

        return false;
    }

    private Task<bool> Fail(string message)
    {
        _logger.LogWarning("{Message}", message);
        ErrorMessage = message;
        return Task.FromResult(false);
    }
}
