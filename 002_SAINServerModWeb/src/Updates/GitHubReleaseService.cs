using CydeLia.DI.Annotations;
using System.Reflection;
using SAINServerMod.Services;
using SAINServerMod.Utils;
using Range = SemanticVersioning.Range;
using Version = SemanticVersioning.Version;

namespace SAINServerMod.Web.Updates;

/// <summary>
/// The mod's release history from its release feed (GitHub's releases API, or any server answering in
/// its form), whose address is <c>ReleaseFeedUrl</c> in the mod's settings.json. The last answer is kept
/// in releases-cache.json for an hour, so opening the page doesn't ask the feed each time.
/// </summary>
[Injectable(InjectionType.Singleton)]
public class GitHubReleaseService
{
    /// <summary>The server this mod runs on, as compatibility tables name it.</summary>
    public const string RunningPlatform = "ALDEREL";

    /// <summary>The running server's version: its core library's.</summary>
    public static readonly Version RunningPlatformVersion = FromAssembly(typeof(InjectableAttribute).Assembly);

    private static readonly HttpClient Http = CreateClient();
    private static readonly TimeSpan CacheLifetime = TimeSpan.FromHours(1);

    private readonly string _settingsPath;
    private readonly string _cachePath;
    private readonly object _gate = new();
    private Task? _refresh;
    private DateTimeOffset _fetchedAt;

    public GitHubReleaseService() : this(PresetService.ModFolder)
    {
    }

    public GitHubReleaseService(string modFolder)
    {
        _settingsPath = Path.Combine(modFolder, "settings.json");
        _cachePath = Path.Combine(modFolder, "releases-cache.json");
    }

    /// <summary>Raised whenever <see cref="State"/> or <see cref="Releases"/> change.</summary>
    public event Action? FeedChanged;

    public Version CurrentVersion { get; } = FromAssembly(typeof(GitHubReleaseService).Assembly);

    public ReleaseFeedState State { get; private set; } = ReleaseFeedState.NotLoaded;

    /// <summary>Published releases, newest first as the feed lists them.</summary>
    public IReadOnlyList<GitHubRelease> Releases { get; private set; } = [];

    /// <summary>The newest stable release whose compatibility table (if it has one) names the running platform.</summary>
    public GitHubRelease? LatestStable => Releases
        .Where(r => !r.Prerelease && TryParseVersion(r.TagName, out _))
        .Where(r => ReleaseDirectives.ParseCompatibility(r.Body) is var tags && (tags.Count == 0 || tags.Any(MatchesRunningPlatform)))
        .MaxBy(r => TryParseVersion(r.TagName, out var version) ? version : null);

    public bool UpdateAvailable =>
        LatestStable is { } latest && TryParseVersion(latest.TagName, out var version) && version > CurrentVersion;

    /// <summary>Loads the releases once: from the cache while it is fresh, else from the feed.</summary>
    public async Task EnsureLoadedAsync()
    {
        if (State == ReleaseFeedState.Loaded)
            return;

        if (ReadCache() is { } cached && DateTimeOffset.UtcNow - cached.FetchedAt < CacheLifetime)
        {
            Releases = cached.Releases;
            _fetchedAt = cached.FetchedAt;
            State = ReleaseFeedState.Loaded;
            FeedChanged?.Invoke();
            return;
        }

        await RefreshAsync(force: false);
    }

    /// <summary>Asks the feed again; without <paramref name="force"/>, only once the loaded releases are an hour old.</summary>
    public async Task RefreshAsync(bool force)
    {
        if (!force && State == ReleaseFeedState.Loaded && DateTimeOffset.UtcNow - _fetchedAt < CacheLifetime)
            return;

        Task refresh;
        lock (_gate)
            refresh = _refresh ??= FetchAsync();

        try
        {
            await refresh;
        }
        finally
        {
            lock (_gate)
            {
                if (_refresh == refresh)
                    _refresh = null;
            }
        }
    }

    /// <summary>Reads a release tag ("v4.5.1", "4.5.1") as a version.</summary>
    public static bool TryParseVersion(string? tag, out Version? version)
    {
        version = null;
        return !string.IsNullOrWhiteSpace(tag) && Version.TryParse(tag.Trim().TrimStart('v', 'V'), out version);
    }

    /// <summary>Whether a compatibility row names the running platform and a version range it satisfies.</summary>
    public static bool MatchesRunningPlatform(CompatibilityTag tag) =>
        string.Equals(tag.Platform, RunningPlatform, StringComparison.OrdinalIgnoreCase)
        && Range.TryParse(tag.Version, out var range)
        && range.IsSatisfied(RunningPlatformVersion);

    private async Task FetchAsync()
    {
        State = ReleaseFeedState.Loading;
        FeedChanged?.Invoke();
        try
        {
            var json = await Http.GetStringAsync(ReadSettings().ReleaseFeedUrl);
            Releases = SAINJsonUtil.Deserialize<List<GitHubRelease>>(json).Where(r => !r.Draft).ToList();
            _fetchedAt = DateTimeOffset.UtcNow;
            State = ReleaseFeedState.Loaded;
            await File.WriteAllTextAsync(_cachePath, SAINJsonUtil.Serialize(new CachedReleases { FetchedAt = _fetchedAt, Releases = Releases.ToList() }));
        }
        catch (Exception)
        {
            // Unreachable, refused or not a release list: the releases held stay; with none, the page says the feed is unavailable.
            State = Releases.Count > 0 ? ReleaseFeedState.Loaded : ReleaseFeedState.Unavailable;
        }

        FeedChanged?.Invoke();
    }

    private CachedReleases? ReadCache()
    {
        try
        {
            return File.Exists(_cachePath) ? SAINJsonUtil.Deserialize<CachedReleases>(File.ReadAllText(_cachePath)) : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private Settings ReadSettings() => SAINJsonUtil.Deserialize<Settings>(File.ReadAllText(_settingsPath));

    private static Version FromAssembly(Assembly assembly)
    {
        var version = assembly.GetName().Version ?? new System.Version(0, 0, 0);
        return new Version(version.Major, version.Minor, Math.Max(version.Build, 0));
    }

    private static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("SAINServerModWeb");
        client.DefaultRequestHeaders.Accept.ParseAdd("application/vnd.github+json");
        return client;
    }

    /// <summary>The mod's settings.json.</summary>
    private sealed record Settings(string ReleaseFeedUrl);
}
