/*
 * Renders an eight-column tabbed card with three panels. Each panel hands one statistics
 * dictionary from MiniProfile.ProfileStats (Overall, Pmc, Scav) to ProfileStatsPanelComponent,
 * which lays out the values. Tab titles come from LocaleHelper by fixed keys. MiniProfile is
 * dereferenced inside each panel's ChildContent, so a null MiniProfile throws when that panel's
 * content renders, not when the parameter is set.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;
using CydeLia.Core.Helpers;
using CydeLia.Core.ALDEREL;

namespace CydeLia.Launcher.Components.Profiles.Profile;

public class ProfileStatsComponent : ComponentBase
{
    [Inject]
    private LocaleHelper LocaleHelper { get; set; }

    [Parameter]
    public MiniProfile MiniProfile { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudItem>(0);
        // sm 8 takes eight of the twelve grid columns from the small breakpoint up, leaving four
        // free in that row.
        builder.AddComponentParameter(1, "sm", 8);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(item =>
        {
            item.OpenComponent<MudTabs>(3);
            item.AddComponentParameter(4, "Centered", true);
            item.AddComponentParameter(5, "Color", Color.Dark);
            item.AddComponentParameter(6, "Elevation", 2);
            item.AddComponentParameter(7, "Rounded", true);
            item.AddComponentParameter(8, "ApplyEffectsToContainer", true);
            item.AddComponentParameter(9, "PanelClass", "pa-2");
            // Uses the same card classes as the level card, so the tab container and the level
            // panel share one look.
            item.AddComponentParameter(10, "Class", "mud-background-gray border-2 border-solid mud-border-lines-default card-container info-card-height");
            item.AddAttribute(11, "ChildContent", (RenderFragment)(tabs =>
            {
                tabs.OpenComponent<MudTabPanel>(12);
                tabs.AddComponentParameter(13, "Text", LocaleHelper.Get("profile_stats_overall"));
                tabs.AddAttribute(14, "ChildContent", (RenderFragment)(panel =>
                {
                    panel.OpenComponent<ProfileStatsPanelComponent>(15);
                    // The explicit cast gives the static type that the Stats parameter declares;
                    // Blazor matches parameters by name, so "Stats" must stay identical to the
                    // property name in ProfileStatsPanelComponent.
                    panel.AddComponentParameter(16, "Stats", (IReadOnlyDictionary<string, string>)MiniProfile.ProfileStats.Overall);
                    panel.CloseComponent();
                }));
                tabs.CloseComponent();
                // Whitespace text nodes sit between the panels with their own sequence numbers;
                // they only affect spacing in the markup, and they must keep their numbers so the
                // later frames still line up in the diff.
                tabs.AddMarkupContent(17, "\n        ");
                tabs.OpenComponent<MudTabPanel>(18);
                tabs.AddComponentParameter(19, "Text", LocaleHelper.Get("profile_stats_pmc"));
                tabs.AddAttribute(20, "ChildContent", (RenderFragment)(panel =>
                {
                    panel.OpenComponent<ProfileStatsPanelComponent>(21);
                    panel.AddComponentParameter(22, "Stats", (IReadOnlyDictionary<string, string>)MiniProfile.ProfileStats.Pmc);
                    panel.CloseComponent();
                }));
                tabs.CloseComponent();
                tabs.AddMarkupContent(23, "\n        ");
                tabs.OpenComponent<MudTabPanel>(24);
                tabs.AddComponentParameter(25, "Text", LocaleHelper.Get("profile_stats_scav"));
                tabs.AddAttribute(26, "ChildContent", (RenderFragment)(panel =>
                {
                    panel.OpenComponent<ProfileStatsPanelComponent>(27);
                    panel.AddComponentParameter(28, "Stats", (IReadOnlyDictionary<string, string>)MiniProfile.ProfileStats.Scav);
                    panel.CloseComponent();
                }));
                tabs.CloseComponent();
            }));
            item.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
