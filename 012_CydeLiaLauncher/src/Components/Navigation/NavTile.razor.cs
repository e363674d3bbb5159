/*
 * Renders a clickable tile that opens Url in the external browser through BrowserBridge, with a
 * hover tooltip built by NavItemTooltip from Name, Url and Description. The caller supplies the
 * tile's content, extra classes and style. Tooltip visibility is kept in _visible and bound both
 * ways, and hovering the tile closes the mod pages panel through StateHelper.
 */
using CydeLia.Core.Helpers;
using CydeLia.Launcher.Platform;
using MudBlazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace CydeLia.Launcher.Components.Navigation;

public class NavTile : ComponentBase
{
    [Inject] private StateHelper StateHelper { get; set; }
    [Inject] private BrowserBridge Bridge { get; set; }

    [Parameter] [EditorRequired] public string Name { get; set; } = "";
    [Parameter] [EditorRequired] public string Url { get; set; } = "";
    [Parameter] public string? Description { get; set; }
    [Parameter] public bool Disabled { get; set; } = false;

    [Parameter] public string? TileClass { get; set; }
    [Parameter] public string? TileStyle { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }

    private bool _visible = false;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudTooltip>(0);
        builder.AddComponentParameter(1, "Color", Color.Dark);
        builder.AddComponentParameter(2, "Arrow", false);
        builder.AddComponentParameter(3, "Placement", Placement.Right);
        builder.AddComponentParameter(4, "ShowOnHover", true);
        builder.AddComponentParameter(5, "ShowOnClick", false);
        builder.AddComponentParameter(6, "Inline", false);
        builder.AddComponentParameter(7, "Visible", _visible);
        builder.AddComponentParameter(8, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => _visible = value));
        builder.AddAttribute(9, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(10, "div");
            content.AddAttribute(11, "class", "nav-tile-link");
            content.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenExternal));
            content.AddAttribute(13, "onpointerenter", EventCallback.Factory.Create<PointerEventArgs>(this, CloseModPagesPanel));
            content.OpenElement(14, "div");
            // TileClass is appended after a space, so a null value leaves just nav-tile with a
            // trailing space.
            content.AddAttribute(15, "class", "nav-tile " + TileClass);
            content.AddAttribute(16, "style", TileStyle);
            content.AddContent(17, ChildContent);
            content.CloseElement();
            content.CloseElement();
        }));
        builder.AddAttribute(18, "TooltipContent", (RenderFragment)(tooltip =>
        {
            tooltip.OpenComponent<NavItemTooltip>(19);
            tooltip.AddComponentParameter(20, "Name", Name);
            tooltip.AddComponentParameter(21, "Url", Url);
            tooltip.AddComponentParameter(22, "Description", Description);
            tooltip.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Disabled only blocks opening the URL. The tile still renders, shows its tooltip and closes
    /// the mod pages panel on hover.
    /// </summary>
    private void OpenExternal()
    {
        if (Disabled)
            return;

        // Cleared before the link opens, so the tooltip is hidden when this component re-renders
        // after the click callback.
        _visible = false;

        Bridge.OpenExternal(Url);
    }

    private void CloseModPagesPanel()
    {
        StateHelper.SetModPagesPanelOpen(false);
    }
}
