/*
 * Builds the tooltip body for a navigation tile. The Name and Url lines always appear, and a
 * description line is added below them only when Description holds non-whitespace text.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace CydeLia.Launcher.Components.Navigation;

public class NavItemTooltip : ComponentBase
{
    [Parameter] [EditorRequired] public string Name { get; set; } = "";
    [Parameter] [EditorRequired] public string Url { get; set; } = "";
    [Parameter] public string? Description { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "nav-item-tooltip");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "nav-item-tooltip-name");
        builder.AddContent(4, Name);
        builder.CloseElement();
        builder.AddMarkupContent(5, "\n    ");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "nav-item-tooltip-url");
        builder.AddContent(8, Url);
        builder.CloseElement();

        // Null, empty and whitespace-only descriptions all skip this block, so the tooltip never
        // contains an empty description element.
        if (!string.IsNullOrWhiteSpace(Description))
        {
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "nav-item-tooltip-desc");
            builder.AddContent(11, Description);
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
