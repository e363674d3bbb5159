/*
 * Lays out one set of profile statistics as two rows of label/value columns separated by a
 * divider. Each column is a ProfileStatsSubColComponent that takes two localized labels and two
 * values. GetStat looks up the values by fixed keys in the Stats dictionary. The first row holds
 * four columns and the second holds three, so each render reads fourteen keys.
 * ProfileStatsComponent supplies one dictionary per tab.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;
using CydeLia.Core.Helpers;

namespace CydeLia.Launcher.Components.Profiles.Profile;

public class ProfileStatsPanelComponent : ComponentBase
{
    [Inject]
    private LocaleHelper LocaleHelper { get; set; }

    /// <summary>
    /// Must be non-null before rendering: GetStat calls TryGetValue on it directly, so a null
    /// dictionary throws during the first render.
    /// </summary>
    [Parameter]
    public IReadOnlyDictionary<string, string> Stats { get; set; }

    /// <summary>
    /// A missing key renders as an em dash instead of failing, so a dictionary without "KD" still
    /// shows that column with "—" as its value; matching follows the dictionary's own key comparer.
    /// </summary>
    private string GetStat(string key)
    {
        return Stats.TryGetValue(key, out var v) ? v : "—";
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudContainer>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(outer =>
        {
            outer.OpenComponent<MudContainer>(2);
            // flex-row with justify-space-between spreads the sub-columns across the row and puts
            // the free space between them.
            outer.AddComponentParameter(3, "Class", "d-flex flex-row justify-space-between");
            outer.AddAttribute(4, "ChildContent", (RenderFragment)(row =>
            {
                row.OpenComponent<ProfileStatsSubColComponent>(5);
                row.AddComponentParameter(6, "P1", LocaleHelper.Get("profile_stats_raids"));
                // GetStat runs when this row fragment renders, so each value reflects Stats at
                // that moment and not at parameter assignment.
                row.AddComponentParameter(7, "P1Value", GetStat("Raids"));
                row.AddComponentParameter(8, "P2", LocaleHelper.Get("profile_stats_run_through"));
                row.AddComponentParameter(9, "P2Value", GetStat("RunThrough"));
                row.CloseComponent();
                row.AddMarkupContent(10, "\n        ");
                row.OpenComponent<ProfileStatsSubColComponent>(11);
                row.AddComponentParameter(12, "P1", LocaleHelper.Get("profile_stats_survived"));
                row.AddComponentParameter(13, "P1Value", GetStat("Survived"));
                row.AddComponentParameter(14, "P2", LocaleHelper.Get("profile_stats_awol"));
                row.AddComponentParameter(15, "P2Value", GetStat("AWOL"));
                row.CloseComponent();
                row.AddMarkupContent(16, "\n        ");
                row.OpenComponent<ProfileStatsSubColComponent>(17);
                row.AddComponentParameter(18, "P1", LocaleHelper.Get("profile_stats_kia"));
                row.AddComponentParameter(19, "P1Value", GetStat("KIA"));
                row.AddComponentParameter(20, "P2", LocaleHelper.Get("profile_stats_mia"));
                row.AddComponentParameter(21, "P2Value", GetStat("MIA"));
                row.CloseComponent();
                row.AddMarkupContent(22, "\n        ");
                row.OpenComponent<ProfileStatsSubColComponent>(23);
                row.AddComponentParameter(24, "P1", LocaleHelper.Get("profile_stats_kills"));
                row.AddComponentParameter(25, "P1Value", GetStat("Kills"));
                row.AddComponentParameter(26, "P2", LocaleHelper.Get("profile_stats_kd"));
                row.AddComponentParameter(27, "P2Value", GetStat("KD"));
                row.CloseComponent();
            }));
            outer.CloseComponent();
            outer.AddMarkupContent(28, "\n    ");
            outer.OpenComponent<MudDivider>(29);
            // The divider sits between the two rows of columns; my-2 adds vertical margin on both
            // sides of it.
            outer.AddComponentParameter(30, "DividerType", DividerType.Middle);
            outer.AddComponentParameter(31, "Class", "my-2");
            outer.CloseComponent();
            outer.AddMarkupContent(32, "\n    ");
            outer.OpenComponent<MudContainer>(33);
            outer.AddComponentParameter(34, "Class", "d-flex flex-row justify-space-between");
            outer.AddAttribute(35, "ChildContent", (RenderFragment)(row =>
            {
                row.OpenComponent<ProfileStatsSubColComponent>(36);
                row.AddComponentParameter(37, "P1", LocaleHelper.Get("profile_stats_survival_rate"));
                row.AddComponentParameter(38, "P1Value", GetStat("SurvivalRate"));
                row.AddComponentParameter(39, "P2", LocaleHelper.Get("profile_stats_leave_rate"));
                row.AddComponentParameter(40, "P2Value", GetStat("LeaveRate"));
                row.CloseComponent();
                row.AddMarkupContent(41, "\n        ");
                row.OpenComponent<ProfileStatsSubColComponent>(42);
                row.AddComponentParameter(43, "P1", LocaleHelper.Get("profile_stats_average_life_span"));
                row.AddComponentParameter(44, "P1Value", GetStat("AverageLifeSpan"));
                row.AddComponentParameter(45, "P2", LocaleHelper.Get("profile_stats_survivals_row"));
                // Stats keys and locale keys are separate strings with separate naming. Each one
                // must be kept in step with its own source: the dictionary producer for Stats
                // keys, the locale data for locale keys.
                row.AddComponentParameter(46, "P2Value", GetStat("SurvivalsInARow"));
                row.CloseComponent();
                row.AddMarkupContent(47, "\n        ");
                row.OpenComponent<ProfileStatsSubColComponent>(48);
                row.AddComponentParameter(49, "P1", LocaleHelper.Get("profile_stats_online"));
                row.AddComponentParameter(50, "P1Value", GetStat("Online"));
                row.AddComponentParameter(51, "P2", LocaleHelper.Get("profile_stats_account_lifetime"));
                row.AddComponentParameter(52, "P2Value", GetStat("AccountLifetime"));
                row.CloseComponent();
            }));
            outer.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
