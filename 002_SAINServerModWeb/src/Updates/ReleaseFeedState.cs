namespace SAINServerMod.Web.Updates;

/// <summary>Where the release feed stands for <see cref="GitHubReleaseService"/>.</summary>
public enum ReleaseFeedState
{
    NotLoaded,
    Loading,
    Loaded,
    Unavailable,
}
