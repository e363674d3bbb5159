/*
 * Frames routed pages in the launcher's shell: a dark MudBlazor theme, the providers that
 * MudBlazor's dialog and snackbar services render into, a background layer, a mini navigation
 * drawer, a mod pages panel and the page body. During initialization it subscribes to shared state
 * changes and to navigation, and recomputes the window title from the current base-relative path
 * on each. State changes also trigger a re-render. After the first render it hands a .NET
 * reference to the injected BrowserBridge to script. Dispose removes both subscriptions and
 * releases that reference.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using MudBlazor;
using CydeLia.Core.Configuration;
using CydeLia.Core.Helpers;
using CydeLia.Launcher.Platform;
using CydeLia.Launcher.Helpers;

namespace CydeLia.Launcher.Shared;

public class MainLayout : LayoutComponentBase, IDisposable
{
    [Inject] private ILogger<MainLayout> Logger { get; set; }
    [Inject] private IDialogService DialogService { get; set; }
    [Inject] private ISnackbar Snackbar { get; set; }
    [Inject] private LocaleHelper LocaleHelper { get; set; }
    [Inject] private IJSRuntime JsRuntime { get; set; }
    [Inject] private BrowserBridge BrowserBridge { get; set; }
    [Inject] private TitleHelper TitleHelper { get; set; }
    [Inject] private NavigationManager NavigationManager { get; set; }
    [Inject] private ConfigHelper ConfigHelper { get; set; }
    [Inject] private StateHelper StateHelper { get; set; }

    /// <summary>
    /// Created on the first render and kept so Dispose can release it. It stays null until then,
    /// which is why Dispose uses a null-conditional call.
    /// </summary>
    private DotNetObjectReference<BrowserBridge> _bridgeRef;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<global::MudBlazor.MudThemeProvider>(0);
        // Dark mode is passed as a constant, so the theme does not follow any setting.
        __builder.AddComponentParameter(1, "IsDarkMode", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
        __builder.CloseComponent();
        __builder.AddMarkupContent(2, "\n");
        // The popover, snackbar and dialog providers are where MudBlazor renders popovers,
        // ISnackbar messages and IDialogService dialogs; without them those services show nothing.
        __builder.OpenComponent<global::MudBlazor.MudPopoverProvider>(3);
        __builder.CloseComponent();
        __builder.AddMarkupContent(4, "\n");
        __builder.OpenComponent<global::MudBlazor.MudSnackbarProvider>(5);
        __builder.CloseComponent();
        __builder.AddMarkupContent(6, "\n");
        __builder.OpenComponent<global::MudBlazor.MudDialogProvider>(7);
        __builder.CloseComponent();
        __builder.AddMarkupContent(8, "\n\n");
        __builder.OpenComponent<global::MudBlazor.MudScrollToTop>(9);
        __builder.AddAttribute(10, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
        {
            // A small dark floating button that MudScrollToTop shows once the view is scrolled;
            // its icon is given as inline SVG markup.
            __builder2.OpenComponent<global::MudBlazor.MudFab>(11);
            __builder2.AddComponentParameter(12, "Color", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Color>(global::MudBlazor.Color.Dark));
            __builder2.AddComponentParameter(13, "StartIcon", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>("<g><rect fill=\"none\" height=\"24\" width=\"24\"/><path d=\"M12,20c-4.41,0-8-3.59-8-8s3.59-8,8-8s8,3.59,8,8S16.41,20,12,20 M12,22c5.52,0,10-4.48,10-10c0-5.52-4.48-10-10-10 C6.48,2,2,6.48,2,12C2,17.52,6.48,22,12,22L12,22z M11,12l0,4h2l0-4h3l-4-4l-4,4H11z\"/></g>"));
            __builder2.AddComponentParameter(14, "Size", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Size>(global::MudBlazor.Size.Small));
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
        __builder.AddMarkupContent(15, "\n\n");
        __builder.OpenComponent<global::MudBlazor.MudContainer>(16);
        __builder.AddComponentParameter(17, "Class", (object)"no-select overlay-container unset absolute");
        __builder.AddAttribute(18, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
        {
            // The config is read on every render, so a changed UseBackground takes effect on the
            // next re-render, such as one from HandleStateChanged. When it is false, only the
            // overlay below is drawn.
            if (ConfigHelper.GetConfig().UseBackground)
            {
                __builder2.OpenComponent<global::MudBlazor.MudImage>(19);
                __builder2.AddComponentParameter(20, "Src", (object)"/images/bg.jpg");
                __builder2.AddComponentParameter(21, "Class", (object)"no-select fixed mud-height-full mud-width-full background-image-cover");
                __builder2.CloseComponent();
            }
            // The overlay div is emitted whether or not the image is, so the overlay layer is
            // present even without a background.
            __builder2.AddMarkupContent(22, "<div class=\"no-select fixed mud-height-full mud-width-full background-overlay\"></div>");
        }));
        __builder.CloseComponent();
        __builder.AddMarkupContent(23, "\n\n");
        __builder.OpenComponent<global::MudBlazor.MudLayout>(24);
        __builder.AddAttribute(25, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
        {
            // A fixed 150px mini drawer with no breakpoint and no expansion on hover, holding the
            // NavMenu.
            __builder2.OpenComponent<global::MudBlazor.MudDrawer>(26);
            __builder2.AddComponentParameter(27, "Width", (object)"150px");
            __builder2.AddComponentParameter(28, "ClipMode", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.DrawerClipMode>(global::MudBlazor.DrawerClipMode.Never));
            __builder2.AddComponentParameter(29, "Elevation", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(5));
            __builder2.AddComponentParameter(30, "Variant", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.DrawerVariant>(global::MudBlazor.DrawerVariant.Mini));
            __builder2.AddComponentParameter(31, "OpenMiniOnHover", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(false));
            __builder2.AddComponentParameter(32, "Breakpoint", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Breakpoint>(global::MudBlazor.Breakpoint.None));
            __builder2.AddComponentParameter(33, "Class", (object)"mud-background-gray border-r-2 border-solid mud-border-lines-default");
            __builder2.AddAttribute(34, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) =>
            {
                __builder3.OpenComponent<NavMenu>(35);
                __builder3.CloseComponent();
            }));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(36, "\n    ");
            __builder2.OpenComponent<global::CydeLia.Launcher.Components.Navigation.ModPagesPanel>(37);
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(38, "\n    ");
            __builder2.OpenComponent<global::MudBlazor.MudMainContent>(39);
            __builder2.AddComponentParameter(40, "Class", (object)"pt-1 pb-2");
            __builder2.AddAttribute(41, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) =>
            {
                // Body is the routed page that RouteView passes to this layout.
                __builder3.AddContent(42, Body);
            }));
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
    }

    protected override void OnInitialized()
    {
        // Both subscriptions are removed in Dispose; otherwise the event sources would keep a
        // reference to this layout and keep calling into it after it is gone.
        StateHelper.OnStateChanged += HandleStateChanged;
        NavigationManager.LocationChanged += HandleLocationChanged;
        // Sets the title once for the starting URL, since LocationChanged fires only on later
        // navigations.
        RefreshTitle();
        base.OnInitialized();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Registration waits for the first render because JS interop is not available while a
        // component is prerendering, and doing it once keeps a single reference alive.
        if (firstRender)
        {
            _bridgeRef = DotNetObjectReference.Create(BrowserBridge);
            // Passes the reference to the registerBrowserBridge script function, which lets script
            // call back into this BrowserBridge instance.
            await JsRuntime.InvokeVoidAsync("registerBrowserBridge", _bridgeRef);
        }
    }

    private void HandleLocationChanged(object sender, LocationChangedEventArgs e)
    {
        // Only the title is updated here; unlike HandleStateChanged, no re-render is requested.
        RefreshTitle();
    }

    private void HandleStateChanged()
    {
        RefreshTitle();
        // StateHasChanged re-renders the layout, so markup that depends on state, such as the
        // config-driven background, is rebuilt.
        StateHasChanged();
    }

    private void RefreshTitle()
    {
        // Strips the app's base URI. For example, if the current URI is the base followed by
        // 'mods/list', relative is 'mods/list'; at the base itself it is an empty string.
        var relative = NavigationManager.ToBaseRelativePath(NavigationManager.Uri);
        TitleHelper.Apply(relative, null);
    }

    public void Dispose()
    {
        StateHelper.OnStateChanged -= HandleStateChanged;
        NavigationManager.LocationChanged -= HandleLocationChanged;
        // Null-conditional because the component can be disposed before the first
        // OnAfterRenderAsync creates the reference; releasing it ends script calls made through
        // it.
        _bridgeRef?.Dispose();
    }
}
