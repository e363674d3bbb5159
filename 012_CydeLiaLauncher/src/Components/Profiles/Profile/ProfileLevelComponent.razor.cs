/*
 * Renders a profile level card: a full-width grid item with a paper panel. The panel holds a
 * header row of three localized label texts and a linear progress bar below it. The three
 * parameters are read only while rendering, so each parent render that passes new values redraws
 * both the texts and the bar. The nested RenderFragment lambdas run when each MudBlazor child
 * renders its ChildContent, not when BuildRenderTree returns.
 */
namespace CydeLia.Launcher.Components.Profiles.Profile;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;
using CydeLia.Core.Helpers;

public class ProfileLevelComponent : ComponentBase
{
    /// <summary>
    /// Set by dependency injection before the first render; every label in the header is built from
    /// LocaleHelper.Get with a fixed key.
    /// </summary>
    [Inject]
    private LocaleHelper LocaleHelper { get; set; }

    /// <summary>
    ///     Gets or sets the current level of the user's profile.
    /// </summary>
    [Parameter]
    public int CurrentLevel { get; set; }

    /// <summary>
    ///     Gets or sets the profile's current accumulated experience points.
    /// </summary>
    [Parameter]
    public long CurrentExp { get; set; }

    /// <summary>
    ///     Gets or sets the profile's required experience points.
    /// </summary>
    [Parameter]
    public long NeededExp { get; set; }

    /// <summary>
    /// Sequence numbers are fixed literals that rise through the method so Blazor's diff can match
    /// each frame to the same frame of the previous render; computing or reusing them would make
    /// the renderer mismatch or rebuild nodes.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudItem>(0);
        // sm 12 spans all twelve grid columns from the small breakpoint up.
        builder.AddComponentParameter(1, "sm", 12);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(item =>
        {
            item.OpenComponent<MudPaper>(3);
            item.AddComponentParameter(4, "Elevation", 2);
            item.AddComponentParameter(5, "Class", "pa-4 d-flex flex-column flex-none gap-2 mud-background-gray border-2 border-solid mud-border-lines-default card-container info-card-height");
            item.AddAttribute(6, "ChildContent", (RenderFragment)(paper =>
            {
                paper.OpenComponent<MudContainer>(7);
                paper.AddComponentParameter(8, "Class", "d-flex justify-space-between");
                paper.AddAttribute(9, "ChildContent", (RenderFragment)(header =>
                {
                    header.OpenComponent<MudText>(10);
                    header.AddAttribute(11, "ChildContent", (RenderFragment)(text =>
                    {
                        text.AddContent(12, LocaleHelper.Get("profile_level"));
                        text.AddContent(13, ": ");
                        text.AddContent(14, CurrentLevel);
                    }));
                    header.CloseComponent();
                    header.AddMarkupContent(15, "\n            ");
                    header.OpenComponent<MudText>(16);
                    header.AddAttribute(17, "ChildContent", (RenderFragment)(text =>
                    {
                        text.AddContent(18, LocaleHelper.Get("profile_needed_exp"));
                        text.AddContent(19, ": ");
                        // Shows the raw NeededExp count, not the amount still to earn; with
                        // CurrentExp 1200 and NeededExp 2000 this label reads 2000.
                        text.AddContent(20, NeededExp);
                    }));
                    header.CloseComponent();
                    header.AddMarkupContent(21, "\n            ");
                    header.OpenComponent<MudText>(22);
                    header.AddAttribute(23, "ChildContent", (RenderFragment)(text =>
                    {
                        text.AddContent(24, LocaleHelper.Get("profile_next_level"));
                        text.AddContent(25, ": ");
                        // Derived here rather than passed in, so the next-level label is always
                        // CurrentLevel plus one, e.g. 7 for level 6.
                        text.AddContent(26, CurrentLevel + 1);
                    }));
                    header.CloseComponent();
                }));
                paper.CloseComponent();
                paper.AddMarkupContent(27, "\n        ");
                paper.OpenComponent<MudProgressLinear>(28);
                paper.AddComponentParameter(29, "Rounded", true);
                paper.AddComponentParameter(30, "Color", Color.Default);
                paper.AddComponentParameter(31, "Size", Size.Large);
                // MudProgressLinear takes doubles, so the long experience counts are converted;
                // the fill is CurrentExp within the 0..NeededExp range, so 1200 of 2000 fills 60
                // percent.
                paper.AddComponentParameter(32, "Value", (double)CurrentExp);
                paper.AddComponentParameter(33, "Min", 0d);
                paper.AddComponentParameter(34, "Max", (double)NeededExp);
                paper.CloseComponent();
            }));
            item.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
