/*
 * Renders the shop frame in code with no markup file: an outer shop-page-host div holding a header
 * div and a content div, each filled by its render fragment, so a null fragment leaves its div
 * empty. The sequence numbers are fixed literals, as render tree diffing expects.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace CydeLia.Server.Web.Components.Elements;

/// <summary>
/// The shop's content frame: a header strip (the category bar) above the scrolling page content.
/// </summary>
public class ShopPageHost : ComponentBase
{
    [Parameter]
    public RenderFragment? HeaderContent { get; set; }

    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "shop-page-host");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "shop-page-host__header");
        builder.AddContent(4, HeaderContent);
        builder.CloseElement();
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "shop-page-host__content");
        builder.AddContent(7, ChildContent);
        builder.CloseElement();
        builder.CloseElement();
    }
}
