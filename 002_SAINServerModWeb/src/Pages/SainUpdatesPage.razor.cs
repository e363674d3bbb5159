/*
 * Admin-only page at /sain/updates that shows releases from the injected release service and
 * re-renders whenever the service's feed changes; it subscribes on init, unsubscribes on dispose,
 * and tags the release matching the current version with an extra CSS class.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using SAINServerMod.Web.Updates;
using SemanticVersioning;
using CydeLia.Server.Web.Layout;

namespace SAINServerMod.Web.Pages;

[Authorize(Policy = "Administrator")]
[Layout(typeof(BaseMudBlazorLayout))]
[Route("/sain/updates")]
public partial class SainUpdatesPage : ComponentBase, IDisposable
{
    [Inject]
    private GitHubReleaseService ReleaseService { get; set; } = default!;

    protected override async Task OnInitializedAsync()
    {
        // Subscribing before awaiting the load lets a feed change raised during loading still
        // re-render this page.
        ReleaseService.FeedChanged += OnFeedChanged;
        await ReleaseService.EnsureLoadedAsync();
    }

    public void Dispose()
    {
        ReleaseService.FeedChanged -= OnFeedChanged;
    }

    private void OnFeedChanged()
    {
        // StateHasChanged must run on the component's dispatcher, so it is marshalled through
        // InvokeAsync.
        _ = InvokeAsync(StateHasChanged);
    }

    private async Task OnRefreshClicked()
    {
        await ReleaseService.RefreshAsync(force: true);
    }

    private bool IsRunningVersion(GitHubRelease release)
    {
        // A tag that fails to parse never counts as the running version.
        return GitHubReleaseService.TryParseVersion(release.TagName, out SemanticVersioning.Version? version)
            && version == ReleaseService.CurrentVersion;
    }

    private string TimelineItemClass(GitHubRelease release)
    {
        return IsRunningVersion(release)
            ? "sain-timeline-item sain-timeline-item-current"
            : "sain-timeline-item";
    }
}
