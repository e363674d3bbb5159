/*
 * Adds the server's web UI to the ASP.NET Core application. AddServices registers Razor components
 * with interactive server rendering, MudBlazor, cookie authentication, the Administrator role
 * policy, antiforgery and the localization service. Map works in three steps: it screens the mods'
 * page assemblies, installs the authentication, authorization and antiforgery middleware, and then
 * maps the sign-in post, the profile download and the component app. The static list of accepted
 * mod assemblies is filled during the screening and handed to the router at the end of the same
 * call. Sign-in posts the login form to SignInPath, where AuthService checks the credentials and
 * the client address before the cookie is issued.
 */
using System.Reflection;
using System.Text;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MudBlazor.Services;
using CydeLia.Server.Core.Models.Alderel.Config;
using CydeLia.Server.Core.Models.Common;
using CydeLia.Server.Core.Servers;
using CydeLia.Server.Core.Utils;
using CydeLia.Server.Web.Services;

namespace CydeLia.Server.Web;

/// <summary>
/// Starts the server's web UI inside the game server's web application: AddServices before the
/// application is built, then Map with the page assemblies of the loaded mods.
/// </summary>
public static class ALDERELWeb
{
    /// <summary>
    /// The endpoint the login form posts to, not the login page itself: the cookie handler's
    /// LoginPath is "/login".
    /// </summary>
    public const string SignInPath = "/auth/login";

    /// <summary>
    /// One string serves as both the policy name and the role that policy requires; AuthService
    /// writes the same value into the role claim of a signed-in user.
    /// </summary>
    public const string AdministratorPolicy = "Administrator";

    /// <summary>The mods' page assemblies that passed route validation; Routes adds them to the router.</summary>
    public static List<Assembly> _alderelWebModsAssemblies = [];

    public static void AddServices(WebApplicationBuilder builder)
    {
        // The pages' assets (MudBlazor's, the web's own, blazor.web.js) are found from the build's
        // manifest in any environment, not only in Development.
        builder.WebHost.UseStaticWebAssets();
        var services = builder.Services;
        services.AddRazorComponents().AddInteractiveServerComponents();
        services.AddMudServices();
        // Cookies are the default scheme, so an anonymous request to a protected endpoint is
        // redirected to /login, with the original URL carried in returnUrl.
        services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme)
            .AddCookie(options =>
            {
                options.LoginPath = "/login";
                options.ReturnUrlParameter = "returnUrl";
                // A signed-in user who lacks the role is sent back to the login page with
                // noPermissions=true instead of the default access-denied path.
                options.Events.OnRedirectToAccessDenied = context =>
                {
                    context.Response.Redirect("/login?noPermissions=true");
                    return Task.CompletedTask;
                };
            });
        services.AddAuthorizationBuilder()
            .AddPolicy(AdministratorPolicy, policy => policy.RequireRole(AdministratorPolicy));
        // Cascades the authentication state so components can read the signed-in user.
        services.AddCascadingAuthenticationState();
        services.AddAntiforgery();
        services.AddSingleton<WebLocalizationService>();
    }

    public static void Map(WebApplication app, IEnumerable<Assembly> modPageAssemblies)
    {
        // The web assembly's own routable components are the baseline that every mod assembly is
        // checked against.
        var webComponents = ModRouteValidator.GetRoutableComponents([typeof(ALDERELWeb).Assembly]);
        // Distinct drops duplicate entries. Acceptance depends on order, because each candidate is
        // checked together with only the assemblies accepted before it.
        foreach (var assembly in modPageAssemblies.Distinct())
        {
            // The components of every assembly accepted so far are gathered again for each
            // candidate.
            var components = webComponents
                .Concat(_alderelWebModsAssemblies.SelectMany(accepted => ModRouteValidator.GetRoutableComponents([accepted])))
                .Concat(ModRouteValidator.GetRoutableComponents([assembly]));
            // A non-null error rejects only this assembly; the web's pages and the mods already
            // accepted stay mapped.
            var error = ModRouteValidator.FindRouteError(components, app.Services);
            if (error is not null)
            {
                app.Logger.LogError("Web pages of {Assembly} are left out: {Error}", assembly.GetName().Name, error);
                continue;
            }

            _alderelWebModsAssemblies.Add(assembly);
        }

        app.MapStaticAssets();
        // Authentication runs before authorization so the policy sees the cookie's user, and
        // antiforgery comes after both.
        app.UseAuthentication();
        app.UseAuthorization();
        app.UseAntiforgery();

        app.MapPost(SignInPath, SignInAsync);
        // The profile download needs the Administrator role; anonymous callers are redirected to
        // the login page by the cookie handler.
        app.MapGet("/profiles/{id}/download", DownloadProfile).RequireAuthorization(AdministratorPolicy);
        app.MapRazorComponents<App>()
            .AddInteractiveServerRenderMode()
            .AddAdditionalAssemblies(_alderelWebModsAssemblies.ToArray());
    }

    /// <summary>The profile's JSON as a file, the link of the profiles table.</summary>
    private static IResult DownloadProfile(string id, SaveServer saveServer, JsonUtil jsonUtil)
    {
        // An id that is not a valid MongoId gets the same 404 as an unknown profile, and
        // GetProfile is never called for it.
        var profile = MongoId.IsValidMongoId(id) ? saveServer.GetProfile(new MongoId(id)) : null;
        if (profile is null)
        {
            return Results.NotFound();
        }

        // A download name is given, so the browser saves the profile's JSON as "<id>.json".
        return Results.File(Encoding.UTF8.GetBytes(jsonUtil.Serialize(profile, true)), "application/json", $"{id}.json");
    }

    /// <summary>
    /// Both redirect targets go through GetSafeReturnUrl, so a missing or off-site value becomes
    /// "/". On failure, authError=true is appended with the right separator: "/login?returnUrl=/x"
    /// becomes "/login?returnUrl=/x&amp;authError=true", and a missing URL becomes
    /// "/?authError=true".
    /// </summary>
    private static async Task<IResult> SignInAsync(HttpContext context, IFormCollection form, ConfigServer configServer)
    {
        var returnUrl = AuthService.GetSafeReturnUrl(form["returnUrl"]);
        var failureUrl = AuthService.GetSafeReturnUrl(form["failureUrl"]);
        var principal = AuthService.CheckCredentials(configServer.GetConfig<HttpConfig>().WebAuthenticationConfig,
            form["username"].ToString(), form["password"].ToString(), context.Connection.RemoteIpAddress);
        if (principal is null)
        {
            return Results.LocalRedirect(failureUrl + (failureUrl.Contains('?') ? "&" : "?") + "authError=true");
        }

        // Issues the authentication cookie for a principal that holds the name and Administrator
        // role claims.
        await context.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, principal);
        return Results.LocalRedirect(returnUrl);
    }
}
