using System.Net;
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication.Cookies;
using CydeLia.Server.Core.Models.Alderel.Config;

namespace CydeLia.Server.Web.Services;

public static class AuthService
{
    /// <summary>
    /// Keeps a return URL only when it points into this site: a path starting with one slash.
    /// Absolute URLs, protocol-relative ones ("//host") and backslash tricks fall back to "/".
    /// </summary>
    public static string GetSafeReturnUrl(string? returnUrl)
    {
        if (string.IsNullOrWhiteSpace(returnUrl)
            || returnUrl[0] != '/'
            || (returnUrl.Length > 1 && returnUrl[1] is '/' or '\\')
            || returnUrl.Any(char.IsControl))
        {
            return "/";
        }

        return returnUrl;
    }

    /// <summary>
    /// Checks a sign-in against the web users of the server's http.json. The default user is the server's
    /// administrator. Unless the config allows it from any address, it may only sign in from this machine.
    /// </summary>
    public static ClaimsPrincipal? CheckCredentials(WebAuthenticationConfig? config, string username, string password, IPAddress? remoteAddress)
    {
        var user = config?.DefaultUser;
        if (user is null
            || string.IsNullOrEmpty(user.Username)
            || !string.Equals(user.Username, username, StringComparison.Ordinal)
            || !string.Equals(user.Password ?? string.Empty, password, StringComparison.Ordinal))
        {
            return null;
        }

        if (!config!.AllowDefaultUserFromAnyIp && (remoteAddress is null || !IPAddress.IsLoopback(remoteAddress)))
        {
            return null;
        }

        var identity = new ClaimsIdentity(
            [new Claim(ClaimTypes.Name, user.Username), new Claim(ClaimTypes.Role, ALDERELWeb.AdministratorPolicy)],
            CookieAuthenticationDefaults.AuthenticationScheme);
        return new ClaimsPrincipal(identity);
    }
}
