/*
 * Shows a trader assort in a modal dialog only while Open is true, rendering either a loading
 * panel or a DatabaseTraderAssortBrowser inside it. The backdrop raises OnClose on click and the
 * dialog stops clicks from bubbling to it, so only clicks outside the dialog close it. The browser
 * appears only once Loading is false and Assort is set; otherwise a spinner, a fixed title and
 * LoadingMessage are shown. Open, Loading and Assort all come from the parent, which must update
 * them, since nothing here changes them.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using CydeLia.Server.Web.Models.Database;

namespace CydeLia.Server.Web.Components.Database;

public class DatabaseTraderAssortModal : ComponentBase
{
    [Parameter] public DatabaseTraderAssort? Assort { get; set; }
    [Parameter] public bool Open { get; set; }
    [Parameter] public bool Loading { get; set; }
    /// <summary>
    /// Fallback text shown under the title when the parent does not set a message.
    /// </summary>
    [Parameter] public string LoadingMessage { get; set; } = "Preparing assort items.";
    [Parameter] public EventCallback OnClose { get; set; }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        if (Open)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "database-assort-modal-backdrop");
            __builder.AddAttribute<MouseEventArgs>(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
            __builder.OpenElement(3, "div");
            __builder.AddAttribute(4, "class", "database-assort-modal");
            __builder.AddAttribute(5, "role", "dialog");
            __builder.AddAttribute(6, "aria-modal", "true");
            global::Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder, 7, "onclick", true);
            // Either condition keeps the spinner up: Loading false with Assort null still shows
            // loading, and Loading true with an earlier Assort still set hides that assort, so the
            // browser never receives a null assort.
            if (Loading || Assort is null)
            {
                __builder.OpenComponent<global::MudBlazor.MudPaper>(8);
                __builder.AddComponentParameter(9, "Elevation", 0);
                __builder.AddComponentParameter(10, "Class", "database-assort-loading alderel-panel pa-6");
                // The panel's content is a nested fragment holding the spinner and a stack of text
                // lines; its builder continues the same sequence numbering as the outer one.
                __builder.AddAttribute(11, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
                {
                    __builder2.OpenComponent<global::MudBlazor.MudProgressCircular>(12);
                    __builder2.AddComponentParameter(13, "Indeterminate", true);
                    __builder2.AddComponentParameter(14, "Size", global::MudBlazor.Size.Large);
                    __builder2.AddComponentParameter(15, "Color", global::MudBlazor.Color.Warning);
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(16, "\n                    ");
                    __builder2.OpenComponent<global::MudBlazor.MudStack>(17);
                    __builder2.AddComponentParameter(18, "Spacing", 1);
                    __builder2.AddComponentParameter(19, "AlignItems", (global::MudBlazor.AlignItems?)global::MudBlazor.AlignItems.Center);
                    __builder2.AddAttribute(20, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) =>
                    {
                        __builder3.OpenComponent<global::MudBlazor.MudText>(21);
                        __builder3.AddComponentParameter(22, "Typo", global::MudBlazor.Typo.h6);
                        __builder3.AddAttribute(23, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) =>
                        {
                            __builder4.AddContent(24, "Loading trader assort");
                        }
                        ));
                        __builder3.CloseComponent();
                        __builder3.AddMarkupContent(25, "\n                        ");
                        __builder3.OpenComponent<global::MudBlazor.MudText>(26);
                        __builder3.AddComponentParameter(27, "Typo", global::MudBlazor.Typo.body2);
                        __builder3.AddComponentParameter(28, "Color", global::MudBlazor.Color.Secondary);
                        __builder3.AddComponentParameter(29, "Align", global::MudBlazor.Align.Center);
                        __builder3.AddAttribute(30, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) =>
                        {
                            // Added as text content, so the message is encoded and shown literally
                            // rather than parsed as markup.
                            __builder4.AddContent(31, LoadingMessage);
                        }
                        ));
                        __builder3.CloseComponent();
                    }
                    ));
                    __builder2.CloseComponent();
                }
                ));
                __builder.CloseComponent();
            }
            else
            {
                // The browser uses sequence numbers distinct from the loading panel's, so
                // switching branches replaces one component with the other instead of reusing it.
                __builder.OpenComponent<global::CydeLia.Server.Web.Components.Database.DatabaseTraderAssortBrowser>(32);
                __builder.AddComponentParameter(33, "Assort", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::CydeLia.Server.Web.Models.Database.DatabaseTraderAssort>(Assort));
                // The browser's own close action reaches the same parent OnClose as a backdrop
                // click.
                __builder.AddComponentParameter(34, "OnClose", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, OnClose)));
                __builder.CloseComponent();
            }

            // These close the dialog and backdrop divs opened above, in reverse order; both
            // branches must leave the builder balanced before this point.
            __builder.CloseElement();
            __builder.CloseElement();
        }
    }
}
