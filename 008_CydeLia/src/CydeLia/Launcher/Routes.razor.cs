/*
 * Routes requests to the pages in the launcher's assembly. Each matched route renders inside
 * MainLayout and then moves focus to the page's h1. An unmatched address renders a localized
 * not-found message. The injected LocaleHelper is read only while that not-found fragment is being
 * built.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using CydeLia.Core.Helpers;
using CydeLia.Launcher.Shared;

namespace CydeLia.Launcher;

public class Routes : ComponentBase
{
    [Inject]
    private LocaleHelper LocaleHelper { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<Router>(sequence: 0);
        // Router scans the assembly that holds the Launcher type for routable components, so it
        // does not match pages outside that assembly.
        __builder.AddComponentParameter(
            sequence: 1,
            name: nameof(Router.AppAssembly),
            value: typeof(Launcher).Assembly
        );
        __builder.AddAttribute(sequence: 2, name: nameof(Router.Found),
            value: (RenderFragment<RouteData>)(routeData => builder =>
            {
                builder.OpenComponent<RouteView>(sequence: 3);
                builder.AddComponentParameter(
                    sequence: 4,
                    name: nameof(RouteView.RouteData),
                    value: routeData
                );
                builder.AddComponentParameter(
                    sequence: 5,
                    name: nameof(RouteView.DefaultLayout),
                    value: typeof(MainLayout)
                );
                builder.CloseComponent();
                builder.AddMarkupContent(sequence: 6, "\n        ");
                builder.OpenComponent<FocusOnNavigate>(sequence: 7);
                builder.AddComponentParameter(
                    sequence: 8,
                    name: nameof(FocusOnNavigate.RouteData),
                    value: routeData
                );
                // After each navigation, focus moves to the first element that matches this CSS
                // selector, here the page's h1 heading.
                builder.AddComponentParameter(sequence: 9, name: nameof(FocusOnNavigate.Selector),
                    value: "h1");
                builder.CloseComponent();
            }
            )
        );
        __builder.AddAttribute(sequence: 10, name: nameof(Router.NotFound),
            value: (RenderFragment)(__builder2 =>
            {
                __builder2.OpenElement(sequence: 11, "div");
                __builder2.OpenElement(sequence: 12, "span");
                // The message is looked up in LocaleHelper under the key page_not_found, so it
                // follows whatever locale the helper resolves.
                __builder2.AddContent(sequence: 13, LocaleHelper.Get("page_not_found"));
                __builder2.CloseElement();
                __builder2.CloseElement();
            })
        );
        __builder.CloseComponent();
    }
}
