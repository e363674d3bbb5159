/*
 * Checks rules of the web layer that need no running server. These cover keeping mod assemblies
 * whose routes the router cannot take out of the router, who counts as an administrator and from
 * where, which return URLs survive sign-in, and the fallback for a key without text. The three
 * page classes carry the routes that must be rejected, and this test assembly is passed to
 * ALDERELWeb.Map as the mod assembly.
 */
using System.Net;
using System.Security.Claims;
using CydeLia.Server.Core.Models.Alderel.Config;
using CydeLia.Server.Web.Pages.Tools;
using CydeLia.Server.Web.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace CydeLia.Server.Web.Tests;

// Pages of a mod that would break the web's router: this test assembly stands for such a mod.
[Route("/tools")]
public class ClashingModPage : ComponentBase;

[Route("/mod/{id:nosuchconstraint}")]
public class UnknownConstraintModPage : ComponentBase;

[Route("/mod/{id")]
public class InvalidTemplateModPage : ComponentBase;

public class RuleTests
{
    /// <summary>
    /// Builds the web application with its services but does not start it; the tests use only its
    /// service provider and its route mapping.
    /// </summary>
    private static WebApplication BuildWeb()
    {
        // Named after the web assembly, whose static asset manifest lies beside the tests.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ApplicationName = typeof(ALDERELWeb).Assembly.GetName().Name });
        ALDERELWeb.AddServices(builder);
        return builder.Build();
    }

    [Fact]
    public async Task AModAssemblyWithBadRoutesIsLeftOutOfTheRouter()
    {
        await using var app = BuildWeb();

        // Maps with this test assembly as the only mod assembly; its pages fail validation, so it
        // must not join the accepted list.
        ALDERELWeb.Map(app, [typeof(RuleTests).Assembly]);

        Assert.DoesNotContain(typeof(RuleTests).Assembly, ALDERELWeb._alderelWebModsAssemblies);
        // FindRouteError returns a message naming the problem; /tools here clashes with the tools
        // page's own route.
        Assert.Contains("ambiguous", ModRouteValidator.FindRouteError([typeof(ToolsPage), typeof(ClashingModPage)], app.Services));
        Assert.Contains("unknown constraint 'nosuchconstraint'", ModRouteValidator.FindRouteError([typeof(UnknownConstraintModPage)], app.Services));
        Assert.Contains("is invalid", ModRouteValidator.FindRouteError([typeof(InvalidTemplateModPage)], app.Services));
    }

    [Fact]
    public async Task OnlyTheDefaultUserIsAnAdministratorAndOnlyFromThisMachineUnlessAllowed()
    {
        await using var app = BuildWeb();
        var authorization = app.Services.GetRequiredService<IAuthorizationService>();
        var config = new WebAuthenticationConfig { DefaultUser = new WebUser { Username = "admin", Password = "pw" } };

        // CheckCredentials returns a principal on a match and null otherwise; the default user
        // signing in from loopback satisfies the administrator policy.
        var admin = AuthService.CheckCredentials(config, "admin", "pw", IPAddress.Loopback);
        Assert.True((await authorization.AuthorizeAsync(admin!, ALDERELWeb.AdministratorPolicy)).Succeeded);

        // Any other name fails the policy, even with a cookie identity.
        var otherUser = new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.Name, "guest")], "Cookies"));
        Assert.False((await authorization.AuthorizeAsync(otherUser, ALDERELWeb.AdministratorPolicy)).Succeeded);

        var remote = IPAddress.Parse("192.0.2.10");
        // From a non-loopback address the default user is refused until AllowDefaultUserFromAnyIp
        // is set. The username comparison is case-sensitive, so Admin fails.
        Assert.Null(AuthService.CheckCredentials(config, "admin", "pw", remote));
        config.AllowDefaultUserFromAnyIp = true;
        Assert.NotNull(AuthService.CheckCredentials(config, "admin", "pw", remote));
        Assert.Null(AuthService.CheckCredentials(config, "Admin", "pw", remote));
    }

    [Fact]
    public void OnlyReturnUrlsIntoThisSiteAreKept()
    {
        // Only local paths are kept; protocol-relative, backslash-prefixed and absolute URLs fall
        // back to the root.
        Assert.Equal("/tools?tab=1", AuthService.GetSafeReturnUrl("/tools?tab=1"));
        Assert.Equal("/", AuthService.GetSafeReturnUrl("//elsewhere.example/"));
        Assert.Equal("/", AuthService.GetSafeReturnUrl("/\\elsewhere.example/"));
        Assert.Equal("/", AuthService.GetSafeReturnUrl("https://elsewhere.example/"));
    }

    [Fact]
    public void AKeyWithoutTextIsShownAsItself()
    {
        Assert.Equal("no-such-key", new WebLocalizationService().GetText("no-such-key"));
    }
}
