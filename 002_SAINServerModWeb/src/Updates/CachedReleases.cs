using System.Text.Json.Serialization;

namespace SAINServerMod.Web.Updates;

/// <summary>
/// The GitHub release information that the update check cares about.
/// </summary>
public sealed record GitHubRelease
{
    /// <summary>Git tag of the release, for example "v4.5.1".</summary>
    [JsonPropertyName("tag_name")] public string TagName { get; init; } = string.Empty;

    /// <summary>Release title, if the author set one.</summary>
    [JsonPropertyName("name")] public string? Name { get; init; }

    /// <summary>Release notes as markdown.</summary>
    [JsonPropertyName("body")] public string? Body { get; init; }
    
    /// <summary>GitHub release page URL</summary>
    [JsonPropertyName("html_url")] public string? HtmlUrl { get; init; }
    
    /// <summary>GitHub marked release as 'Draft' version.</summary>
    [JsonPropertyName("draft")] public bool Draft { get; init; }
    
    /// <summary>GitHub marked release as 'Prerelease' version.</summary>
    [JsonPropertyName("prerelease")] public bool Prerelease { get; init; }
    
    [JsonPropertyName("published_at")] public DateTimeOffset? PublishedAt { get; init; }
    
    [JsonIgnore] public string DisplayTitle => string.IsNullOrWhiteSpace(Name) ? TagName : Name!;
}

/// <summary>Releases as of a specific date read from cache.</summary>
public sealed record CachedReleases
{
    public DateTimeOffset FetchedAt { get; init; }
    
    public List<GitHubRelease> Releases { get; init; } = [];
}
