/*
 * Renders one clickable information card: a MudBlazor grid item holds a link, and the link's whole
 * body is a card, so a click anywhere on the card follows Link. The card header shows a localized
 * name label and the Name value. The card content shows a localized description label and the
 * Description value. BuildRenderTree builds the markup by hand, passing each nested level as a
 * RenderFragment lambda that receives its own builder.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using CydeLia.Core.Helpers;
using MudBlazor;

namespace CydeLia.Launcher.Components.Info;

public class InfoCardComponent : ComponentBase
{
    [Parameter] public string Name { get; set; } = "";
    [Parameter] public string Description { get; set; } = "";
    [Parameter] public string Link { get; set; } = "";
    /// <summary>
    /// Resolved by dependency injection before the first render. The labels are looked up through
    /// it on every render, so they follow whatever LocaleHelper.Get returns at that time.
    /// </summary>
    [Inject] private LocaleHelper LocaleHelper { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are literals running from 0 to 39 across the outer builder and every
        // nested fragment, which lets the Blazor diff match frames between renders. A new frame
        // needs a new unused number rather than a renumbering.
        builder.OpenComponent<MudItem>(0);
        // MudBlazor's grid has 12 columns, so sm of 4 makes the card take a third of the row from
        // the small breakpoint upward.
        builder.AddComponentParameter(1, "sm", 4);
        builder.AddComponentParameter(2, "Class", "setting-on-hover");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(item =>
        {
            item.OpenComponent<MudLink>(4);
            item.AddComponentParameter(5, "Color", Color.Default);
            item.AddComponentParameter(6, "Underline", Underline.Hover);
            // Link defaults to an empty string, so a card created without it still renders a link
            // with an empty Href.
            item.AddComponentParameter(7, "Href", Link);
            item.AddAttribute(8, "ChildContent", (RenderFragment)(link =>
            {
                link.OpenComponent<MudCard>(9);
                link.AddComponentParameter(10, "Class", "info-card-height cursor-pointer mud-background-gray border-2 border-solid mud-border-lines-default");
                link.AddAttribute(11, "ChildContent", (RenderFragment)(card =>
                {
                    card.OpenComponent<MudCardHeader>(12);
                    card.AddAttribute(13, "CardHeaderContent", (RenderFragment)(header =>
                    {
                        header.OpenComponent<MudText>(14);
                        header.AddComponentParameter(15, "Class", "mb-n4 no-pointers no-select");
                        header.AddComponentParameter(16, "Typo", Typo.button);
                        header.AddAttribute(17, "ChildContent", (RenderFragment)(label =>
                        {
                            // The localized value and the colon are added as two separate content
                            // frames, so a lookup returning Title renders as Title:.
                            label.AddContent(18, LocaleHelper.Get("info_card_name"));
                            label.AddContent(19, ":");
                        }));
                        header.CloseComponent();
                        // This whitespace-only markup keeps the same spacing between the two text
                        // blocks that the equivalent Razor markup would have produced.
                        header.AddMarkupContent(20, "\n                    ");
                        header.OpenComponent<MudText>(21);
                        header.AddComponentParameter(22, "Typo", Typo.body1);
                        header.AddAttribute(23, "ChildContent", (RenderFragment)(value => value.AddContent(24, Name)));
                        header.CloseComponent();
                    }));
                    card.CloseComponent();
                    card.AddMarkupContent(25, "\n            ");
                    card.OpenComponent<MudCardContent>(26);
                    card.AddComponentParameter(27, "Class", "pt-2");
                    card.AddAttribute(28, "ChildContent", (RenderFragment)(body =>
                    {
                        body.OpenComponent<MudText>(29);
                        body.AddComponentParameter(30, "Class", "mb-n3 no-pointers no-select");
                        body.AddComponentParameter(31, "Typo", Typo.button);
                        body.AddAttribute(32, "ChildContent", (RenderFragment)(label =>
                        {
                            label.AddContent(33, LocaleHelper.Get("info_card_desc"));
                            label.AddContent(34, ":");
                        }));
                        body.CloseComponent();
                        body.AddMarkupContent(35, "\n                ");
                        body.OpenComponent<MudText>(36);
                        body.AddComponentParameter(37, "Typo", Typo.body2);
                        body.AddAttribute(38, "ChildContent", (RenderFragment)(value => value.AddContent(39, Description)));
                        body.CloseComponent();
                    }));
                    card.CloseComponent();
                }));
                link.CloseComponent();
            }));
            item.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
