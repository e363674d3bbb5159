/*
 * Renders a profile's prestige tiers and a form for requesting a higher prestige level, building
 * the render tree in code rather than in Razor markup. BuildRenderTree shows the tier table and
 * grant form when tiers exist, and a localized empty message otherwise. The chosen target level
 * and the full-wipe flag live in fields, and OnParametersSet resets them only when a different
 * Details instance arrives, so re-renders with the same object keep the user's choices. The button
 * packs the choices into a ProfilePrestigeGrantRequest and passes it to the parent through
 * OnGrantPrestige; the component performs no grant itself.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using CydeLia.Server.Web.Models.Profiles;
using CydeLia.Server.Web.Services;

namespace CydeLia.Server.Web.Components.Profiles;

public class ProfilePrestigePanel : ComponentBase
{
    /// <summary>
    /// Inline SVG markup handed to MudIcon's Icon parameter in the Achieved column; each row picks
    /// this or NotAchievedIcon from its tier's Achieved flag.
    /// </summary>
    private const string AchievedIcon =
        "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm-2 15-5-5 1.41-1.41L10 14.17l7.59-7.59L19 8l-9 9z\"/>";

    private const string NotAchievedIcon =
        "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm0 18c-4.42 0-8-3.58-8-8s3.58-8 8-8 8 3.58 8 8-3.58 8-8 8z\"/>";

    /// <summary>
    /// SVG markup for the grant button's StartIcon.
    /// </summary>
    private const string GrantPrestigeIcon =
        "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M17,10.43V2H7v8.43c0,0.35,0.18,0.68,0.49,0.86l4.18,2.51l-0.99,2.34l-3.41,0.29l2.59,2.24L9.07,22L12,20.23L14.93,22 l-0.78-3.33l2.59-2.24l-3.41-0.29l-0.99-2.34l4.18-2.51C16.82,11.11,17,10.79,17,10.43z M13,12.23l-1,0.6l-1-0.6V3h2V12.23z\"/></g>";

    /// <summary>
    /// Last Details instance seen by OnParametersSet, compared by reference so form state is reset
    /// only when the parent supplies a new object.
    /// </summary>
    private ProfileDetails? _detailsReference;

    /// <summary>
    /// Read on every render; the component assumes PrestigeInfo and Summary are populated.
    /// </summary>
    [Parameter]
    [EditorRequired]
    public ProfileDetails Details { get; set; } = null!;

    /// <summary>
    /// While true, the grant button stays disabled so a pending request cannot be sent again.
    /// </summary>
    [Parameter]
    public bool IsBusy { get; set; }

    /// <summary>
    /// Receives the grant request; the parent decides what happens with it.
    /// </summary>
    [Parameter]
    public EventCallback<ProfilePrestigeGrantRequest> OnGrantPrestige { get; set; }

    [Inject]
    private WebLocalizationService WebLocalizationService { get; set; } = null!;

    /// <summary>
    /// The initial true is replaced in OnParametersSet on the first parameter set, where it becomes
    /// the inverse of Summary.IsWiped.
    /// </summary>
    private bool _prestigeFullWipe = true;
    /// <summary>
    /// Null means no level is chosen, which keeps the grant button disabled and makes
    /// GrantSelectedPrestige do nothing.
    /// </summary>
    private int? _selectedPrestigeTargetLevel;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Without tiers, neither the table nor the grant form is shown; the empty-state stack
        // below is rendered instead.
        if (Details.PrestigeInfo.Tiers.Count > 0)
        {
            // Sequence numbers are fixed per call site, including inside loops and helpers, so
            // Blazor's diff can match frames between renders.
            builder.OpenComponent<MudPaper>(0);
            builder.AddComponentParameter(1, "Elevation", 0);
            builder.AddComponentParameter(2, "Class", "profiles-edit-panel pa-4");
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(paper =>
            {
                paper.OpenComponent<MudStack>(4);
                paper.AddComponentParameter(5, "Spacing", 3);
                paper.AddAttribute(6, "ChildContent", (RenderFragment)(stack =>
                {
                    BuildTiersTable(stack);

                    stack.OpenComponent<MudDivider>(61);
                    stack.CloseComponent();

                    BuildGrantSection(stack);
                }));
                paper.CloseComponent();
            }));
            builder.CloseComponent();
            // Returning here keeps the empty-state stack out of the tree when tiers exist.
            return;
        }

        builder.OpenComponent<MudStack>(99);
        builder.AddComponentParameter(100, "AlignItems", (AlignItems?)AlignItems.Center);
        builder.AddComponentParameter(101, "Justify", (Justify?)Justify.Center);
        builder.AddComponentParameter(102, "Class", "profiles-empty-details");
        builder.AddAttribute(103, "ChildContent", (RenderFragment)(empty =>
        {
            empty.OpenComponent<MudText>(104);
            empty.AddComponentParameter(105, "Typo", Typo.body2);
            empty.AddComponentParameter(106, "Color", Color.Secondary);
            empty.AddAttribute(107, "ChildContent", (RenderFragment)(text => text.AddContent(108, L("profiles-prestige-no-data"))));
            empty.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void BuildTiersTable(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudTable<ProfilePrestigeEditModel>>(7);
        // The cast matches the table's Items parameter type.
        builder.AddComponentParameter(8, "Items", (IEnumerable<ProfilePrestigeEditModel>)Details.PrestigeInfo.Tiers);
        builder.AddComponentParameter(9, "Dense", true);
        builder.AddComponentParameter(10, "Hover", true);
        builder.AddComponentParameter(11, "Bordered", false);
        builder.AddComponentParameter(12, "Striped", true);
        builder.AddComponentParameter(13, "FixedHeader", true);
        builder.AddComponentParameter(14, "Height", "260px");
        builder.AddComponentParameter(15, "Class", "profiles-prestige-table");
        builder.AddAttribute(16, "HeaderContent", (RenderFragment)(header =>
        {
            header.OpenComponent<MudTh>(17);
            header.AddAttribute(18, "ChildContent", (RenderFragment)(cell => cell.AddContent(19, "Level")));
            header.CloseComponent();

            header.OpenComponent<MudTh>(21);
            header.AddAttribute(22, "ChildContent", (RenderFragment)(cell => cell.AddContent(23, "Achieved")));
            header.CloseComponent();

            header.OpenComponent<MudTh>(25);
            header.AddAttribute(26, "ChildContent", (RenderFragment)(cell => cell.AddContent(27, "Achieved at")));
            header.CloseComponent();
        }));
        // MudTable calls this template once per tier, passing that tier as the row's data.
        builder.AddAttribute(28, "RowTemplate", (RenderFragment<ProfilePrestigeEditModel>)(tier => row =>
        {
            row.OpenComponent<MudTd>(29);
            row.AddComponentParameter(30, "DataLabel", "Level");
            row.AddAttribute(31, "ChildContent", (RenderFragment)(cell =>
            {
                cell.OpenComponent<MudText>(32);
                cell.AddComponentParameter(33, "Typo", Typo.body2);
                cell.AddComponentParameter(34, "Class", "profiles-row-title");
                cell.AddAttribute(35, "ChildContent", (RenderFragment)(text => text.AddContent(36, tier.Label)));
                cell.CloseComponent();

                cell.OpenComponent<MudText>(38);
                cell.AddComponentParameter(39, "Typo", Typo.caption);
                cell.AddComponentParameter(40, "Class", "profiles-mono");
                cell.AddAttribute(41, "ChildContent", (RenderFragment)(text => text.AddContent(42, tier.Id)));
                cell.CloseComponent();
            }));
            row.CloseComponent();

            row.OpenComponent<MudTd>(44);
            row.AddComponentParameter(45, "DataLabel", "Achieved");
            row.AddAttribute(46, "ChildContent", (RenderFragment)(cell =>
            {
                cell.OpenComponent<MudIcon>(47);
                cell.AddComponentParameter(48, "Icon", tier.Achieved ? AchievedIcon : NotAchievedIcon);
                cell.AddComponentParameter(49, "Color", tier.Achieved ? Color.Success : Color.Secondary);
                cell.AddComponentParameter(50, "Size", Size.Small);
                cell.CloseComponent();
            }));
            row.CloseComponent();

            row.OpenComponent<MudTd>(52);
            row.AddComponentParameter(53, "DataLabel", "Achieved at");
            row.AddAttribute(54, "ChildContent", (RenderFragment)(cell =>
            {
                cell.OpenComponent<MudText>(55);
                cell.AddComponentParameter(56, "Typo", Typo.caption);
                cell.AddComponentParameter(57, "Class", "profiles-mono");
                // Zero or negative timestamps appear as "n/a"; see FormatUnixTimestamp.
                cell.AddAttribute(58, "ChildContent", (RenderFragment)(text => text.AddContent(59, FormatUnixTimestamp(tier.AchievedAt))));
                cell.CloseComponent();
            }));
            row.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void BuildGrantSection(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(63);
        builder.AddComponentParameter(64, "Spacing", 1);
        builder.AddAttribute(65, "ChildContent", (RenderFragment)(section =>
        {
            section.OpenComponent<MudText>(66);
            section.AddComponentParameter(67, "Typo", Typo.subtitle2);
            section.AddAttribute(68, "ChildContent", (RenderFragment)(text => text.AddContent(69, L("profiles-add-prestige"))));
            section.CloseComponent();

            section.OpenElement(71, "div");
            section.AddAttribute(72, "class", "profiles-edit-grid");
            section.OpenComponent<MudSelect<int?>>(73);
            section.AddComponentParameter(74, "Label", "Target prestige level");
            section.AddComponentParameter(75, "Variant", Variant.Outlined);
            section.AddComponentParameter(76, "Dense", true);
            section.AddComponentParameter(77, "Value", _selectedPrestigeTargetLevel);
            // Creating the callback with this as receiver makes the component re-render after a
            // selection, so the button's Disabled state is recomputed.
            section.AddComponentParameter(78, "ValueChanged", EventCallback.Factory.Create<int?>(this, value =>
            {
                _selectedPrestigeTargetLevel = value;
            }));
            section.AddAttribute(79, "ChildContent", (RenderFragment)(options =>
            {
                // The option list is recomputed on every render from the current and maximum
                // levels, so it follows new Details without extra state.
                foreach (var level in GetAvailablePrestigeLevels())
                {
                    options.OpenComponent<MudSelectItem<int?>>(80);
                    options.AddComponentParameter(81, "Value", (int?)level);
                    options.AddAttribute(82, "ChildContent", (RenderFragment)(text =>
                    {
                        text.AddContent(83, "Prestige ");
                        text.AddContent(84, level);
                    }));
                    options.CloseComponent();
                }
            }));
            section.CloseComponent();
            section.CloseElement();

            // The wipe option is hidden for a profile already marked wiped; GrantSelectedPrestige
            // also forces the flag off in that case, so a stale true value cannot leak into the
            // request.
            if (!Details.Summary.IsWiped)
            {
                section.OpenComponent<MudCheckBox<bool>>(85);
                section.AddComponentParameter(86, "Color", Color.Warning);
                section.AddComponentParameter(87, "Value", _prestigeFullWipe);
                section.AddComponentParameter(88, "ValueChanged", EventCallback.Factory.Create<bool>(this, value =>
                {
                    _prestigeFullWipe = value;
                }));
                section.AddComponentParameter(89, "Label", L("profiles-prestige-full-wipe-label"));
                section.CloseComponent();
            }

            section.OpenComponent<MudButton>(90);
            section.AddComponentParameter(91, "Variant", Variant.Filled);
            section.AddComponentParameter(92, "Color", Color.Warning);
            section.AddComponentParameter(93, "Class", "profiles-primary-button");
            section.AddComponentParameter(94, "StartIcon", GrantPrestigeIcon);
            // Enabled only when not busy and a level is selected.
            section.AddComponentParameter(95, "Disabled", IsBusy || !_selectedPrestigeTargetLevel.HasValue);
            section.AddComponentParameter(96, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, GrantSelectedPrestige));
            section.AddAttribute(97, "ChildContent", (RenderFragment)(text => text.AddContent(98, L("profiles-add-prestige"))));
            section.CloseComponent();
        }));
        builder.CloseComponent();
    }

    protected override void OnParametersSet()
    {
        // The same instance means the parent only re-rendered; keep what the user selected.
        if (ReferenceEquals(_detailsReference, Details))
        {
            return;
        }

        _detailsReference = Details;
        _selectedPrestigeTargetLevel = null;
        // A new profile starts with no level and with full wipe on unless the profile is already
        // wiped.
        _prestigeFullWipe = !Details.Summary.IsWiped;
    }

    private List<int> GetAvailablePrestigeLevels()
    {
        // The levels offered are those above the current level up to the maximum. Example:
        // CurrentLevel 2 and MaxLevel 5 give Range(3, 3), which is 3, 4, 5. When MaxLevel is at or
        // below CurrentLevel, Math.Max clamps the count to 0 and the list is empty, so the select
        // has no options.
        return Enumerable.Range(Details.PrestigeInfo.CurrentLevel + 1, Math.Max(0, Details.PrestigeInfo.MaxLevel - Details.PrestigeInfo.CurrentLevel)).ToList();
    }

    private Task GrantSelectedPrestige()
    {
        // Guards a click that arrives without a selection, since the button's disabled state is
        // only what was last rendered.
        if (!_selectedPrestigeTargetLevel.HasValue)
        {
            return Task.CompletedTask;
        }

        // Full wipe is requested only when the box is ticked and the profile is not already wiped.
        var fullWipe = _prestigeFullWipe && !Details.Summary.IsWiped;

        // The selected level and wipe choice are not cleared here; they reset only when a new
        // Details instance arrives.
        return OnGrantPrestige.InvokeAsync(new ProfilePrestigeGrantRequest(Details.Summary.Id, _selectedPrestigeTargetLevel.Value, fullWipe));
    }

    private string L(string key)
    {
        // Every visible localized string in this component goes through this helper.
        return WebLocalizationService.GetText(key, null);
    }

    private static string FormatUnixTimestamp(double value)
    {
        // Zero or negative values are treated as "never achieved".
        if (value <= 0d)
        {
            return "n/a";
        }

        try
        {
            // The seconds are rounded to the nearest whole second (Math.Round's default rounds
            // halves to even, so 2.5 becomes 2) and converted to the time zone of the process
            // rendering the component.
            var timestamp = DateTimeOffset.FromUnixTimeSeconds((long)Math.Round(value)).ToLocalTime();
            // Produces, for example, 2021-03-04 05:06:07 with the local UTC offset appended, such
            // as +01:00.
            return timestamp.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.CurrentCulture);
        }
        catch (ArgumentOutOfRangeException)
        {
            // FromUnixTimeSeconds throws for seconds beyond DateTimeOffset's range; such values
            // are shown as the raw number without decimals.
            return value.ToString("0", CultureInfo.CurrentCulture);
        }
    }
}
