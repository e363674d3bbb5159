/*
 * Renders a navigation link icon inside a tooltip that shows Text to the right on hover. The
 * tooltip's visibility is held in _visible and bound both ways to MudTooltip, so clicking the link
 * can hide it. Hovering the wrapper div closes the mod pages panel through StateHelper.
 */
using CydeLia.Core.Helpers;
using MudBlazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;

namespace CydeLia.Launcher.Components.Navigation;

public class NavIcon : ComponentBase
{
    [Parameter] public bool Disabled { get; set; } = false;

    [Parameter][EditorRequired] public string Text { get; set; } = "";
    [Parameter][EditorRequired] public string Icon { get; set; } = "";
    [Parameter][EditorRequired] public string Href { get; set; } = "";

    [Inject] private StateHelper StateHelper { get; set; }

    /// <summary>
    /// Mirrors the tooltip's visibility: MudTooltip reports changes through VisibleChanged and
    /// receives the value back through Visible on the next render.
    /// </summary>
    private bool _visible = false;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "onpointerenter", EventCallback.Factory.Create<PointerEventArgs>(this, CloseModPagesPanel));

        builder.OpenComponent<MudTooltip>(2);
        builder.AddComponentParameter(3, "Color", Color.Dark);
        builder.AddComponentParameter(4, "Arrow", false);
        builder.AddComponentParameter(5, "Placement", Placement.Right);
        builder.AddComponentParameter(6, "ShowOnHover", true);
        builder.AddComponentParameter(7, "ShowOnClick", false);
        builder.AddComponentParameter(8, "Inline", false);
        builder.AddComponentParameter(9, "Text", Text);
        builder.AddComponentParameter(10, "Visible", _visible);
        builder.AddComponentParameter(11, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => _visible = value));
        builder.AddAttribute(12, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudNavLink>(13);
            content.AddComponentParameter(14, "Disabled", Disabled);
            content.AddComponentParameter(15, "IconColor", Color.Default);
            content.AddComponentParameter(16, "Icon", Icon);
            // NavLinkMatch.All marks the link active only when the whole current URL matches Href,
            // not just a prefix of it.
            content.AddComponentParameter(17, "Match", NavLinkMatch.All);
            content.AddComponentParameter(18, "Href", Href);
            content.AddComponentParameter(19, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            content.CloseComponent();
        }));
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// Runs through an EventCallback bound to this component, which re-renders afterwards. That
    /// re-render passes the false value to the tooltip and hides it after the click.
    /// </summary>
    private void Close()
    {
        _visible = false;
    }

    private void CloseModPagesPanel()
    {
        StateHelper.SetModPagesPanelOpen(false);
    }
}
