/*
 * Wraps a group of settings rows in an elevated MudPaper card laid out as a vertical flex column
 * with gaps. Inside the card the title comes first, then a divider, then the caller's
 * ChildContent, so every section shares the same header. The card also carries the
 * setting-on-hover-container class.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace CydeLia.Launcher.Components.Settings;

public class SettingsSectionComponent : ComponentBase
{
    [Parameter]
    public RenderFragment ChildContent { get; set; }

    [Parameter]
    public string Title { get; set; } = "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Class", "pa-5 gap-2 d-flex flex-column mud-height-full mud-background-gray border-2 border-solid mud-border-lines-default setting-on-hover-container");
        builder.AddComponentParameter(2, "Elevation", 3);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudText>(4);
            content.AddComponentParameter(5, "Typo", Typo.h6);
            content.AddComponentParameter(6, "Class", "pl-5 no-select");
            content.AddAttribute(7, "ChildContent", (RenderFragment)(text => text.AddContent(8, Title)));
            content.CloseComponent();

            content.OpenComponent<MudDivider>(10);
            // flex-grow-0 keeps the divider from stretching inside the column layout.
            content.AddComponentParameter(11, "Class", "ma-0 flex-grow-0");
            content.CloseComponent();

            // A null ChildContent renders nothing, leaving only the title and divider.
            content.AddContent(13, ChildContent);
        }));
        builder.CloseComponent();
    }
}
