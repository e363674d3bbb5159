/*
 * Renders the whole HTML page shell as a hand-built component. The head holds the base URL, meta
 * tags (including a no-index robots tag), stylesheets, the import map and the head outlet. The
 * body holds the Routes component, followed by the MudBlazor and Blazor scripts. The head outlet
 * and Routes share one render mode, chosen per request from the cascaded HttpContext, so the page
 * either runs interactively on the server or stays statically rendered.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;

namespace CydeLia.Server.Web;

public class App : ComponentBase
{
    /// <summary>
    /// The framework supplies this during server-side rendering of the root component, and
    /// PageRenderMode reads it on every render.
    /// </summary>
    [CascadingParameter]
    private HttpContext HttpContext { get; set; } = null!;

    /// <summary>
    /// Gives interactive server mode when the matched endpoint allows interactive routing; null
    /// leaves both components statically rendered.
    /// </summary>
    private IComponentRenderMode? PageRenderMode =>
        HttpContext.AcceptsInteractiveRouting()
            ? RenderMode.InteractiveServer
            : null;

    /// <summary>
    /// Sequence numbers are fixed literals so the renderer can match frames between renders; keep
    /// them unique and in source order when adding elements.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<!DOCTYPE html>\n");
        builder.OpenElement(1, "html");
        builder.AddAttribute(2, "lang", "en");

        builder.OpenElement(3, "head");
        builder.AddMarkupContent(4,
            "<base href=\"/\">\n" +
            "    <meta charset=\"utf-8\">\n" +
            "    <meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\">\n" +
            "    <meta name=\"robots\" content=\"noindex, nofollow\">\n" +
            "    <link href=\"https://fonts.googleapis.com/css2?family=Figtree:wght@400;500;600;700;800&amp;display=swap\" rel=\"stylesheet\">\n" +
            "    <link href=\"/_content/MudBlazor/MudBlazor.min.css\" rel=\"stylesheet\">\n" +
            "    <link href=\"/CydeLia.Server.Web/css/alderel-theme.css\" rel=\"stylesheet\">\n" +
            "    <link href=\"/CydeLia.Server.Web/CydeLia.Server.Web.styles.css\" rel=\"stylesheet\">\n" +
            "    ");
        builder.OpenComponent<ImportMap>(5);
        builder.CloseComponent();
        builder.AddMarkupContent(6, "\n\t");
        builder.OpenComponent<HeadOutlet>(7);
        // HeadOutlet and Routes get the same mode, so head content set by interactive pages is
        // rendered the same way as the pages themselves.
        builder.AddComponentRenderMode(PageRenderMode);
        builder.CloseComponent();
        builder.CloseElement();

        builder.AddMarkupContent(8, "\n");

        builder.OpenElement(9, "body");
        builder.OpenComponent<Routes>(10);
        builder.AddComponentRenderMode(PageRenderMode);
        builder.CloseComponent();
        // The scripts come after the routed content, at the end of the body.
        builder.AddMarkupContent(11,
            "\n    <script src=\"/_content/MudBlazor/MudBlazor.min.js\"></script>\n" +
            "    <script src=\"/_framework/blazor.web.js\"></script>");
        builder.CloseElement();

        builder.CloseElement();
    }
}
