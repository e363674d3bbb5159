/*
 * Routes navigation by matching the URL against pages in the assembly that contains the Launcher
 * type. A match is rendered inside MainLayout, and focus moves to its first h1; unmatched URLs
 * show a localized not-found message.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using CydeLia.Core.Helpers;

namespace CydeLia.Launcher;

public class Routes : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<global::Microsoft.AspNetCore.Components.Routing.Router>(0);
        // The Router looks only in this assembly for routable components, so pages declared
        // elsewhere are never matched.
        __builder.AddComponentParameter(1, "AppAssembly", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Reflection.Assembly>(typeof(global::CydeLia.Launcher.Launcher).Assembly));
        __builder.AddAttribute(2, "Found", (global::Microsoft.AspNetCore.Components.RenderFragment<global::Microsoft.AspNetCore.Components.RouteData>)((global::Microsoft.AspNetCore.Components.RouteData routeData) => (__builder2) => {
            __builder2.OpenComponent<global::Microsoft.AspNetCore.Components.RouteView>(3);
            __builder2.AddComponentParameter(4, "RouteData", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.RouteData>(routeData));
            // MainLayout applies to matched pages that do not declare a layout of their own.
            __builder2.AddComponentParameter(5, "DefaultLayout", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Type>(typeof(global::CydeLia.Launcher.Shared.MainLayout)));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(6, "\n        ");
            __builder2.OpenComponent<global::Microsoft.AspNetCore.Components.Routing.FocusOnNavigate>(7);
            __builder2.AddComponentParameter(8, "RouteData", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.RouteData>(routeData));
            // After each navigation, focus goes to the first h1 element of the new page, if it has
            // one.
            __builder2.AddComponentParameter(9, "Selector", (object)"h1");
            __builder2.CloseComponent();
        }));
        __builder.AddAttribute(10, "NotFound", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
        {
            __builder2.OpenElement(11, "div");
            __builder2.OpenElement(12, "span");
            // The text is looked up through LocaleHelper under the 'page_not_found' key each time
            // this fragment renders.
            __builder2.AddContent(13, LocaleHelper.Get("page_not_found"));
            __builder2.CloseElement();
            __builder2.CloseElement();
        }));
        __builder.CloseComponent();
    }

    /// <summary>
    /// Blazor sets this property by injection before the first render, so the NotFound fragment can
    /// use it.
    /// </summary>
    [Inject]
    private LocaleHelper LocaleHelper { get; set; }
}
