/*
 * Renders the updates page against a loopback release feed built from GitHub-style release JSON
 * and checks the timeline, the update banner, the compatibility chips, refresh and the unreachable
 * state. The page loads asynchronously, so checks on its first content wait with WaitForAssertion.
 */
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using SAINServerMod.Web.Pages;
using SAINServerMod.Web.Updates;
using Xunit;

namespace SAINServerModWeb.Tests;

/// <summary>The jobs of /sain/updates against a loopback release feed.</summary>
public class UpdatesPageTests : IAsyncLifetime
{
    private readonly SainPagesContext _ctx = new();

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync() => await _ctx.DisposeAsync();

    /// <summary>
    /// Every release's notes carry a compatibility table that names ALDEREL unless another platform
    /// is given, with a tilde range on the running version, so by default a release matches this
    /// server.
    /// </summary>
    private static string Release(string tag, bool prerelease = false, string? platform = null, bool draft = false) =>
        $$"""
        { "tag_name": "{{tag}}", "name": null, "prerelease": {{(prerelease ? "true" : "false")}}, "draft": {{(draft ? "true" : "false")}},
          "published_at": "2026-11-01T10:00:00Z", "html_url": "http://127.0.0.1/{{tag}}",
          "body": "## Notes\n- Changes of {{tag}}, see http://127.0.0.1/{{tag}}.\n\n## Version compatibility\n| Platform | Version |\n|---|---|\n| {{platform ?? "ALDEREL"}} | ~{{GitHubReleaseService.RunningPlatformVersion}} |\n" }
        """;

    private static string Feed(params string[] releases) => "[" + string.Join(",", releases) + "]";

    [Fact]
    public void The_timeline_shows_the_feed_and_offers_the_newest_stable_release_for_this_platform()
    {
        _ctx.FeedJson = Feed(Release("v9.0.0", platform: "OtherServer"), Release("v8.0.0-beta.1", prerelease: true),
            Release("v4.9.0"), Release("v4.8.0", draft: true), Release("v4.5.0"));
        _ctx.UseFeed(reachable: true);

        var page = _ctx.Render<SainUpdatesPage>();

        // The draft v4.8.0 is left out, leaving four items.
        page.WaitForAssertion(() => Assert.Equal(4, page.FindAll(".sain-timeline-item").Count));
        // v9.0.0 targets another platform and v8.0.0-beta.1 is a prerelease, so v4.9.0 is the
        // newest stable release offered.
        Assert.Contains("v4.9.0 is available", page.Find(".sain-update-banner").TextContent);
        Assert.Contains("Running", page.Find(".sain-timeline-item-current").TextContent);
        // The first item is v9.0.0, which keeps the feed order, and its link is shown without its
        // scheme.
        Assert.Contains("see 127.0.0.1/v9.0.0.", page.Find(".sain-timeline-item").TextContent);
        // The compatibility chips are the text-less ones showing a tilde range; the first, for
        // OtherServer, keeps the default color, while the second, which matches this platform,
        // uses the success color.
        var chips = page.FindComponents<MudChip<string>>().Where(c => c.Instance.Text is null && c.Markup.Contains("~")).ToList();
        Assert.Equal(Color.Default, chips[0].Instance.Color);
        Assert.Equal(Color.Success, chips[1].Instance.Color);
        Assert.DoesNotContain("Version compatibility", page.Markup);
    }

    [Fact]
    public void Refresh_asks_the_feed_again()
    {
        _ctx.FeedJson = Feed(Release("v4.5.0"));
        _ctx.UseFeed(reachable: true);
        var page = _ctx.Render<SainUpdatesPage>();
        page.WaitForAssertion(() => Assert.Single(page.FindAll(".sain-timeline-item")));
        // A feed holding only v4.5.0 offers no update.
        Assert.Empty(page.FindAll(".sain-update-banner"));

        _ctx.FeedJson = Feed(Release("v4.5.1"), Release("v4.5.0"));
        // The page may still be re-rendering from the first load: find the button afresh until the click lands.
        page.WaitForAssertion(() => page.FindAll("button").First(b => b.TextContent.Contains("Refresh")).Click());

        page.WaitForAssertion(() => Assert.Equal(2, page.FindAll(".sain-timeline-item").Count));
        Assert.Contains("v4.5.1 is available", page.Find(".sain-update-banner").TextContent);
    }

    [Fact]
    public async Task A_failed_refresh_keeps_the_releases_shown()
    {
        _ctx.FeedJson = Feed(Release("v4.5.0"));
        _ctx.UseFeed(reachable: true);
        var page = _ctx.Render<SainUpdatesPage>();
        page.WaitForAssertion(() => Assert.Single(page.FindAll(".sain-timeline-item")));

        // Points the settings at a closed port and forces a refresh, which then fails.
        _ctx.UseFeed(reachable: false);
        var service = _ctx.Services.GetRequiredService<GitHubReleaseService>();
        await service.RefreshAsync(force: true);

        // A failed refresh keeps the Loaded state and the releases already shown, with no error
        // message.
        Assert.Equal(ReleaseFeedState.Loaded, service.State);
        page.WaitForAssertion(() => Assert.Single(page.FindAll(".sain-timeline-item")));
        Assert.DoesNotContain("Couldn't reach GitHub", page.Markup);
    }

    [Fact]
    public void An_unreachable_feed_shows_the_unavailable_state()
    {
        _ctx.UseFeed(reachable: false);

        var page = _ctx.Render<SainUpdatesPage>();

        // With no data ever loaded, the status area reports the failure and no timeline is drawn.
        page.WaitForAssertion(() => Assert.Contains("Couldn't reach GitHub", page.Find(".sain-release-status").TextContent));
        Assert.Empty(page.FindAll(".sain-timeline-item"));
    }
}
