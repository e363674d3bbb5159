/*
 * Shows a side panel listing the selected server's mod pages, each as a coloured badge with
 * initials, a name and an optional description. Content and open state come from the injected
 * StateHelper: the component re-renders when StateHelper raises OnStateChanged, and pointer enter
 * and leave on the panel go to StateHelper's hold and release handlers. Clicking an entry opens
 * that page externally through BrowserBridge and then closes the panel; the close button and any
 * navigation also close it. Subscriptions are made in OnInitialized and removed in Dispose.
 */
using CydeLia.Core.Helpers;
using CydeLia.Core.ALDEREL;
using CydeLia.Launcher.Helpers;
using CydeLia.Launcher.Platform;
using MudBlazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace CydeLia.Launcher.Components.Navigation;

public class ModPagesPanel : ComponentBase, IDisposable
{
    [Inject] private NavigationManager NavigationManager { get; set; }
    [Inject] private BrowserBridge Bridge { get; set; }
    [Inject] private StateHelper StateHelper { get; set; }
    [Inject] private LocaleHelper LocaleHelper { get; set; }

    private string ServerAddress => StateHelper.SelectedServer?.IpAddress ?? "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Renders nothing at all when the server page is not allowed or there are no pages.
        // Because OnStateChanged triggers a re-render, the panel appears once either condition
        // changes.
        if (!StateHelper.AllowServerPage || StateHelper.ModPages.Count == 0)
            return;

        builder.OpenElement(0, "aside");
        // When the panel is closed the concatenation adds null, leaving only the base classes plus
        // a trailing space. is-open is the only class that depends on the open state.
        builder.AddAttribute(1, "class", "mod-pages-panel mud-background-gray mud-elevation-5 border-r-2 border-solid mud-border-lines-default " + (StateHelper.ModPagesPanelOpen ? "is-open" : null));
        builder.AddAttribute(2, "onpointerenter", EventCallback.Factory.Create<PointerEventArgs>(this, StateHelper.HoldModPagesPanel));
        builder.AddAttribute(3, "onpointerleave", EventCallback.Factory.Create<PointerEventArgs>(this, StateHelper.ReleaseModPagesPanel));

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "mod-pages-panel-header");
        builder.OpenElement(6, "div");
        builder.OpenComponent<MudText>(7);
        builder.AddComponentParameter(8, "Typo", Typo.h6);
        builder.AddAttribute(9, "ChildContent", (RenderFragment)(title => title.AddContent(10, LocaleHelper.Get("mod_pages_title"))));
        builder.CloseComponent();
        builder.AddMarkupContent(11, "\n                ");
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "mod-pages-panel-subtitle");
        builder.AddContent(14, LocaleHelper.Get("mod_pages_subtitle"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(15, "\n            ");
        builder.OpenComponent<MudIconButton>(16);
        builder.AddComponentParameter(17, "Icon", Icons.Material.Filled.Close);
        builder.AddComponentParameter(18, "Size", Size.Small);
        builder.AddComponentParameter(19, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.CloseComponent();
        builder.CloseElement();

        builder.AddMarkupContent(20, "\n        ");
        builder.OpenComponent<MudDivider>(21);
        builder.CloseComponent();
        builder.AddMarkupContent(22, "\n        ");

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "mod-pages-panel-list");
        // Every entry reuses sequence numbers 25 to 40, and without keys Blazor matches entries by
        // position. Inserting or removing a page therefore rediffs every entry after it.
        foreach (var modPage in StateHelper.ModPages)
        {
            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", EntryClass(modPage));
            // The foreach variable is a fresh variable on each iteration, so each click handler
            // captures its own page.
            builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenExternal(modPage)));

            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "mod-pages-panel-badge");
            builder.AddAttribute(30, "style", BadgeStyle(modPage));
            // Both the initials here and the badge colour from BadgeStyle are derived from
            // modPage.Name by ModPageVisual.
            builder.AddContent(31, ModPageVisual.GetInitials(modPage.Name));
            builder.CloseElement();
            builder.AddMarkupContent(32, "\n                    ");

            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "mod-pages-panel-text");
            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "mod-pages-panel-name");
            builder.AddContent(37, modPage.Name);
            builder.CloseElement();
            if (!string.IsNullOrWhiteSpace(modPage.Description))
            {
                builder.OpenElement(38, "div");
                builder.AddAttribute(39, "class", "mod-pages-panel-desc");
                builder.AddContent(40, modPage.Description);
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        StateHelper.OnStateChanged += StateHasChanged;
        NavigationManager.LocationChanged += HandleLocationChanged;
        base.OnInitialized();
    }

    private void HandleLocationChanged(object? sender, Microsoft.AspNetCore.Components.Routing.LocationChangedEventArgs e)
    {
        StateHelper.SetModPagesPanelOpen(false);
    }

    private static string BadgeStyle(ModPage modPage)
    {
        return $"background-color: {ModPageVisual.GetColor(modPage.Name)};";
    }

    private static string EntryClass(ModPage modPage)
    {
        // Entries whose description is null, empty or whitespace get is-centered, since only the
        // name line is rendered for them.
        return !string.IsNullOrWhiteSpace(modPage.Description)
            ? "mod-pages-panel-entry"
            : "mod-pages-panel-entry is-centered";
    }

    private void Close()
    {
        StateHelper.SetModPagesPanelOpen(false);
    }

    private void OpenExternal(ModPage modPage)
    {
        // Host and path are joined with no separator added, so any slash between them has to come
        // from HomePage.
        Bridge.OpenExternal("https://" + ServerAddress + modPage.HomePage);
        Close();
    }

    public void Dispose()
    {
        // Removes the handlers added in OnInitialized. If left in place, the injected services
        // would keep calling into this component after it is disposed.
        StateHelper.OnStateChanged -= StateHasChanged;
        NavigationManager.LocationChanged -= HandleLocationChanged;
    }
}
