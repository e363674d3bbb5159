/*
 * Wraps a group of settings in an elevated paper card that shows a title, a divider and then the
 * caller's ChildContent. Other panels, such as the troubleshooting panel, pass their rows in as
 * ChildContent and set the Title parameter.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace CydeLia.Launcher.Components.Settings;

public class SettingsSectionComponent : ComponentBase
{
    [Parameter]
    public string Title { get; set; } = "";

    [Parameter]
    public RenderFragment ChildContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Class", "pa-5 gap-2 d-flex flex-column mud-height-full mud-background-gray border-2 border-solid mud-border-lines-default setting-on-hover-container");
        builder.AddComponentParameter(2, "Elevation", 3);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(paperContent =>
        {
            paperContent.OpenComponent<MudText>(4);
            paperContent.AddComponentParameter(5, "Typo", Typo.h6);
            paperContent.AddComponentParameter(6, "Class", "pl-5 no-select");
            paperContent.AddAttribute(7, "ChildContent", (RenderFragment)(titleContent =>
            {
                // The title text comes from the Title parameter and is empty unless the parent
                // sets it.
                titleContent.AddContent(8, Title);
            }));
            paperContent.CloseComponent();
            paperContent.AddMarkupContent(9, "\n    ");
            paperContent.OpenComponent<MudDivider>(10);
            paperContent.AddComponentParameter(11, "Class", "ma-0 flex-grow-0");
            paperContent.CloseComponent();
            paperContent.AddMarkupContent(12, "\n    ");
            // ChildContent renders after the divider; a null fragment adds nothing, so the card
            // then shows only the title and divider.
            paperContent.AddContent(13, ChildContent);
        }));
        builder.CloseComponent();
    }
}
