/*
 * Renders the login page as a localized title followed by a LoginBox. Before each render,
 * OnParametersSet reads the current query string to decide the box's message, whether its form
 * shows, and its return and failure URLs. The returnUrl value is passed through
 * AuthService.GetSafeReturnUrl, and the failure URL points back to this page with that same return
 * URL.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.CompilerServices;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.WebUtilities;
using CydeLia.Server.Web.Components.Auth;
using CydeLia.Server.Web.Layout;
using CydeLia.Server.Web.Services;

namespace CydeLia.Server.Web.Pages;

[Layout(typeof(BaseMudBlazorLayout))]
[Route("/login")]
public class LoginPage : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The sequence numbers 0 to 8 are fixed literals, which lets the renderer match frames
        // between renders.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(
            1,
            "ChildContent",
            (RenderFragment)(titleBuilder => titleBuilder.AddContent(2, WebLocalizationService.GetText("login-page-title")))
        );
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.OpenComponent<LoginBox>(4);
        builder.AddComponentParameter(5, "Message", RuntimeHelpers.TypeCheck<string?>(Message));
        builder.AddComponentParameter(6, "ShowForm", RuntimeHelpers.TypeCheck<bool>(ShowForm));
        builder.AddComponentParameter(7, "ReturnUrlOverride", RuntimeHelpers.TypeCheck<string>(ReturnUrl));
        builder.AddComponentParameter(8, "FailureUrlOverride", RuntimeHelpers.TypeCheck<string>(FailureUrl));
        builder.CloseComponent();
    }

    private string? Message { get; set; }

    [Inject]
    private NavigationManager NavigationManager { get; set; } = null!;

    protected override void OnParametersSet()
    {
        // Defaults are reset on every call, so a message or hidden form from an earlier query does
        // not carry over when parameters are set again.
        ReturnUrl = "/";
        Message = null;
        ShowForm = true;

        var uri = NavigationManager.ToAbsoluteUri(NavigationManager.Uri);
        var query = QueryHelpers.ParseQuery(uri.Query);

        if (query.TryGetValue("returnUrl", out var value))
        {
            ReturnUrl = AuthService.GetSafeReturnUrl(value.ToString());
        }

        // authError is checked first, so when both keys are present the noPermissions message is
        // ignored.
        if (query.ContainsKey("authError"))
        {
            Message = WebLocalizationService.GetText("login-invalid-username-password");
        }
        else if (query.ContainsKey("noPermissions"))
        {
            Message = WebLocalizationService.GetText("login-no-permissions");
            // Only noPermissions hides the form; authError keeps it so the user can retry.
            ShowForm = false;
        }

        // The return URL is escaped so its own query cannot merge with this one: "/admin?x=1"
        // becomes "/login?returnUrl=%2Fadmin%3Fx%3D1".
        FailureUrl = $"/login?returnUrl={Uri.EscapeDataString(ReturnUrl)}";
    }

    [Inject]
    private WebLocalizationService WebLocalizationService { get; set; } = null!;

    private string ReturnUrl { get; set; } = "/";

    private string FailureUrl { get; set; } = "/login";

    private bool ShowForm { get; set; } = true;
}
