/*
 * Builds the routing tree in code. Authentication state is cascaded around a Router that scans the
 * web assembly and the add-on assemblies for routable pages. A matched route renders through
 * AuthorizeRouteView with BaseMainLayout as the default layout, and focus moves to an h1 after
 * navigation. When authorization fails, a signed-in user sees a LoginBox with a no-permissions
 * message and no form. An anonymous user gets the default LoginBox.
 */
using System.Collections.Generic;
using System.Reflection;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using CydeLia.Server.Web.Components.Auth;

namespace CydeLia.Server.Web;

public class Routes : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<CascadingAuthenticationState>(0);
        // The router is passed as child content, so every routed page below it receives the
        // cascaded authentication state.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)BuildRouter);
        builder.CloseComponent();
    }

    private void BuildRouter(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Router>(0);
        builder.AddComponentParameter(1, "AppAssembly", typeof(ALDERELWeb).Assembly);
        // The cast gives the field the IEnumerable<Assembly> type the parameter expects. Pages in
        // these assemblies are routed alongside the main assembly's pages.
        builder.AddComponentParameter(2, "AdditionalAssemblies", (IEnumerable<Assembly>)ALDERELWeb._alderelWebModsAssemblies);
        builder.AddAttribute(3, "Found", (RenderFragment<RouteData>)BuildFound);
        builder.CloseComponent();
    }

    private RenderFragment BuildFound(RouteData routeData) => builder =>
    {
        builder.OpenComponent<AuthorizeRouteView>(0);
        builder.AddComponentParameter(1, "RouteData", routeData);
        builder.AddComponentParameter(2, "DefaultLayout", typeof(Layout.BaseMainLayout));
        builder.AddAttribute(3, "NotAuthorized", (RenderFragment<AuthenticationState>)BuildNotAuthorized);
        builder.CloseComponent();

        builder.AddMarkupContent(4, "\n            ");

        builder.OpenComponent<FocusOnNavigate>(5);
        builder.AddComponentParameter(6, "RouteData", routeData);
        builder.AddComponentParameter(7, "Selector", "h1");
        builder.CloseComponent();
    };

    private RenderFragment BuildNotAuthorized(AuthenticationState authenticationState) => builder =>
    {
        // A null identity counts as not signed in. A signed-in user who reaches this point lacks
        // the rights the page requires, so the form is hidden.
        if (authenticationState.User.Identity?.IsAuthenticated ?? false)
        {
            builder.OpenComponent<LoginBox>(0);
            builder.AddComponentParameter(1, "Message", "No permissions");
            builder.AddComponentParameter(2, "ShowForm", false);
            builder.CloseComponent();
        }
        else
        {
            // Sequence 3, not 0, keeps this LoginBox frame distinct from the one in the other
            // branch.
            builder.OpenComponent<LoginBox>(3);
            builder.CloseComponent();
        }
    };
}
