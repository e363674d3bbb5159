/*
 * Shows a status overlay while the database browser loads or after loading fails. It renders only
 * when Visible is true or Error holds non-whitespace text, and emits nothing otherwise. With no
 * error it shows an indeterminate spinner with LoadingTitle and LoadingMessage. With an error it
 * swaps in an error icon, ErrorTitle and the error text itself. Title, Message and the render
 * branch all use the same whitespace test on Error, so the icon, heading and body always agree on
 * which state is shown.
 */
using MudBlazor;

namespace CydeLia.Server.Web.Components.Database;

public class DatabaseLoadingOverlay : Microsoft.AspNetCore.Components.ComponentBase
{
    /// <summary>
    /// Gets or sets whether the overlay is visible.
    /// </summary>
    [Microsoft.AspNetCore.Components.Parameter]
    public bool Visible { get; set; }

    /// <summary>
    /// Gets or sets an optional error message shown instead of the spinner.
    /// </summary>
    [Microsoft.AspNetCore.Components.Parameter]
    public string? Error { get; set; }

    /// <summary>
    /// Gets or sets the title shown while loading.
    /// </summary>
    [Microsoft.AspNetCore.Components.Parameter]
    public string LoadingTitle { get; set; } = "Loading database browser";

    /// <summary>
    /// Gets or sets the message shown while loading.
    /// </summary>
    [Microsoft.AspNetCore.Components.Parameter]
    public string LoadingMessage { get; set; } = "Preparing tables.";

    /// <summary>
    /// Gets or sets the title shown when loading fails.
    /// </summary>
    [Microsoft.AspNetCore.Components.Parameter]
    public string ErrorTitle { get; set; } = "Database browser failed to load";

    /// <summary>
    /// Gets the title to display for the current state.
    /// </summary>
    private string Title
    {
        get
        {
            // Whitespace-only text such as "  " counts as no error, so LoadingTitle is used.
            return string.IsNullOrWhiteSpace(Error) ? LoadingTitle : ErrorTitle;
        }
    }

    /// <summary>
    /// Gets the message to display for the current state.
    /// </summary>
    private string Message
    {
        get
        {
            // Reached only after the whitespace test, so the caller's error text is shown verbatim
            // as the body and a null Error never gets here.
            return string.IsNullOrWhiteSpace(Error) ? LoadingMessage : Error;
        }
    }
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // An error keeps the overlay up even when Visible is false. For example, Visible=false
        // with Error="timeout" still renders the panel with ErrorTitle and "timeout". Visible=true
        // with Error=null renders the spinner with the loading texts.
        if (Visible || !string.IsNullOrWhiteSpace(Error))
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "database-loading-overlay");
            // Together, role status and polite aria-live let screen readers announce changes to
            // the title and message without interrupting the user.
            __builder.AddAttribute(2, "role", "status");
            __builder.AddAttribute(3, "aria-live", "polite");
            __builder.OpenComponent<MudBlazor.MudPaper>(4);
            // Elevation 0 gives the panel no shadow, so its appearance comes from the CSS classes
            // passed next.
            __builder.AddComponentParameter(5, "Elevation", (object)(0));
            __builder.AddComponentParameter(6, "Class", (object)("database-loading-panel alderel-panel pa-6"));
            __builder.AddAttribute(7, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
            {
                // This is the same test Title and Message apply, so the spinner appears exactly
                // when the loading texts do.
                if (string.IsNullOrWhiteSpace(Error))
                {
                    __builder2.OpenComponent<MudBlazor.MudProgressCircular>(8);
                    // Indeterminate mode animates without a percentage, which fits because the
                    // component has no progress value to show.
                    __builder2.AddComponentParameter(9, "Indeterminate", (object)(true));
                    __builder2.AddComponentParameter(10, "Size", (object)(MudBlazor.Size.Large));
                    __builder2.AddComponentParameter(11, "Color", (object)(MudBlazor.Color.Warning));
                    __builder2.CloseComponent();
                }
                else
                {
                    __builder2.OpenComponent<MudBlazor.MudIcon>(12);
                    // MudIcon's Icon parameter takes raw SVG markup, which it places inside its
                    // own svg element.
                    __builder2.AddComponentParameter(13, "Icon", (object)("<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M11 15h2v2h-2zm0-8h2v6h-2zm.99-5C6.47 2 2 6.48 2 12s4.47 10 9.99 10C17.52 22 22 17.52 22 12S17.52 2 11.99 2zM12 20c-4.42 0-8-3.58-8-8s3.58-8 8-8 8 3.58 8 8-3.58 8-8 8z\"/>"));
                    __builder2.AddComponentParameter(14, "Size", (object)(MudBlazor.Size.Large));
                    __builder2.AddComponentParameter(15, "Color", (object)(MudBlazor.Color.Error));
                    __builder2.CloseComponent();
                }
                __builder2.OpenComponent<MudBlazor.MudStack>(16);
                __builder2.AddComponentParameter(17, "Spacing", (object)(1));
                // The cast matches the parameter's nullable AlignItems type. Centre alignment
                // keeps the title and message centred beneath the icon.
                __builder2.AddComponentParameter(18, "AlignItems", (object)((MudBlazor.AlignItems?)MudBlazor.AlignItems.Center));
                __builder2.AddAttribute(19, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) =>
                {
                    __builder3.OpenComponent<MudBlazor.MudText>(20);
                    __builder3.AddComponentParameter(21, "Typo", (object)(MudBlazor.Typo.h6));
                    __builder3.AddAttribute(22, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) =>
                    {
                        // Title switches between LoadingTitle and ErrorTitle based on Error, so
                        // this heading follows the same branch as the icon above.
                        __builder4.AddContent(23, Title);
                    }
                    ));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(24, "\n                ");
                    __builder3.OpenComponent<MudBlazor.MudText>(25);
                    __builder3.AddComponentParameter(26, "Typo", (object)(MudBlazor.Typo.body2));
                    __builder3.AddComponentParameter(27, "Color", (object)(MudBlazor.Color.Secondary));
                    __builder3.AddComponentParameter(28, "Align", (object)(MudBlazor.Align.Center));
                    __builder3.AddAttribute(29, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) =>
                    {
                        __builder4.AddContent(30, Message);
                    }
                    ));
                    __builder3.CloseComponent();
                }
                ));
                __builder2.CloseComponent();
            }
            ));
            __builder.CloseComponent();
            __builder.CloseElement();
        }
    }
}
