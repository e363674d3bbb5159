/*
 * Builds the launcher's shell: MudBlazor theme and popup providers, an optional two-image
 * background, a mini navigation drawer, the mod pages panel and the routed page body. On
 * initialization it subscribes to state and navigation events to keep the window title current,
 * and it starts a timed loop that advances BackgroundHelper and cross-fades between a front and a
 * back image layer. After the first render it hands BrowserBridge to JavaScript. Dispose
 * unsubscribes both events, cancels the loop and releases the bridge reference.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using MudBlazor;
using MudBlazor.Utilities;
using CydeLia.Core.Configuration;
using CydeLia.Core.Helpers;
using CydeLia.Launcher.Components.Navigation;
using CydeLia.Launcher.Helpers;
using CydeLia.Launcher.Platform;

namespace CydeLia.Launcher.Shared;

public class MainLayout : LayoutComponentBase, IDisposable
{
    /// <summary>
    /// URL of the front image layer. It is replaced by the first background in
    /// StartBackgroundRotation, and later by new backgrounds whenever the front layer is the hidden
    /// one.
    /// </summary>
    private string _frontLayerUrl = "/images/bg.jpg";
    private string _backLayerUrl = "/images/bg.jpg";
    /// <summary>
    /// True while the front layer carries the showing class. Each successful rotation flips it so
    /// that the freshly loaded layer becomes the visible one.
    /// </summary>
    private bool _frontLayerVisible = true;

    /// <summary>
    /// Cancelled in Dispose to end RotateBackgroundsAsync, which otherwise loops for the
    /// component's whole life.
    /// </summary>
    private readonly CancellationTokenSource _rotationCts = new();
    /// <summary>
    /// Stays null until the first render, and is kept so that Dispose can release the reference
    /// handed to JavaScript.
    /// </summary>
    private DotNetObjectReference<BrowserBridge>? _bridgeRef;

    [Inject] private BackgroundHelper BackgroundHelper { get; set; } = null!;

    [Inject] private ILogger<MainLayout> Logger { get; set; } = null!;

    [Inject] private IDialogService DialogService { get; set; } = null!;

    [Inject] private ISnackbar Snackbar { get; set; } = null!;

    [Inject] private LocaleHelper LocaleHelper { get; set; } = null!;

    [Inject] private IJSRuntime JsRuntime { get; set; } = null!;

    [Inject] private BrowserBridge BrowserBridge { get; set; } = null!;

    [Inject] private TitleHelper TitleHelper { get; set; } = null!;

    [Inject] private NavigationManager NavigationManager { get; set; } = null!;

    [Inject] private ConfigHelper ConfigHelper { get; set; } = null!;

    [Inject] private StateHelper StateHelper { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<MudThemeProvider>(sequence: 0);
        __builder.AddComponentParameter(sequence: 1, nameof(MudThemeProvider.IsDarkMode), value: true);
        __builder.CloseComponent();
        __builder.AddMarkupContent(sequence: 2, "\n");
        __builder.OpenComponent<global::MudBlazor.MudPopoverProvider>(sequence: 3);
        __builder.CloseComponent();
        __builder.AddMarkupContent(sequence: 4, "\n");
        __builder.OpenComponent<global::MudBlazor.MudSnackbarProvider>(sequence: 5);
        __builder.CloseComponent();
        __builder.AddMarkupContent(sequence: 6, "\n");
        __builder.OpenComponent<global::MudBlazor.MudDialogProvider>(sequence: 7);
        __builder.CloseComponent();
        __builder.AddMarkupContent(sequence: 8, "\n\n");
        __builder.OpenComponent<global::MudBlazor.MudScrollToTop>(sequence: 9);
        __builder.AddAttribute(sequence: 10, "ChildContent",
            value: (RenderFragment)(__builder2 =>
            {
                __builder2.OpenComponent<MudFab>(sequence: 11);
                __builder2.AddComponentParameter(sequence: 12, nameof(MudFab.Color), value: MudBlazor.Color.Dark);
                __builder2.AddComponentParameter(sequence: 13, nameof(MudFab.StartIcon),
                    value: "<g><rect fill=\"none\" height=\"24\" width=\"24\"/><path d=\"M12,20c-4.41,0-8-3.59-8-8s3.59-8,8-8s8,3.59,8,8S16.41,20,12,20 M12,22c5.52,0,10-4.48,10-10c0-5.52-4.48-10-10-10 C6.48,2,2,6.48,2,12C2,17.52,6.48,22,12,22L12,22z M11,12l0,4h2l0-4h3l-4-4l-4,4H11z\"/></g>");
                __builder2.AddComponentParameter(sequence: 14, nameof(MudFab.Size), value: Size.Small);
                __builder2.CloseComponent();
            })
        );
        __builder.CloseComponent();
        __builder.AddMarkupContent(sequence: 15, "\n\n");
        __builder.OpenComponent<global::MudBlazor.MudContainer>(sequence: 16);
        __builder.AddComponentParameter(sequence: 17, nameof(MudContainer.Class),
            value: "no-select overlay-container unset absolute");
        __builder.AddAttribute(sequence: 18, "ChildContent",
            value: (RenderFragment)(__builder2 =>
            {
                // The config is read on every render, so a change to UseBackground shows at the
                // next re-render. The overlay div below is rendered either way.
                if (ConfigHelper.GetConfig().UseBackground)
                {
                    __builder2.OpenElement(sequence: 19, "img");
                    __builder2.AddAttribute(sequence: 20, "src", _frontLayerUrl);
                    __builder2.AddAttribute(sequence: 21, "alt");
                    // The two layers always get opposite values, so at any time only one image
                    // carries background-rotator-showing.
                    __builder2.AddAttribute(sequence: 22, "class", LayerClass(_frontLayerVisible));
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(sequence: 23, "\n        ");
                    __builder2.OpenElement(sequence: 24, "img");
                    __builder2.AddAttribute(sequence: 25, "src", _backLayerUrl);
                    __builder2.AddAttribute(sequence: 26, "alt");
                    __builder2.AddAttribute(sequence: 27, "class", LayerClass(!_frontLayerVisible));
                    __builder2.CloseElement();
                }

                __builder2.AddMarkupContent(sequence: 28,
                    "<div class=\"no-select fixed mud-height-full mud-width-full background-overlay\"></div>");
            })
        );
        __builder.CloseComponent();
        __builder.AddMarkupContent(sequence: 29, "\n\n");
        __builder.OpenComponent<global::MudBlazor.MudLayout>(sequence: 30);
        __builder.AddAttribute(sequence: 31, "ChildContent",
            value: (RenderFragment)(__builder2 =>
            {
                __builder2.OpenComponent<global::MudBlazor.MudDrawer>(sequence: 32);
                __builder2.AddComponentParameter(sequence: 33, nameof(MudDrawer.Width), value: "150px");
                __builder2.AddComponentParameter(sequence: 34, nameof(MudDrawer.ClipMode),
                    value: DrawerClipMode.Never);
                __builder2.AddComponentParameter(sequence: 35, nameof(MudDrawer.Elevation),
                    value: 5);
                __builder2.AddComponentParameter(sequence: 36, nameof(MudDrawer.Variant),
                    value: DrawerVariant.Mini);
                __builder2.AddComponentParameter(sequence: 37,
                    nameof(MudDrawer.OpenMiniOnHover),
                    value: false);
                __builder2.AddComponentParameter(sequence: 38, nameof(MudDrawer.Breakpoint),
                    value: Breakpoint.None);
                __builder2.AddComponentParameter(sequence: 39, nameof(MudDrawer.Class),
                    value: "mud-background-gray border-r-2 border-solid mud-border-lines-default");
                __builder2.AddAttribute(sequence: 40, "ChildContent",
                    value: (RenderFragment)(__builder3 =>
                    {
                        __builder3.OpenComponent<global::CydeLia.Launcher.Shared.NavMenu>(sequence: 41);
                        __builder3.CloseComponent();
                    })
                );
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(sequence: 42, "\n    ");
                __builder2.OpenComponent<ModPagesPanel>(sequence: 43);
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(sequence: 44, "\n    ");
                __builder2.OpenComponent<global::MudBlazor.MudMainContent>(sequence: 45);
                __builder2.AddComponentParameter(sequence: 46, nameof(MudMainContent.Class),
                    value: "pt-1 pb-2");
                __builder2.AddAttribute(sequence: 47, "ChildContent",
                    value: (RenderFragment)(__builder3 =>
                    {
                        __builder3.AddContent(sequence: 48, Body);
                    })
                );
                __builder2.CloseComponent();
            })
        );
        __builder.CloseComponent();
    }

    /// <summary>
    /// Both handlers are attached before the first RefreshTitle so that later state or navigation
    /// changes are not missed. Dispose removes them again.
    /// </summary>
    protected override void OnInitialized()
    {
        StateHelper.OnStateChanged += HandleStateChanged;
        NavigationManager.LocationChanged += HandleLocationChanged;
        RefreshTitle();
        StartBackgroundRotation();
        base.OnInitialized();
    }

    /// <summary>
    /// Builds the class list for one image layer, where only the showing flag varies. For true the
    /// result is "no-select fixed mud-height-full mud-width-full background-image-cover
    /// background-rotator-layer background-rotator-showing"; for false the last class is left off.
    /// </summary>
    private string LayerClass(bool showing)
    {
        return new CssBuilder("no-select")
            .AddClass("fixed")
            .AddClass("mud-height-full")
            .AddClass("mud-width-full")
            .AddClass("background-image-cover")
            .AddClass("background-rotator-layer")
            .AddClass("background-rotator-showing", showing)
            .Build();
    }

    private void StartBackgroundRotation()
    {
        // Advance runs once before the loop so that the front layer takes
        // BackgroundHelper.CurrentUrl instead of keeping the default path. Its return value is
        // ignored here.
        BackgroundHelper.EnsureFolderExists();
        BackgroundHelper.Advance();
        _frontLayerUrl = BackgroundHelper.CurrentUrl;
        _ = RotateBackgroundsAsync(_rotationCts.Token);
    }

    private async Task RotateBackgroundsAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(BackgroundHelper.Interval);
        try
        {
            while (await timer.WaitForNextTickAsync(ct))
            {
                // Interval is re-read on every tick, so a changed setting applies from the next
                // wait onward without restarting the loop.
                timer.Period = BackgroundHelper.Interval;
                // When Advance reports no change, the layers and the flag stay as they are and no
                // render is requested.
                if (!BackgroundHelper.Advance()) continue;

                // The new image is written to whichever layer is hidden, and then the flag flips
                // to show it. Example: the front is visible with A and Advance yields B; B goes to
                // the back URL, the flag becomes false, and the back layer fades in while A stays
                // loaded on the front.
                if (_frontLayerVisible)
                    _backLayerUrl = BackgroundHelper.CurrentUrl;
                else
                    _frontLayerUrl = BackgroundHelper.CurrentUrl;

                _frontLayerVisible = !_frontLayerVisible;

                // After an await the loop runs outside the renderer's context, so the re-render is
                // dispatched through InvokeAsync.
                await InvokeAsync(StateHasChanged);
            }
        }
        catch (OperationCanceledException)
        {
            // Component disposed — shut down cleanly.
        }
        catch (Exception ex)
        {
            // Any other failure ends rotation for the rest of the component's life, and the last
            // shown image stays on screen.
            Logger.LogWarning(ex, "Background rotation stopped");
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // JS interop has to wait until after rendering, and acting only on the first render keeps
        // a single reference alive.
        if (!firstRender) return;

        _bridgeRef = DotNetObjectReference.Create(BrowserBridge);
        // The JavaScript function registerBrowserBridge receives this reference, through which
        // script can call methods on the injected BrowserBridge.
        await JsRuntime.InvokeVoidAsync("registerBrowserBridge", _bridgeRef);
    }

    private void HandleLocationChanged(object? sender, LocationChangedEventArgs e)
    {
        // Navigation only updates the title; no re-render is requested here.
        RefreshTitle();
    }

    private void HandleStateChanged()
    {
        RefreshTitle();
        StateHasChanged();
    }

    private void RefreshTitle()
    {
        var relativePath = NavigationManager.ToBaseRelativePath(NavigationManager.Uri);
        TitleHelper.Apply(relativePath, null);
    }

    public void Dispose()
    {
        StateHelper.OnStateChanged -= HandleStateChanged;
        NavigationManager.LocationChanged -= HandleLocationChanged;
        // Cancel runs before Dispose on the token source, so the loop's pending wait ends with
        // OperationCanceledException.
        _rotationCts.Cancel();
        _rotationCts.Dispose();
        _bridgeRef?.Dispose();
    }
}
