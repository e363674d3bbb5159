/*
 * Checks that the SAIN presets and updates pages are found as routable components when scanned
 * together with the web UI's own assembly, and that the combined set reports no route error.
 */
using CydeLia.Server.Web;
using Microsoft.Extensions.DependencyInjection;
using SAINServerMod.Web.Pages;
using Xunit;

namespace SAINServerModWeb.Tests;

public class JoinTests
{
    [Fact]
    public void The_pages_pass_the_web_UIs_route_check_beside_its_own_pages()
    {
        var components = ModRouteValidator.GetRoutableComponents([typeof(ALDERELWeb).Assembly, typeof(SainPresetsPage).Assembly]);

        Assert.Contains(typeof(SainPresetsPage), components);
        Assert.Contains(typeof(SainUpdatesPage), components);
        Assert.Null(ModRouteValidator.FindRouteError(components, new ServiceCollection().AddRouting().BuildServiceProvider()));
    }
}
