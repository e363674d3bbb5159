/*
 * Renders the mod pages panel and the Info page on top of LauncherTest. The panel test starts an
 * in-process ASP.NET Core app on a free loopback port that answers ping, info and profiles. The
 * session then connects to it, so the panel's entries come from a real HTTP exchange. The app is
 * stopped at the end and disposed by await using.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using CydeLia.Core.Configuration;
using CydeLia.Launcher.Components.Navigation;
using CydeLia.Launcher.Pages;

namespace LauncherTests;

public class ShellTests : LauncherTest
{
    [Fact]
    public async Task The_mod_pages_panel_lists_the_servers_mod_pages_opens_on_hover_and_closes_after_a_pick()
    {
        // A game server whose info names two mod pages.
        int port = Temp.FreePort();
        await using WebApplication modServer = WebApplication.CreateBuilder().Build();
        modServer.Urls.Add($"http://127.0.0.1:{port}");
        modServer.MapGet("/launcher/v2/ping", () => Results.Json(new { response = "pong" }));
        modServer.MapGet("/launcher/v2/info", () => Results.Json(new
        {
            response = new
            {
                editions = new Dictionary<string, string>(),
                modPages = new[] { new { name = "Casino Games", description = "Play", homePage = "/casino" }, new { name = "Traders", description = "", homePage = "/traders" } }
            }
        }));
        modServer.MapGet("/launcher/v2/profiles", () => Results.Json(new { response = Array.Empty<object>() }));
        await modServer.StartAsync();

        Assert.True((await Session.ConnectToServerAsync(new Server { Name = "Mods", IpAddress = $"http://127.0.0.1:{port}" })).Success);
        Hosts();
        var panel = Render<ModPagesPanel>();
        // The panel renders no aside until the server page is allowed. SetAllowServerPage runs
        // through InvokeAsync so that the change happens on the renderer.
        Assert.Empty(panel.FindAll("aside"));

        await panel.InvokeAsync(() => State.SetAllowServerPage(true));
        // The test expects badge "CG" for the two-word "Casino Games" and "TR" for the single-word
        // "Traders", in the order the info response lists them.
        panel.WaitForAssertion(() => Assert.Equal(["CG", "TR"], panel.FindAll(".mod-pages-panel-badge").Select(b => b.TextContent)));
        Assert.DoesNotContain("is-open", panel.Find("aside").ClassName);

        Act(() => panel.Find("aside").PointerEnter());
        panel.WaitForAssertion(() => Assert.Contains("is-open", panel.Find("aside").ClassName));
        // Once the panel is open on hover, exactly one entry carries the centered class.
        Assert.Single(panel.FindAll(".mod-pages-panel-entry.is-centered"));

        Act(() => panel.FindAll(".mod-pages-panel-entry")[0].Click());
        // Picking an entry closes the panel at once in State, with no wait.
        Assert.False(State.ModPagesPanelOpen);
        await modServer.StopAsync();
    }

    [Fact]
    public void Info_links_the_seven_pages()
    {
        Hosts();
        var info = Render<Info>();

        var links = info.FindAll("a").Select(a => a.GetAttribute("href")).ToList();
        Assert.Equal(7, links.Count);
        Assert.All(links, href => Assert.StartsWith("https://", href));
        Assert.Contains(Text("info_forge_desc"), info.Markup);
    }
}
