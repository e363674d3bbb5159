/*
 * Renders one flex column with two stacked label/value pairs split by a divider. Each label is a
 * caption followed by a colon, and each value is an h6 text. All four parameters default to empty
 * strings, so an unset pair shows only the colon and an empty value line.
 */
namespace CydeLia.Launcher.Components.Profiles.Profile;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

public class ProfileStatsSubColComponent : ComponentBase
{
    /// <summary>
    /// P1 with P1Value form the upper pair and P2 with P2Value the lower;
    /// ProfileStatsPanelComponent sets them by these exact names.
    /// </summary>
    [Parameter]
    public string P1 { get; set; } = "";

    [Parameter]
    public string P1Value { get; set; } = "";

    [Parameter]
    public string P2 { get; set; } = "";

    [Parameter]
    public string P2Value { get; set; } = "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex flex-column justify-space-between align-center");
        builder.OpenComponent<MudText>(2);
        // mb-n2 is MudBlazor's negative bottom margin class, pulling the caption closer to the
        // value beneath it.
        builder.AddComponentParameter(3, "Class", "mb-n2 no-pointers no-select");
        builder.AddComponentParameter(4, "Typo", Typo.caption);
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(label =>
        {
            label.AddContent(6, P1);
            label.AddContent(7, ":");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(8, "\n    ");
        builder.OpenComponent<MudText>(9);
        builder.AddComponentParameter(10, "Typo", Typo.h6);
        builder.AddAttribute(11, "ChildContent", (RenderFragment)(value =>
        {
            value.AddContent(12, P1Value);
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(13, "\n    ");
        builder.OpenComponent<MudDivider>(14);
        builder.AddComponentParameter(15, "DividerType", DividerType.Middle);
        builder.CloseComponent();
        builder.AddMarkupContent(16, "\n    ");
        builder.OpenComponent<MudText>(17);
        builder.AddComponentParameter(18, "Class", "mb-n2 no-pointers no-select");
        builder.AddComponentParameter(19, "Typo", Typo.caption);
        builder.AddAttribute(20, "ChildContent", (RenderFragment)(label =>
        {
            label.AddContent(21, P2);
            label.AddContent(22, ":");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(23, "\n    ");
        builder.OpenComponent<MudText>(24);
        builder.AddComponentParameter(25, "Typo", Typo.h6);
        builder.AddAttribute(26, "ChildContent", (RenderFragment)(value =>
        {
            value.AddContent(27, P2Value);
        }));
        builder.CloseComponent();
        // Closes the div opened first; each OpenElement or OpenComponent must be matched by its
        // close in nesting order, or the render tree is malformed.
        builder.CloseElement();
    }
}
