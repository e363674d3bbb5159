/*
 * Renders the details pane for one selected profile as a hand-built MudBlazor render tree. The
 * pane has a heading with chips, a read-only info tab with detail sections and a property table,
 * an edit tab, and a prestige tab. The parent supplies Details, IsBusy and three callbacks. When a
 * different Details object arrives, OnParametersSet takes a Clone of its EditModel into
 * _editModel, and each input in the edit tab writes into that working model through small setter
 * methods that clamp values and keep related values in step. Nothing is submitted until Save
 * invokes OnSaveEdit with another Clone, and prestige grants are handed to ProfilePrestigePanel
 * through OnGrantPrestige.
 */
#pragma warning disable CS8765 // Nullability of types of parameter doesn't match overridden member (possibly because of nullability attributes).
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using CydeLia.Server.Core.Helpers.Profile;
using CydeLia.Server.Core.Models.Enums;
using CydeLia.Server.Core.Models.Alderel.Tables;
using CydeLia.Server.Web.Components.Shared;
using CydeLia.Server.Web.Models.Database;
using CydeLia.Server.Web.Models.Profiles;
using CydeLia.Server.Web.Services;
using System.Globalization;

namespace CydeLia.Server.Web.Components.Profiles;

/// <summary>
/// The tree is built in C# instead of Razor markup, so each frame's sequence number is a literal
/// constant; they must stay unique and in source order within each fragment so the renderer can
/// diff successive renders correctly.
/// </summary>
public class ProfileRecordDetails : ComponentBase
{
    /// <summary>
    /// Upper bound for a skill's Level in SetSkillLevel and the Max of the level field; a skill at
    /// this level has its progress forced to 0 and its progress field disabled. Being internal,
    /// other code in the assembly can read it as well.
    /// </summary>
    internal const int MaxSkillLevel = 51;

    /// <summary>
    /// Icon markup passed as a string to MudIcon in the empty state and to the Profile info tab
    /// header.
    /// </summary>
    private const string ProfileIcon =
        """<g><path d="M0,0h24v24H0V0z" fill="none"/></g><g><g><circle cx="10" cy="8" r="4"/><path d="M10.67,13.02C10.45,13.01,10.23,13,10,13c-2.42,0-4.68,0.67-6.61,1.82C2.51,15.34,2,16.32,2,17.35V20h9.26 C10.47,18.87,10,17.49,10,16C10,14.93,10.25,13.93,10.67,13.02z"/><path d="M20.75,16c0-0.22-0.03-0.42-0.06-0.63l1.14-1.01l-1-1.73l-1.45,0.49c-0.32-0.27-0.68-0.48-1.08-0.63L18,11h-2l-0.3,1.49 c-0.4,0.15-0.76,0.36-1.08,0.63l-1.45-0.49l-1,1.73l1.14,1.01c-0.03,0.21-0.06,0.41-0.06,0.63s0.03,0.42,0.06,0.63l-1.14,1.01 l1,1.73l1.45-0.49c0.32,0.27,0.68,0.48,1.08,0.63L16,21h2l0.3-1.49c0.4-0.15,0.76-0.36,1.08-0.63l1.45,0.49l1-1.73l-1.14-1.01 C20.72,16.42,20.75,16.22,20.75,16z M17,18c-1.1,0-2-0.9-2-2s0.9-2,2-2s2,0.9,2,2S18.1,18,17,18z"/></g></g>""";

    /// <summary>
    /// The profile to show; null switches the whole pane to the empty state. Only a new reference,
    /// not a change inside the same object, makes OnParametersSet rebuild the edit model.
    /// </summary>
    [Parameter]
    public ProfileDetails? Details { get; set; }

    /// <summary>
    /// While true, the reset and save buttons are disabled, and the flag is passed down to
    /// ProfilePrestigePanel.
    /// </summary>
    [Parameter]
    public bool IsBusy { get; set; }

    /// <summary>
    /// Receives the result of Clone on the working edit model when "Save edits" is clicked; this
    /// component never applies the edits itself.
    /// </summary>
    [Parameter]
    public EventCallback<ProfileEditModel> OnSaveEdit { get; set; }

    /// <summary>
    /// Forwarded to ProfilePrestigePanel, which is the component that raises it.
    /// </summary>
    [Parameter]
    public EventCallback<ProfilePrestigeGrantRequest> OnGrantPrestige { get; set; }

    /// <summary>
    /// The close button in the heading is rendered only when the parent has bound this callback
    /// (HasDelegate).
    /// </summary>
    [Parameter]
    public EventCallback OnClose { get; set; }

    /// <summary>
    /// Id picked in the "Add missing quest" select; empty or whitespace means nothing is picked and
    /// keeps the Add button disabled. Cleared after a quest is added and whenever a new Details
    /// object arrives.
    /// </summary>
    private string _selectedMissingQuestId = string.Empty;
    /// <summary>
    /// The Details instance seen by the last OnParametersSet, compared by reference so that parent
    /// re-renders passing the same object do not throw away unsaved edits.
    /// </summary>
    private ProfileDetails? _detailsReference;
    /// <summary>
    /// Working model that the edit tab binds to and mutates; null when Details is null, and then
    /// the edit tab renders nothing.
    /// </summary>
    private ProfileEditModel? _editModel;
    /// <summary>
    /// Whether the raw JSON block under the property table is shown; reset to false for each new
    /// Details object.
    /// </summary>
    private bool _showRawJson;

    [Inject]
    private WebLocalizationService WebLocalizationService { get; set; } = null!;

    [Inject]
    private ProfileHelper ProfileHelper { get; set; } = null!;

    /// <summary>
    /// Read only to derive MaxCharacterLevel.
    /// </summary>
    [Inject]
    private GlobalTable GlobalTable { get; set; } = null!;

    /// <summary>
    /// Highest selectable character level, taken as the length of the experience table: with a
    /// 70-entry table, levels 1 through 70 are allowed. Used as Max on both level fields and as the
    /// clamp bound in SetCharacterLevel.
    /// </summary>
    private int MaxCharacterLevel => GlobalTable.Configuration.Exp.Level.ExperienceTable.Length;

    /// <summary>
    /// Icon for the raw JSON toggle button; it switches together with RawJsonToggleLabel whenever
    /// _showRawJson flips.
    /// </summary>
    private string RawJsonToggleIcon => _showRawJson
        ? """<path d="M0 0h24v24H0z" fill="none"/><path d="M12 8l-6 6 1.41 1.41L12 10.83l4.59 4.58L18 14z"/>"""
        : """<path d="M0 0h24v24H0V0z" fill="none"/><path d="M9.4 16.6L4.8 12l4.6-4.6L8 6l-6 6 6 6 1.4-1.4zm5.2 0l4.6-4.6-4.6-4.6L16 6l6 6-6 6-1.4-1.4z"/>""";

    private string RawJsonToggleLabel => _showRawJson ? "Hide raw profile JSON" : "Show raw profile JSON";

    /// <summary>
    /// Looks up localized text by key through WebLocalizationService; only the two wiped-profile
    /// tab tooltips use it, and all other captions are literal strings.
    /// </summary>
    private string L(string key)
    {
        return WebLocalizationService.GetText(key);
    }

    /// <summary>
    /// Root of the tree: a flat MudPaper whose content is either the empty state, when Details is
    /// null, or a MudStack holding RenderDetails.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Elevation", 0);
        builder.AddComponentParameter(2, "Class", "profiles-details alderel-panel pa-5");
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(content =>
        {
            // The other render methods assert Details with !, so this branch is what keeps them
            // from running while no profile is selected.
            if (Details is null)
            {
                RenderEmptyState(content);
                return;
            }

            content.OpenComponent<MudStack>(25);
            content.AddComponentParameter(26, "Spacing", 3);
            content.AddComponentParameter(27, "ChildContent", (RenderFragment)RenderDetails);
            content.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Wraps a single text or value node in a RenderFragment so it can be passed as ChildContent.
    /// Both sequence and value are captured as parameters, so the value is the one passed at the
    /// time of the call, not read again when the fragment runs.
    /// </summary>
    private static RenderFragment TextContent(int sequence, object? value)
    {
        return builder => builder.AddContent(sequence, value);
    }

    /// <summary>
    /// Builds a header row with one MudTh per argument, in order. A null entry still emits an empty
    /// MudTh so that the header count stays aligned with the row template's MudTd cells, as in the
    /// unlabeled button columns of the quest and trader tables. The same sequence numbers repeat
    /// for every header, as loop bodies in a render tree require.
    /// </summary>
    private static RenderFragment TableHeaders(params string?[] headers)
    {
        return builder =>
        {
            foreach (var header in headers)
            {
                builder.OpenComponent<MudTh>(0);
                if (header is not null)
                {
                    builder.AddComponentParameter(1, "ChildContent", TextContent(2, header));
                }

                builder.CloseComponent();
            }
        };
    }

    /// <summary>
    /// Two-line cell shared by the skill, hideout, quest and trader rows: the label as body text,
    /// with the identifier below it in monospace caption text.
    /// </summary>
    private static void RenderRowTitle(RenderTreeBuilder builder, object? label, object? id)
    {
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", Typo.body2);
        builder.AddComponentParameter(2, "Class", "profiles-row-title");
        builder.AddComponentParameter(3, "ChildContent", TextContent(4, label));
        builder.CloseComponent();

        builder.OpenComponent<MudText>(5);
        builder.AddComponentParameter(6, "Typo", Typo.caption);
        builder.AddComponentParameter(7, "Class", "profiles-mono");
        builder.AddComponentParameter(8, "ChildContent", TextContent(9, id));
        builder.CloseComponent();
    }

    /// <summary>
    /// Placeholder shown when no profile is selected: an icon, a heading and a hint to pick a row.
    /// It is static because it reads no component state.
    /// </summary>
    private static void RenderEmptyState(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(4);
        builder.AddComponentParameter(5, "AlignItems", AlignItems.Center);
        builder.AddComponentParameter(6, "Justify", Justify.Center);
        builder.AddComponentParameter(7, "Class", "profiles-empty-details");
        builder.AddComponentParameter(8, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudIcon>(9);
            content.AddComponentParameter(10, "Icon", ProfileIcon);
            content.AddComponentParameter(11, "Size", Size.Large);
            content.AddComponentParameter(12, "Color", Color.Secondary);
            content.CloseComponent();

            content.OpenComponent<MudText>(14);
            content.AddComponentParameter(15, "Typo", Typo.h6);
            content.AddComponentParameter(16, "ChildContent", TextContent(17, "No profile selected"));
            content.CloseComponent();

            content.OpenComponent<MudText>(19);
            content.AddComponentParameter(20, "Typo", Typo.body2);
            content.AddComponentParameter(21, "Color", Color.Secondary);
            content.AddComponentParameter(22, "Align", Align.Center);
            content.AddComponentParameter(23, "ChildContent", TextContent(24,
                "Pick a profile from the table to view identifiers, character data, and profile properties."));
            content.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds the populated pane in three stacked parts: a heading with username, id and an
    /// optional close button; a chip row for status, edition and side; and the three tabs.
    /// </summary>
    private void RenderDetails(RenderTreeBuilder builder)
    {
        // Asserted non-null because BuildRenderTree only reaches this fragment after its null
        // check.
        var details = Details!;

        builder.OpenComponent<MudStack>(28);
        builder.AddComponentParameter(29, "Row", true);
        builder.AddComponentParameter(30, "AlignItems", AlignItems.Start);
        builder.AddComponentParameter(31, "Justify", Justify.SpaceBetween);
        builder.AddComponentParameter(32, "Class", "profiles-details-heading");
        builder.AddComponentParameter(33, "ChildContent", (RenderFragment)(heading =>
        {
            heading.OpenComponent<MudStack>(34);
            heading.AddComponentParameter(35, "Spacing", 1);
            heading.AddComponentParameter(36, "ChildContent", (RenderFragment)(title =>
            {
                title.OpenComponent<MudText>(37);
                title.AddComponentParameter(38, "Typo", Typo.h5);
                title.AddComponentParameter(39, "ChildContent", TextContent(40, details.Summary.Username));
                title.CloseComponent();

                title.OpenComponent<MudText>(42);
                title.AddComponentParameter(43, "Typo", Typo.caption);
                title.AddComponentParameter(44, "Class", "profiles-mono");
                title.AddComponentParameter(45, "ChildContent", TextContent(46, details.Summary.Id));
                title.CloseComponent();
            }));
            heading.CloseComponent();

            if (OnClose.HasDelegate)
            {
                heading.OpenComponent<MudIconButton>(47);
                heading.AddComponentParameter(48, "Icon",
                    """<path d="M0 0h24v24H0z" fill="none"/><path d="M19 6.41L17.59 5 12 10.59 6.41 5 5 6.41 10.59 12 5 17.59 6.41 19 12 13.41 17.59 19 19 17.59 13.41 12z"/>""");
                heading.AddComponentParameter(49, "Color", Color.Secondary);
                heading.AddComponentParameter(50, "Size", Size.Small);
                // Wraps the parent's OnClose so that a click on the button invokes it with this
                // component as the event receiver.
                heading.AddComponentParameter(51, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
                heading.AddAttribute(52, "aria-label", "Close details");
                heading.CloseComponent();
            }
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudStack>(54);
        builder.AddComponentParameter(55, "Row", true);
        builder.AddComponentParameter(56, "Spacing", 1);
        builder.AddComponentParameter(57, "Class", "profiles-chip-row");
        builder.AddComponentParameter(58, "ChildContent", (RenderFragment)(chips =>
        {
            chips.OpenComponent<MudChip<string>>(59);
            chips.AddComponentParameter(60, "Size", Size.Small);
            // Chip colour comes from GetStatusColor, which weighs several summary flags, while the
            // chip text is the Status string itself.
            chips.AddComponentParameter(61, "Color", GetStatusColor(details.Summary));
            chips.AddComponentParameter(62, "ChildContent", TextContent(63, details.Summary.Status));
            chips.CloseComponent();

            chips.OpenComponent<MudChip<string>>(65);
            chips.AddComponentParameter(66, "Size", Size.Small);
            chips.AddComponentParameter(67, "Color", Color.Info);
            chips.AddComponentParameter(68, "ChildContent", TextContent(69, details.Summary.Edition));
            chips.CloseComponent();

            chips.OpenComponent<MudChip<string>>(71);
            chips.AddComponentParameter(72, "Size", Size.Small);
            chips.AddComponentParameter(73, "Color", Color.Info);
            chips.AddComponentParameter(74, "ChildContent", TextContent(75, details.Summary.Side));
            chips.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudTabs>(77);
        builder.AddComponentParameter(78, "Class", "profiles-details-tabs");
        builder.AddComponentParameter(79, "PanelClass", "profiles-details-tab-panel");
        builder.AddComponentParameter(80, "Rounded", false);
        builder.AddComponentParameter(81, "Elevation", 0);
        builder.AddComponentParameter(82, "ChildContent", (RenderFragment)(tabs =>
        {
            tabs.OpenComponent<MudTabPanel>(83);
            tabs.AddComponentParameter(84, "Text", "Profile info");
            tabs.AddComponentParameter(85, "Icon", ProfileIcon);
            tabs.AddComponentParameter(86, "ChildContent", (RenderFragment)RenderProfileInfo);
            tabs.CloseComponent();

            tabs.OpenComponent<MudTabPanel>(200);
            tabs.AddComponentParameter(201, "Text", "Edit profile");
            tabs.AddComponentParameter(202, "Icon",
                """<path d="M0 0h24v24H0z" fill="none"/><path d="M3 17.25V21h3.75L17.81 9.94l-3.75-3.75L3 17.25zM20.71 7.04c.39-.39.39-1.02 0-1.41l-2.34-2.34c-.39-.39-1.02-.39-1.41 0l-1.83 1.83 3.75 3.75 1.83-1.83z"/>""");
            // Disabled and ToolTip both follow Summary.IsWiped; the localized tooltip key is
            // looked up only for wiped profiles, and for others ToolTip is null.
            tabs.AddComponentParameter(203, "Disabled", details.Summary.IsWiped);
            tabs.AddComponentParameter(204, "ToolTip", details.Summary.IsWiped ? L("profiles-edit-disabled-wiped-tooltip") : null);
            tabs.AddComponentParameter(205, "ChildContent", (RenderFragment)RenderEditTab);
            tabs.CloseComponent();

            tabs.OpenComponent<MudTabPanel>(713);
            tabs.AddComponentParameter(714, "Text", "Prestige");
            tabs.AddComponentParameter(715, "Icon",
                """<g><rect fill="none" height="24" width="24"/></g><g><path d="M17,10.43V2H7v8.43c0,0.35,0.18,0.68,0.49,0.86l4.18,2.51l-0.99,2.34l-3.41,0.29l2.59,2.24L9.07,22L12,20.23L14.93,22 l-0.78-3.33l2.59-2.24l-3.41-0.29l-0.99-2.34l4.18-2.51C16.82,11.11,17,10.79,17,10.43z M13,12.23l-1,0.6l-1-0.6V3h2V12.23z"/></g>""");
            tabs.AddComponentParameter(716, "Disabled", details.Summary.IsWiped);
            tabs.AddComponentParameter(717, "ToolTip", details.Summary.IsWiped ? L("profiles-prestige-disabled-wiped-tooltip") : null);
            tabs.AddComponentParameter(718, "ChildContent", (RenderFragment)(panel =>
            {
                // The prestige tab hands everything to ProfilePrestigePanel. It passes the
                // original Details rather than the working edit model, plus IsBusy, and wraps
                // OnGrantPrestige so grant requests go straight on to this component's parent.
                panel.OpenComponent<ProfilePrestigePanel>(719);
                panel.AddComponentParameter(720, "Details", Details);
                panel.AddComponentParameter(721, "IsBusy", IsBusy);
                panel.AddComponentParameter(722, "OnGrantPrestige",
                    EventCallback.Factory.Create<ProfilePrestigeGrantRequest>(this, OnGrantPrestige));
                panel.CloseComponent();
            }));
            tabs.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Info tab: one block per entry in DetailSections, each preceded by a divider, with an
    /// optional subtitle and a grid of label/value pairs, followed by a closing divider and the
    /// property area.
    /// </summary>
    private void RenderProfileInfo(RenderTreeBuilder builder)
    {
        var details = Details!;

        builder.OpenComponent<MudStack>(87);
        builder.AddComponentParameter(88, "Spacing", 3);
        builder.AddComponentParameter(89, "ChildContent", (RenderFragment)(content =>
        {
            foreach (var section in details.DetailSections)
            {
                content.OpenComponent<MudDivider>(90);
                content.CloseComponent();

                // Sections with a null, empty or whitespace title get no heading but still render
                // their values.
                if (!string.IsNullOrWhiteSpace(section.Title))
                {
                    content.OpenComponent<MudText>(91);
                    content.AddComponentParameter(92, "Typo", Typo.subtitle2);
                    content.AddComponentParameter(93, "ChildContent", TextContent(94, section.Title));
                    content.CloseComponent();
                }

                content.OpenElement(95, "div");
                content.AddAttribute(96, "class", "profiles-detail-grid");
                foreach (var value in section.Values)
                {
                    content.OpenElement(97, "div");
                    content.AddAttribute(98, "class", "profiles-detail-value");

                    content.OpenComponent<MudText>(99);
                    content.AddComponentParameter(100, "Typo", Typo.caption);
                    content.AddComponentParameter(101, "Color", Color.Secondary);
                    content.AddComponentParameter(102, "ChildContent", TextContent(103, value.Label));
                    content.CloseComponent();

                    content.OpenComponent<MudText>(105);
                    content.AddComponentParameter(106, "Typo", Typo.body2);
                    // GetDetailValueClass returns null for values not flagged as mono, so those
                    // get no extra class.
                    content.AddComponentParameter(107, "Class", GetDetailValueClass(value));
                    content.AddComponentParameter(108, "ChildContent", TextContent(109, value.Value));
                    content.CloseComponent();

                    content.CloseElement();
                }

                content.CloseElement();
            }

            content.OpenComponent<MudDivider>(110);
            content.CloseComponent();

            content.OpenComponent<MudStack>(112);
            content.AddComponentParameter(113, "Spacing", 2);
            content.AddComponentParameter(114, "Class", "profiles-properties");
            content.AddComponentParameter(115, "ChildContent", (RenderFragment)RenderProperties);
            content.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders a header with the property count, then either an empty message or a virtualized
    /// table of every DatabaseProperty followed by the raw JSON toggle.
    /// </summary>
    private void RenderProperties(RenderTreeBuilder builder)
    {
        var details = Details!;

        builder.OpenComponent<MudStack>(116);
        builder.AddComponentParameter(117, "Row", true);
        builder.AddComponentParameter(118, "AlignItems", AlignItems.Center);
        builder.AddComponentParameter(119, "Justify", Justify.SpaceBetween);
        builder.AddComponentParameter(120, "Class", "profiles-properties-header");
        builder.AddComponentParameter(121, "ChildContent", (RenderFragment)(header =>
        {
            header.OpenComponent<MudStack>(122);
            header.AddComponentParameter(123, "Spacing", 0);
            header.AddComponentParameter(124, "ChildContent", (RenderFragment)(title =>
            {
                title.OpenComponent<MudText>(125);
                title.AddComponentParameter(126, "Typo", Typo.subtitle2);
                title.AddComponentParameter(127, "ChildContent", TextContent(128, "All profile properties"));
                title.CloseComponent();

                title.OpenComponent<MudText>(130);
                title.AddComponentParameter(131, "Typo", Typo.caption);
                title.AddComponentParameter(132, "Color", Color.Secondary);
                title.AddComponentParameter(133, "ChildContent", (RenderFragment)(count =>
                {
                    // Count formatted with digit grouping for the current culture; 12345 becomes
                    // "12,345" under an English culture, so the caption reads "12,345 populated
                    // property values".
                    count.AddContent(134, details.Properties.Count.ToString("N0", CultureInfo.CurrentCulture));
                    count.AddContent(135, " populated property values");
                }));
                title.CloseComponent();
            }));
            header.CloseComponent();
        }));
        builder.CloseComponent();

        // With no properties the method returns after the message, so neither the table nor the
        // raw JSON toggle is rendered.
        if (details.Properties.Count == 0)
        {
            builder.OpenComponent<MudText>(136);
            builder.AddComponentParameter(137, "Typo", Typo.body2);
            builder.AddComponentParameter(138, "Color", Color.Secondary);
            builder.AddComponentParameter(139, "ChildContent", TextContent(140, "No properties are populated for this profile."));
            builder.CloseComponent();
            return;
        }

        // A fixed 320px height with FixedHeader and Virtualize keeps long property lists scrolling
        // inside the pane, with only the visible rows rendered.
        builder.OpenComponent<MudTable<DatabaseProperty>>(141);
        builder.AddComponentParameter(142, "Items", details.Properties);
        builder.AddComponentParameter(143, "Dense", true);
        builder.AddComponentParameter(144, "Hover", true);
        builder.AddComponentParameter(145, "Bordered", false);
        builder.AddComponentParameter(146, "Striped", true);
        builder.AddComponentParameter(147, "FixedHeader", true);
        builder.AddComponentParameter(148, "Height", "320px");
        builder.AddComponentParameter(149, "Virtualize", true);
        builder.AddComponentParameter(150, "Class", "profiles-properties-table");
        builder.AddComponentParameter(151, "HeaderContent", TableHeaders("Property", "Type", "Value"));
        // RenderFragment<T> maps each row item to a fragment, so property is bound once per row
        // and its three cells read that item's Path, Kind and Value.
        builder.AddComponentParameter(163, "RowTemplate", (RenderFragment<DatabaseProperty>)(property => row =>
        {
            row.OpenComponent<MudTd>(164);
            row.AddComponentParameter(165, "DataLabel", "Property");
            row.AddComponentParameter(166, "ChildContent", (RenderFragment)(cell =>
            {
                cell.OpenComponent<MudText>(167);
                cell.AddComponentParameter(168, "Typo", Typo.caption);
                cell.AddComponentParameter(169, "Class", "profiles-mono profiles-property-path");
                cell.AddComponentParameter(170, "ChildContent", TextContent(171, property.Path));
                cell.CloseComponent();
            }));
            row.CloseComponent();

            row.OpenComponent<MudTd>(173);
            row.AddComponentParameter(174, "DataLabel", "Type");
            row.AddComponentParameter(175, "ChildContent", TextContent(176, property.Kind));
            row.CloseComponent();

            row.OpenComponent<MudTd>(178);
            row.AddComponentParameter(179, "DataLabel", "Value");
            row.AddComponentParameter(180, "ChildContent", (RenderFragment)(cell =>
            {
                cell.OpenComponent<MudText>(181);
                cell.AddComponentParameter(182, "Typo", Typo.caption);
                cell.AddComponentParameter(183, "Class", "profiles-mono profiles-property-value");
                cell.AddComponentParameter(184, "ChildContent", TextContent(185, property.Value));
                cell.CloseComponent();
            }));
            row.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(186);
        builder.AddComponentParameter(187, "Variant", Variant.Text);
        builder.AddComponentParameter(188, "Color", Color.Secondary);
        builder.AddComponentParameter(189, "Size", Size.Small);
        builder.AddComponentParameter(190, "StartIcon", RawJsonToggleIcon);
        builder.AddComponentParameter(191, "Class", "profiles-raw-json-toggle");
        // Clicking flips _showRawJson; the component re-renders after the callback, which swaps
        // the icon and label and shows or hides the JSON block.
        builder.AddComponentParameter(192, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleRawJson));
        builder.AddComponentParameter(193, "ChildContent", TextContent(194, RawJsonToggleLabel));
        builder.CloseComponent();

        // PropertiesJson is added as text content inside pre, so its whitespace is kept and the
        // renderer encodes it as text instead of treating it as markup.
        if (_showRawJson)
        {
            builder.OpenElement(195, "div");
            builder.AddAttribute(196, "class", "profiles-raw-json");
            builder.OpenElement(197, "pre");
            builder.AddContent(198, details.PropertiesJson);
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Wrapper for the edit tab; it renders nothing while _editModel is null, which lets
    /// RenderEditForm assert it non-null.
    /// </summary>
    private void RenderEditTab(RenderTreeBuilder builder)
    {
        if (_editModel is null)
        {
            return;
        }

        builder.OpenComponent<MudPaper>(206);
        builder.AddComponentParameter(207, "Elevation", 0);
        builder.AddComponentParameter(208, "Class", "profiles-edit-panel pa-4");
        builder.AddComponentParameter(209, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudStack>(210);
            paper.AddComponentParameter(211, "Spacing", 3);
            paper.AddComponentParameter(212, "ChildContent", (RenderFragment)RenderEditForm);
            paper.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds the edit form: a toolbar with reset and save, a grid of username and character
    /// fields, then the skills, hideout, quests and traders sections. Each field sets Immediate, so
    /// every keystroke or step runs its ValueChanged handler instead of waiting for the field to
    /// lose focus.
    /// </summary>
    private void RenderEditForm(RenderTreeBuilder builder)
    {
        var editModel = _editModel!;

        builder.OpenComponent<MudStack>(213);
        builder.AddComponentParameter(214, "Row", true);
        builder.AddComponentParameter(215, "AlignItems", AlignItems.Center);
        builder.AddComponentParameter(216, "Justify", Justify.SpaceBetween);
        builder.AddComponentParameter(217, "Class", "profiles-section-toolbar");
        builder.AddComponentParameter(218, "ChildContent", (RenderFragment)(toolbar =>
        {
            toolbar.OpenComponent<MudStack>(219);
            toolbar.AddComponentParameter(220, "Spacing", 0);
            toolbar.AddComponentParameter(221, "ChildContent", (RenderFragment)(title =>
            {
                title.OpenComponent<MudText>(222);
                title.AddComponentParameter(223, "Typo", Typo.subtitle2);
                title.AddComponentParameter(224, "ChildContent", TextContent(225, "Edit profile"));
                title.CloseComponent();

                title.OpenComponent<MudText>(227);
                title.AddComponentParameter(228, "Typo", Typo.caption);
                title.AddComponentParameter(229, "Color", Color.Secondary);
                title.AddComponentParameter(230, "ChildContent", TextContent(231, "Changes are applied when saved."));
                title.CloseComponent();
            }));
            toolbar.CloseComponent();

            toolbar.OpenComponent<MudStack>(233);
            toolbar.AddComponentParameter(234, "Row", true);
            toolbar.AddComponentParameter(235, "Spacing", 1);
            toolbar.AddComponentParameter(236, "Class", "profiles-actions");
            toolbar.AddComponentParameter(237, "ChildContent", (RenderFragment)(actions =>
            {
                actions.OpenComponent<MudTooltip>(238);
                actions.AddComponentParameter(239, "Text", "Reset edit form");
                actions.AddComponentParameter(240, "ChildContent", (RenderFragment)(tooltip =>
                {
                    tooltip.OpenComponent<MudIconButton>(241);
                    tooltip.AddComponentParameter(242, "Icon",
                        """<path d="M0 0h24v24H0z" fill="none"/><path d="M12.5 8c-2.65 0-5.05.99-6.9 2.6L2 7v9h9l-3.62-3.62c1.39-1.16 3.16-1.88 5.12-1.88 3.54 0 6.550 2.31 7.6 5.5l2.37-.78C21.08 11.03 17.15 8 12.5 8z"/>""".Replace("6.550", "6.55"));
                    tooltip.AddComponentParameter(243, "Variant", Variant.Outlined);
                    tooltip.AddComponentParameter(244, "Color", Color.Secondary);
                    // Both reset and save are disabled while IsBusy is true.
                    tooltip.AddComponentParameter(245, "Disabled", IsBusy);
                    // Reset replaces _editModel with a fresh Clone of Details.EditModel, which
                    // drops every unsaved edit, including quests added from the missing list.
                    tooltip.AddComponentParameter(246, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetEditForm));
                    tooltip.AddComponentParameter(247, "AriaLabel", "Reset edit form");
                    tooltip.CloseComponent();
                }));
                actions.CloseComponent();

                actions.OpenComponent<MudButton>(249);
                actions.AddComponentParameter(250, "Variant", Variant.Filled);
                actions.AddComponentParameter(251, "Color", Color.Warning);
                actions.AddComponentParameter(252, "Class", "profiles-primary-button");
                actions.AddComponentParameter(253, "StartIcon",
                    """<path d="M0 0h24v24H0z" fill="none"/><path d="M17 3H5c-1.11 0-2 .9-2 2v14c0 1.1.89 2 2 2h14c1.1 0 2-.9 2-2V7l-4-4zm-5 16c-1.66 0-3-1.34-3-3s1.34-3 3-3 3 1.34 3 3-1.34 3-3 3zm3-10H5V5h10v4z"/>""");
                actions.AddComponentParameter(254, "Disabled", IsBusy);
                // SaveEditForm hands the parent a Clone; the working model stays bound to the
                // form.
                actions.AddComponentParameter(255, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveEditForm));
                actions.AddComponentParameter(256, "ChildContent", TextContent(257, "Save edits"));
                actions.CloseComponent();
            }));
            toolbar.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenElement(259, "div");
        builder.AddAttribute(260, "class", "profiles-edit-grid");

        builder.OpenComponent<MudTextField<string>>(261);
        builder.AddComponentParameter(262, "Label", "Username");
        builder.AddComponentParameter(263, "Variant", Variant.Outlined);
        builder.AddComponentParameter(264, "Immediate", true);
        // Username is written straight into _editModel, with no trimming or checks in this
        // component.
        builder.AddComponentParameter(265, "Value", editModel.Username);
        builder.AddComponentParameter(266, "ValueChanged",
            EventCallback.Factory.Create<string>(this, value => _editModel!.Username = value));
        builder.CloseComponent();

        builder.OpenComponent<MudTextField<string>>(268);
        builder.AddComponentParameter(269, "Label", "PMC nickname");
        builder.AddComponentParameter(270, "Variant", Variant.Outlined);
        builder.AddComponentParameter(271, "Immediate", true);
        // The PMC nickname, level and experience fields are disabled when the edit model has no
        // character; the Scav fields below have no such condition.
        builder.AddComponentParameter(272, "Disabled", !editModel.HasCharacter);
        // MaxLength limits the nickname to 15 characters of input.
        builder.AddComponentParameter(273, "MaxLength", 15);
        builder.AddComponentParameter(274, "Counter", (int?)0);
        builder.AddComponentParameter(275, "Value", editModel.PmcNickname);
        builder.AddComponentParameter(276, "ValueChanged",
            EventCallback.Factory.Create<string>(this, value => _editModel!.PmcNickname = value));
        builder.CloseComponent();

        builder.OpenComponent<MudNumericField<int?>>(278);
        builder.AddComponentParameter(279, "Label", "PMC level");
        builder.AddComponentParameter(280, "Variant", Variant.Outlined);
        builder.AddComponentParameter(281, "Min", (int?)1);
        // Max follows MaxCharacterLevel, and SetCharacterLevel clamps as well, so a typed value
        // above the range ends up at the maximum.
        builder.AddComponentParameter(282, "Max", (int?)MaxCharacterLevel);
        builder.AddComponentParameter(283, "Step", (int?)1);
        builder.AddComponentParameter(284, "Immediate", true);
        builder.AddComponentParameter(285, "Disabled", !editModel.HasCharacter);
        builder.AddComponentParameter(286, "Value", editModel.PmcLevel);
        builder.AddComponentParameter(287, "ValueChanged",
            EventCallback.Factory.Create<int?>(this, value => SetCharacterLevel(CharacterTarget.Pmc, value)));
        builder.CloseComponent();

        builder.OpenComponent<MudNumericField<int?>>(289);
        builder.AddComponentParameter(290, "Label", "PMC experience");
        builder.AddComponentParameter(291, "Variant", Variant.Outlined);
        builder.AddComponentParameter(292, "Min", (int?)0);
        // Step 1000 only sets the increment of the spin buttons; SetCharacterExperience floors
        // typed values at 0 and sets no upper limit.
        builder.AddComponentParameter(293, "Step", (int?)1000);
        builder.AddComponentParameter(294, "Immediate", true);
        builder.AddComponentParameter(295, "Disabled", !editModel.HasCharacter);
        builder.AddComponentParameter(296, "Value", editModel.PmcExperience);
        builder.AddComponentParameter(297, "ValueChanged",
            EventCallback.Factory.Create<int?>(this, value => SetCharacterExperience(CharacterTarget.Pmc, value)));
        builder.CloseComponent();

        builder.OpenComponent<MudNumericField<int?>>(299);
        builder.AddComponentParameter(300, "Label", "Scav level");
        builder.AddComponentParameter(301, "Variant", Variant.Outlined);
        builder.AddComponentParameter(302, "Min", (int?)1);
        builder.AddComponentParameter(303, "Max", (int?)MaxCharacterLevel);
        builder.AddComponentParameter(304, "Step", (int?)1);
        builder.AddComponentParameter(305, "Immediate", true);
        builder.AddComponentParameter(306, "Value", editModel.ScavLevel);
        builder.AddComponentParameter(307, "ValueChanged",
            EventCallback.Factory.Create<int?>(this, value => SetCharacterLevel(CharacterTarget.Scav, value)));
        builder.CloseComponent();

        builder.OpenComponent<MudNumericField<int?>>(309);
        builder.AddComponentParameter(310, "Label", "Scav experience");
        builder.AddComponentParameter(311, "Variant", Variant.Outlined);
        builder.AddComponentParameter(312, "Min", (int?)0);
        builder.AddComponentParameter(313, "Step", (int?)1000);
        builder.AddComponentParameter(314, "Immediate", true);
        builder.AddComponentParameter(315, "Value", editModel.ScavExperience);
        builder.AddComponentParameter(316, "ValueChanged",
            EventCallback.Factory.Create<int?>(this, value => SetCharacterExperience(CharacterTarget.Scav, value)));
        builder.CloseComponent();

        builder.CloseElement();

        // Sections are appended after the grid in this fixed order, and one whose list is empty is
        // left out entirely.
        if (editModel.Skills.Count > 0)
        {
            RenderSkills(builder, editModel);
        }

        if (editModel.HideoutAreas.Count > 0)
        {
            RenderHideoutAreas(builder, editModel);
        }

        // The quest section also shows when no quests are in the profile yet, as long as there are
        // missing quests that could be added.
        if (editModel.Quests.Count > 0 || editModel.MissingQuests.Count > 0)
        {
            RenderQuests(builder, editModel);
        }

        if (editModel.Traders.Count > 0)
        {
            RenderTraders(builder, editModel);
        }
    }

    /// <summary>
    /// Skills table: one row per skill with an editable level (0 to MaxSkillLevel), an editable
    /// progress within the level (0 to 99.99, two decimals) and a read-only total. Unlike the other
    /// sections it has no divider or heading.
    /// </summary>
    private void RenderSkills(RenderTreeBuilder builder, ProfileEditModel editModel)
    {
        builder.OpenComponent<MudTable<ProfileSkillEditModel>>(317);
        builder.AddComponentParameter(318, "Items", editModel.Skills);
        builder.AddComponentParameter(319, "Dense", true);
        builder.AddComponentParameter(320, "Hover", true);
        builder.AddComponentParameter(321, "Bordered", false);
        builder.AddComponentParameter(322, "Striped", true);
        builder.AddComponentParameter(323, "FixedHeader", true);
        builder.AddComponentParameter(324, "Height", "360px");
        builder.AddComponentParameter(325, "Class", "profiles-skills-table");
        builder.AddComponentParameter(326, "HeaderContent", TableHeaders("Skill", "Level", "Progress", "Total"));
        builder.AddComponentParameter(342, "RowTemplate", (RenderFragment<ProfileSkillEditModel>)(skill => row =>
        {
            row.OpenComponent<MudTd>(343);
            row.AddComponentParameter(344, "DataLabel", "Skill");
            row.AddComponentParameter(345, "ChildContent", (RenderFragment)(cell => RenderRowTitle(cell, skill.Label, skill.Id)));
            row.CloseComponent();

            row.OpenComponent<MudTd>(358);
            row.AddComponentParameter(359, "DataLabel", "Level");
            row.AddComponentParameter(360, "ChildContent", (RenderFragment)(cell =>
            {
                cell.OpenComponent<MudNumericField<int>>(361);
                cell.AddComponentParameter(362, "Min", 0);
                cell.AddComponentParameter(363, "Max", MaxSkillLevel);
                cell.AddComponentParameter(364, "Step", 1);
                cell.AddComponentParameter(365, "Immediate", true);
                cell.AddComponentParameter(366, "Value", skill.Level);
                cell.AddComponentParameter(367, "ValueChanged",
                    EventCallback.Factory.Create<int>(this, value => SetSkillLevel(skill, value)));
                cell.CloseComponent();
            }));
            row.CloseComponent();

            row.OpenComponent<MudTd>(369);
            row.AddComponentParameter(370, "DataLabel", "Progress");
            row.AddComponentParameter(371, "ChildContent", (RenderFragment)(cell =>
            {
                cell.OpenComponent<MudNumericField<double>>(372);
                cell.AddComponentParameter(373, "Min", 0d);
                cell.AddComponentParameter(374, "Max", 99.99);
                cell.AddComponentParameter(375, "Step", 0.01);
                cell.AddComponentParameter(376, "Format", "F2");
                cell.AddComponentParameter(377, "Immediate", true);
                // Progress is locked at the top level, matching SetSkillLevel setting it to 0
                // there.
                cell.AddComponentParameter(378, "Disabled", skill.Level >= MaxSkillLevel);
                cell.AddComponentParameter(379, "Value", skill.ProgressInLevel);
                cell.AddComponentParameter(380, "ValueChanged",
                    EventCallback.Factory.Create<double>(this, value => SetSkillProgress(skill, value)));
                cell.CloseComponent();
            }));
            row.CloseComponent();

            row.OpenComponent<MudTd>(382);
            row.AddComponentParameter(383, "DataLabel", "Total");
            row.AddComponentParameter(384, "ChildContent", (RenderFragment)(cell =>
            {
                cell.OpenComponent<MudText>(385);
                cell.AddComponentParameter(386, "Typo", Typo.caption);
                cell.AddComponentParameter(387, "Class", "profiles-mono");
                cell.AddComponentParameter(388, "ChildContent",
                    TextContent(389, skill.TotalProgress.ToString("0.#", CultureInfo.CurrentCulture)));
                cell.CloseComponent();
            }));
            row.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Hideout section: a divider, a heading and a table with an editable level, three flags, and a
    /// Finish flag that can only be set while the area is under construction.
    /// </summary>
    private void RenderHideoutAreas(RenderTreeBuilder builder, ProfileEditModel editModel)
    {
        builder.OpenComponent<MudDivider>(390);
        builder.CloseComponent();

        builder.OpenComponent<MudStack>(391);
        builder.AddComponentParameter(392, "Spacing", 1);
        builder.AddComponentParameter(393, "ChildContent", (RenderFragment)(section =>
        {
            section.OpenComponent<MudText>(394);
            section.AddComponentParameter(395, "Typo", Typo.subtitle2);
            section.AddComponentParameter(396, "ChildContent", TextContent(397, "Hideout areas"));
            section.CloseComponent();

            section.OpenComponent<MudTable<ProfileHideoutAreaEditModel>>(399);
            section.AddComponentParameter(400, "Items", editModel.HideoutAreas);
            section.AddComponentParameter(401, "Dense", true);
            section.AddComponentParameter(402, "Hover", true);
            section.AddComponentParameter(403, "Bordered", false);
            section.AddComponentParameter(404, "Striped", true);
            section.AddComponentParameter(405, "FixedHeader", true);
            section.AddComponentParameter(406, "Height", "360px");
            section.AddComponentParameter(407, "Class", "profiles-hideout-table");
            section.AddComponentParameter(408, "HeaderContent",
                TableHeaders("Area", "Level", "Active", "Bonuses", "Building", "Finish"));
            section.AddComponentParameter(432, "RowTemplate", (RenderFragment<ProfileHideoutAreaEditModel>)(area => row =>
            {
                row.OpenComponent<MudTd>(433);
                row.AddComponentParameter(434, "DataLabel", "Area");
                row.AddComponentParameter(435, "ChildContent", (RenderFragment)(cell => RenderRowTitle(cell, area.Label, area.Type)));
                row.CloseComponent();

                row.OpenComponent<MudTd>(448);
                row.AddComponentParameter(449, "DataLabel", "Level");
                row.AddComponentParameter(450, "ChildContent", (RenderFragment)(cell =>
                {
                    cell.OpenComponent<MudNumericField<int>>(451);
                    cell.AddComponentParameter(452, "Min", 0);
                    // Max is the area's own MaxLevel, so each row has its own range.
                    cell.AddComponentParameter(453, "Max", area.MaxLevel);
                    cell.AddComponentParameter(454, "Step", 1);
                    cell.AddComponentParameter(455, "Immediate", true);
                    cell.AddComponentParameter(456, "Value", area.Level);
                    cell.AddComponentParameter(457, "ValueChanged",
                        EventCallback.Factory.Create<int>(this, value => SetHideoutLevel(area, value)));
                    cell.CloseComponent();
                }));
                row.CloseComponent();

                row.OpenComponent<MudTd>(459);
                row.AddComponentParameter(460, "DataLabel", "Active");
                row.AddComponentParameter(461, "ChildContent", (RenderFragment)(cell =>
                {
                    cell.OpenComponent<MudCheckBox<bool>>(462);
                    cell.AddComponentParameter(463, "Color", Color.Warning);
                    cell.AddComponentParameter(464, "Value", area.Active);
                    cell.AddComponentParameter(465, "ValueChanged",
                        EventCallback.Factory.Create<bool>(this, value => area.Active = value));
                    cell.CloseComponent();
                }));
                row.CloseComponent();

                row.OpenComponent<MudTd>(467);
                row.AddComponentParameter(468, "DataLabel", "Bonuses");
                row.AddComponentParameter(469, "ChildContent", (RenderFragment)(cell =>
                {
                    cell.OpenComponent<MudCheckBox<bool>>(470);
                    cell.AddComponentParameter(471, "Color", Color.Warning);
                    cell.AddComponentParameter(472, "Value", area.PassiveBonusesEnabled);
                    cell.AddComponentParameter(473, "ValueChanged",
                        EventCallback.Factory.Create<bool>(this, value => area.PassiveBonusesEnabled = value));
                    cell.CloseComponent();
                }));
                row.CloseComponent();

                row.OpenComponent<MudTd>(475);
                row.AddComponentParameter(476, "DataLabel", "Building");
                row.AddComponentParameter(477, "ChildContent", (RenderFragment)(cell =>
                {
                    cell.OpenComponent<MudCheckBox<bool>>(478);
                    cell.AddComponentParameter(479, "Color", Color.Warning);
                    cell.AddComponentParameter(480, "Value", area.Constructing);
                    cell.AddComponentParameter(481, "ValueChanged",
                        EventCallback.Factory.Create<bool>(this, value => SetHideoutConstructing(area, value)));
                    cell.CloseComponent();
                }));
                row.CloseComponent();

                row.OpenComponent<MudTd>(483);
                row.AddComponentParameter(484, "DataLabel", "Finish");
                row.AddComponentParameter(485, "ChildContent", (RenderFragment)(cell =>
                {
                    cell.OpenComponent<MudCheckBox<bool>>(486);
                    cell.AddComponentParameter(487, "Color", Color.Warning);
                    // Finish is disabled unless Constructing is set, so CompleteConstruction can
                    // only be ticked for an area that is being built.
                    cell.AddComponentParameter(488, "Disabled", !area.Constructing);
                    cell.AddComponentParameter(489, "Value", area.CompleteConstruction);
                    cell.AddComponentParameter(490, "ValueChanged",
                        EventCallback.Factory.Create<bool>(this, value => area.CompleteConstruction = value));
                    cell.CloseComponent();
                }));
                row.CloseComponent();
            }));
            section.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Quest section: an optional row for adding a quest from MissingQuests, then the quest table
    /// with status, a pending-action label and two action buttons per row.
    /// </summary>
    private void RenderQuests(RenderTreeBuilder builder, ProfileEditModel editModel)
    {
        builder.OpenComponent<MudDivider>(491);
        builder.CloseComponent();

        builder.OpenComponent<MudStack>(492);
        builder.AddComponentParameter(493, "Spacing", 2);
        builder.AddComponentParameter(494, "ChildContent", (RenderFragment)(section =>
        {
            section.OpenComponent<MudText>(495);
            section.AddComponentParameter(496, "Typo", Typo.subtitle2);
            section.AddComponentParameter(497, "ChildContent", TextContent(498, "Quests"));
            section.CloseComponent();

            // The add row appears only while missing quests remain; it disappears once the last
            // one has been added.
            if (editModel.MissingQuests.Count > 0)
            {
                section.OpenElement(499, "div");
                section.AddAttribute(500, "class", "profiles-quest-add-row");

                section.OpenComponent<MudSelect<string>>(501);
                section.AddComponentParameter(502, "Label", "Add missing quest");
                section.AddComponentParameter(503, "Variant", Variant.Outlined);
                section.AddComponentParameter(504, "Dense", true);
                // The select binds to _selectedMissingQuestId, so its value is the quest Id; the
                // Label is only display text.
                section.AddComponentParameter(505, "Value", _selectedMissingQuestId);
                section.AddComponentParameter(506, "ValueChanged",
                    EventCallback.Factory.Create<string>(this, value => _selectedMissingQuestId = value));
                section.AddComponentParameter(507, "ChildContent", (RenderFragment)(options =>
                {
                    foreach (var quest in editModel.MissingQuests)
                    {
                        options.OpenComponent<MudSelectItem<string>>(508);
                        options.AddComponentParameter(509, "Value", quest.Id);
                        options.AddComponentParameter(510, "ChildContent", TextContent(511, quest.Label));
                        options.CloseComponent();
                    }
                }));
                section.CloseComponent();

                section.OpenComponent<MudButton>(513);
                section.AddComponentParameter(514, "Variant", Variant.Outlined);
                section.AddComponentParameter(515, "Color", Color.Secondary);
                section.AddComponentParameter(516, "StartIcon",
                    """<path d="M0 0h24v24H0z" fill="none"/><path d="M19 13h-6v6h-2v-6H5v-2h6V5h2v6h6v2z"/>""");
                // Disabled until a quest is picked; AddSelectedMissingQuest checks the same
                // condition again.
                section.AddComponentParameter(517, "Disabled", string.IsNullOrWhiteSpace(_selectedMissingQuestId));
                section.AddComponentParameter(518, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, AddSelectedMissingQuest));
                section.AddComponentParameter(519, "ChildContent", TextContent(520, "Add quest"));
                section.CloseComponent();

                section.CloseElement();
            }

            section.OpenComponent<MudTable<ProfileQuestEditModel>>(521);
            section.AddComponentParameter(522, "Items", editModel.Quests);
            section.AddComponentParameter(523, "Dense", true);
            section.AddComponentParameter(524, "Hover", true);
            section.AddComponentParameter(525, "Bordered", false);
            section.AddComponentParameter(526, "Striped", true);
            section.AddComponentParameter(527, "FixedHeader", true);
            section.AddComponentParameter(528, "Height", "420px");
            section.AddComponentParameter(529, "Class", "profiles-quests-table");
            // Four headers for four cells; the null last header leaves the button column
            // unlabeled.
            section.AddComponentParameter(530, "HeaderContent", TableHeaders("Quest", "Status", "Pending", null));
            section.AddComponentParameter(544, "RowTemplate", (RenderFragment<ProfileQuestEditModel>)(quest => row =>
            {
                row.OpenComponent<MudTd>(545);
                row.AddComponentParameter(546, "DataLabel", "Quest");
                row.AddComponentParameter(547, "ChildContent", (RenderFragment)(cell => RenderRowTitle(cell, quest.Label, quest.Id)));
                row.CloseComponent();

                row.OpenComponent<MudTd>(560);
                row.AddComponentParameter(561, "DataLabel", "Status");
                // Shows the quest's stored status; the effect of the buttons appears only in the
                // Pending column.
                row.AddComponentParameter(562, "ChildContent", TextContent(563, FormatQuestStatus(quest.Status)));
                row.CloseComponent();

                row.OpenComponent<MudTd>(565);
                row.AddComponentParameter(566, "DataLabel", "Pending");
                row.AddComponentParameter(567, "ChildContent", TextContent(568, GetQuestPendingLabel(quest)));
                row.CloseComponent();

                row.OpenComponent<MudTd>(570);
                row.AddComponentParameter(571, "ChildContent", (RenderFragment)(cell =>
                {
                    cell.OpenComponent<MudStack>(572);
                    cell.AddComponentParameter(573, "Row", true);
                    cell.AddComponentParameter(574, "Spacing", 1);
                    cell.AddComponentParameter(575, "Justify", Justify.FlexEnd);
                    cell.AddComponentParameter(576, "ChildContent", (RenderFragment)(buttons =>
                    {
                        buttons.OpenComponent<MudButton>(577);
                        buttons.AddComponentParameter(578, "Variant", Variant.Outlined);
                        buttons.AddComponentParameter(579, "Color", Color.Secondary);
                        buttons.AddComponentParameter(580, "Size", Size.Small);
                        buttons.AddComponentParameter(581, "StartIcon",
                            """<path d="M0 0h24v24H0z" fill="none"/><path d="M9 16.2L4.8 12l-1.4 1.4L9 19 21 7l-1.4-1.4L9 16.2z"/>""");
                        // Each button only records a PendingAction on the row, and clicking the
                        // other button replaces it; the action travels with the edit model until
                        // it is saved.
                        buttons.AddComponentParameter(582, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this,
                            () => SetQuestAction(quest, ProfileQuestEditAction.AvailableForFinish)));
                        buttons.AddComponentParameter(583, "ChildContent", TextContent(584, "Ready To Finish"));
                        buttons.CloseComponent();

                        buttons.OpenComponent<MudButton>(586);
                        buttons.AddComponentParameter(587, "Variant", Variant.Outlined);
                        buttons.AddComponentParameter(588, "Color", Color.Secondary);
                        buttons.AddComponentParameter(589, "Size", Size.Small);
                        buttons.AddComponentParameter(590, "StartIcon",
                            """<g><path d="M0,0h24v24H0V0z" fill="none"/></g><g><g><path d="M12,5V2L8,6l4,4V7c3.31,0,6,2.69,6,6c0,2.97-2.17,5.43-5,5.91v2.02c3.95-0.49,7-3.85,7-7.93C20,8.58,16.42,5,12,5z"/><path d="M6,13c0-1.65,0.67-3.15,1.76-4.24L6.34,7.34C4.9,8.79,4,10.79,4,13c0,4.08,3.050,7.44,7,7.93v-2.02 C8.17,18.43,6,15.97,6,13z"/></g></g>""".Replace("3.050", "3.05"));
                        buttons.AddComponentParameter(591, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this,
                            () => SetQuestAction(quest, ProfileQuestEditAction.Restart)));
                        buttons.AddComponentParameter(592, "ChildContent", TextContent(593, "Restart"));
                        buttons.CloseComponent();
                    }));
                    cell.CloseComponent();
                }));
                row.CloseComponent();
            }));
            section.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Trader section: for each trader an editable loyalty level, standing and sales sum, the next
    /// resupply time with a button that sets it to now, and the unlocked flag.
    /// </summary>
    private void RenderTraders(RenderTreeBuilder builder, ProfileEditModel editModel)
    {
        builder.OpenComponent<MudDivider>(594);
        builder.CloseComponent();

        builder.OpenComponent<MudStack>(595);
        builder.AddComponentParameter(596, "Spacing", 1);
        builder.AddComponentParameter(597, "ChildContent", (RenderFragment)(section =>
        {
            section.OpenComponent<MudText>(598);
            section.AddComponentParameter(599, "Typo", Typo.subtitle2);
            section.AddComponentParameter(600, "ChildContent", TextContent(601, "Traders"));
            section.CloseComponent();

            section.OpenComponent<MudTable<ProfileTraderEditModel>>(603);
            section.AddComponentParameter(604, "Items", editModel.Traders);
            section.AddComponentParameter(605, "Dense", true);
            section.AddComponentParameter(606, "Hover", true);
            section.AddComponentParameter(607, "Bordered", false);
            section.AddComponentParameter(608, "Striped", true);
            section.AddComponentParameter(609, "FixedHeader", true);
            section.AddComponentParameter(610, "Height", "420px");
            section.AddComponentParameter(611, "Class", "profiles-traders-table");
            // Seven headers for seven cells; the null sixth header sits above the "Now" button
            // column.
            section.AddComponentParameter(612, "HeaderContent",
                TableHeaders("Trader", "Loyalty", "Standing", "Sales", "Next resupply", null, "Unlocked"));
            section.AddComponentParameter(638, "RowTemplate", (RenderFragment<ProfileTraderEditModel>)(trader => row =>
            {
                row.OpenComponent<MudTd>(639);
                row.AddComponentParameter(640, "DataLabel", "Trader");
                row.AddComponentParameter(641, "ChildContent", (RenderFragment)(cell => RenderRowTitle(cell, trader.Label, trader.Id)));
                row.CloseComponent();

                row.OpenComponent<MudTd>(654);
                row.AddComponentParameter(655, "DataLabel", "Loyalty");
                row.AddComponentParameter(656, "ChildContent", (RenderFragment)(cell =>
                {
                    cell.OpenComponent<MudNumericField<int>>(657);
                    cell.AddComponentParameter(658, "Min", 1);
                    cell.AddComponentParameter(659, "Max", trader.MaxLoyaltyLevel);
                    cell.AddComponentParameter(660, "Step", 1);
                    cell.AddComponentParameter(661, "Immediate", true);
                    cell.AddComponentParameter(662, "Value", trader.LoyaltyLevel);
                    cell.AddComponentParameter(663, "ValueChanged",
                        EventCallback.Factory.Create<int>(this, value => SetTraderLoyalty(trader, value)));
                    cell.CloseComponent();
                }));
                row.CloseComponent();

                row.OpenComponent<MudTd>(665);
                row.AddComponentParameter(666, "DataLabel", "Standing");
                row.AddComponentParameter(667, "ChildContent", (RenderFragment)(cell =>
                {
                    cell.OpenComponent<MudNumericField<double>>(668);
                    cell.AddComponentParameter(669, "Step", 0.01);
                    cell.AddComponentParameter(670, "Format", "F2");
                    cell.AddComponentParameter(671, "Immediate", true);
                    cell.AddComponentParameter(672, "Value", trader.Standing);
                    cell.AddComponentParameter(673, "ValueChanged",
                        EventCallback.Factory.Create<double>(this, value => trader.Standing = Math.Round(value, 2)));
                    cell.CloseComponent();
                }));
                row.CloseComponent();

                row.OpenComponent<MudTd>(675);
                row.AddComponentParameter(676, "DataLabel", "Sales");
                row.AddComponentParameter(677, "ChildContent", (RenderFragment)(cell =>
                {
                    cell.OpenComponent<MudNumericField<double>>(678);
                    cell.AddComponentParameter(679, "Min", 0d);
                    cell.AddComponentParameter(680, "Step", 1000d);
                    cell.AddComponentParameter(681, "Immediate", true);
                    cell.AddComponentParameter(682, "Value", trader.SalesSum);
                    cell.AddComponentParameter(683, "ValueChanged",
                        EventCallback.Factory.Create<double>(this, value => trader.SalesSum = Math.Max(0d, value)));
                    cell.CloseComponent();
                }));
                row.CloseComponent();

                row.OpenComponent<MudTd>(685);
                row.AddComponentParameter(686, "DataLabel", "Next resupply");
                row.AddComponentParameter(687, "ChildContent", (RenderFragment)(cell =>
                {
                    cell.OpenComponent<MudText>(688);
                    cell.AddComponentParameter(689, "Typo", Typo.caption);
                    cell.AddComponentParameter(690, "Class", "profiles-mono");
                    // Shown as a local time, or as "n/a" when zero or negative; see
                    // FormatUnixTimestamp.
                    cell.AddComponentParameter(691, "ChildContent", TextContent(692, FormatUnixTimestamp(trader.NextResupply)));
                    cell.CloseComponent();
                }));
                row.CloseComponent();

                row.OpenComponent<MudTd>(694);
                row.AddComponentParameter(695, "ChildContent", (RenderFragment)(cell =>
                {
                    cell.OpenComponent<MudButton>(696);
                    cell.AddComponentParameter(697, "Variant", Variant.Outlined);
                    cell.AddComponentParameter(698, "Color", Color.Secondary);
                    cell.AddComponentParameter(699, "Size", Size.Small);
                    cell.AddComponentParameter(700, "StartIcon",
                        """<g><rect fill="none" height="24" width="24" x="0"/></g><g><g><g><path d="M21,10.12h-6.78l2.74-2.82c-2.73-2.7-7.15-2.8-9.88-0.1c-2.73,2.71-2.73,7.08,0,9.79s7.15,2.71,9.88,0 C18.32,15.65,19,14.08,19,12.1h2c0,1.98-0.88,4.55-2.64,6.29c-3.51,3.48-9.21,3.48-12.72,0c-3.5-3.47-3.53-9.11-0.02-12.58 s9.14-3.47,12.65,0L21,3V10.12z M12.5,8v4.25l3.5,2.08l-0.72,1.21L11,13V8H12.5z"/></g></g></g>""");
                    cell.AddComponentParameter(701, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this,
                        () => ResupplyTraderNow(trader)));
                    cell.AddComponentParameter(702, "ChildContent", TextContent(703, "Now"));
                    cell.CloseComponent();
                }));
                row.CloseComponent();

                row.OpenComponent<MudTd>(705);
                row.AddComponentParameter(706, "DataLabel", "Unlocked");
                row.AddComponentParameter(707, "ChildContent", (RenderFragment)(cell =>
                {
                    cell.OpenComponent<MudCheckBox<bool>>(708);
                    cell.AddComponentParameter(709, "Color", Color.Warning);
                    cell.AddComponentParameter(710, "Value", trader.Unlocked);
                    cell.AddComponentParameter(711, "ValueChanged",
                        EventCallback.Factory.Create<bool>(this, value => trader.Unlocked = value));
                    cell.CloseComponent();
                }));
                row.CloseComponent();
            }));
            section.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Rebuilds the working state only when Details is a different object from the last call. This
    /// method runs whenever the parent re-renders, so without the reference check any re-render
    /// would replace _editModel and lose unsaved edits. A new object has its EditModel cloned, the
    /// quest selection cleared and the raw JSON hidden; a null Details leaves _editModel null.
    /// </summary>
    protected override void OnParametersSet()
    {
        // Also true on the first call when Details is null, because _detailsReference starts as
        // null and the initial field values already match that state.
        if (ReferenceEquals(_detailsReference, Details))
        {
            return;
        }

        _detailsReference = Details;
        _editModel = Details?.EditModel.Clone();
        _selectedMissingQuestId = string.Empty;
        _showRawJson = false;
    }

    /// <summary>
    /// Returns the monospace class for values flagged IsMono, and null otherwise so that no class
    /// is added.
    /// </summary>
    private static string? GetDetailValueClass(DatabaseDetailValue value)
    {
        return value.IsMono ? "profiles-mono" : null;
    }

    /// <summary>
    /// Handler for the raw JSON toggle button.
    /// </summary>
    private void ToggleRawJson()
    {
        _showRawJson = !_showRawJson;
    }

    /// <summary>
    /// Discards all edits by cloning Details.EditModel again; the result is null when Details is
    /// null.
    /// </summary>
    private void ResetEditForm()
    {
        _editModel = Details?.EditModel.Clone();
    }

    /// <summary>
    /// Does nothing when there is no working model. Otherwise the parent receives the result of
    /// Clone rather than the _editModel reference the form keeps editing, and the returned task
    /// lets the click pipeline await the parent's handler.
    /// </summary>
    private Task SaveEditForm()
    {
        return _editModel is null
            ? Task.CompletedTask
            : OnSaveEdit.InvokeAsync(_editModel.Clone());
    }

    /// <summary>
    /// Ignores null, which a cleared numeric field produces, so the stored level is kept. Otherwise
    /// it clamps to 1..MaxCharacterLevel and sets experience to ProfileHelper.GetExperience for
    /// that level: entering 0 stores level 1 with GetExperience(1). Any target other than Pmc
    /// updates the Scav fields.
    /// </summary>
    private void SetCharacterLevel(CharacterTarget target, int? value)
    {
        if (_editModel is null || value is null)
        {
            return;
        }

        var level = Math.Clamp(value.Value, 1, MaxCharacterLevel);
        if (target == CharacterTarget.Pmc)
        {
            _editModel.PmcLevel = level;
            _editModel.PmcExperience = ProfileHelper.GetExperience(level);
        }
        else
        {
            _editModel.ScavLevel = level;
            _editModel.ScavExperience = ProfileHelper.GetExperience(level);
        }
    }

    /// <summary>
    /// Counterpart of SetCharacterLevel: null is ignored, negative experience becomes 0, and the
    /// level is recomputed with ProfileHelper.GetLevelFromExperience. The experience is stored as
    /// entered after the floor, not moved to a level boundary.
    /// </summary>
    private void SetCharacterExperience(CharacterTarget target, int? experience)
    {
        if (_editModel is null || experience is null)
        {
            return;
        }

        var normalizedExperience = Math.Max(0, experience.Value);
        var level = ProfileHelper.GetLevelFromExperience(normalizedExperience);
        if (target == CharacterTarget.Pmc)
        {
            _editModel.PmcExperience = normalizedExperience;
            _editModel.PmcLevel = level;
        }
        else
        {
            _editModel.ScavExperience = normalizedExperience;
            _editModel.ScavLevel = level;
        }
    }

    /// <summary>
    /// Clamps into 0..MaxSkillLevel, so 60 becomes 51 and -3 becomes 0. Reaching the maximum also
    /// sets ProgressInLevel to 0, matching the disabled progress field at that level.
    /// </summary>
    private static void SetSkillLevel(ProfileSkillEditModel skill, int value)
    {
        skill.Level = Math.Clamp(value, 0, MaxSkillLevel);
        if (skill.Level >= MaxSkillLevel)
        {
            skill.ProgressInLevel = 0;
        }
    }

    /// <summary>
    /// Clamps to 0..99.99 before rounding to two decimals: 150 becomes 99.99 and 42.126 becomes
    /// 42.13.
    /// </summary>
    private static void SetSkillProgress(ProfileSkillEditModel skill, double value)
    {
        skill.ProgressInLevel = Math.Round(Math.Clamp(value, 0.0, 99.99), 2);
    }

    /// <summary>
    /// Clamps to the area's own range of 0 to MaxLevel; for an area with MaxLevel 3, entering 5
    /// stores 3.
    /// </summary>
    private static void SetHideoutLevel(ProfileHideoutAreaEditModel area, int value)
    {
        area.Level = Math.Clamp(value, 0, area.MaxLevel);
    }

    /// <summary>
    /// Keeps CompleteConstruction from staying true for an area that is no longer under
    /// construction; switching construction on leaves it as it was.
    /// </summary>
    private static void SetHideoutConstructing(ProfileHideoutAreaEditModel area, bool value)
    {
        area.Constructing = value;
        if (!area.Constructing)
        {
            area.CompleteConstruction = false;
        }
    }

    /// <summary>
    /// Moves the picked quest from MissingQuests into Quests as a new Started entry flagged IsNew,
    /// re-sorts Quests by Label and clears the selection. It returns unchanged when nothing is
    /// picked or the id is not in MissingQuests; with duplicate ids only the first match is moved.
    /// </summary>
    private void AddSelectedMissingQuest()
    {
        if (_editModel is null || string.IsNullOrWhiteSpace(_selectedMissingQuestId))
        {
            return;
        }

        var missingQuest = _editModel.MissingQuests.FirstOrDefault(quest => quest.Id == _selectedMissingQuestId);
        if (missingQuest is null)
        {
            return;
        }

        _editModel.MissingQuests.Remove(missingQuest);
        // IsNew makes GetQuestPendingLabel describe the row as an addition, showing "Add and
        // start" until another action is picked.
        _editModel.Quests.Add(new ProfileQuestEditModel
        {
            Id = missingQuest.Id,
            Label = missingQuest.Label,
            Status = QuestStatusEnum.Started,
            IsNew = true
        });
        // Reassigns Quests to a new sorted list instead of sorting in place; OrderBy is stable, so
        // quests with equal labels keep their relative order.
        _editModel.Quests = _editModel.Quests
            .OrderBy(quest => quest.Label)
            .ToList();
        // Clearing the selection disables the Add button again.
        _selectedMissingQuestId = string.Empty;
    }

    /// <summary>
    /// Records the chosen action on the quest; nothing else on the row changes.
    /// </summary>
    private static void SetQuestAction(ProfileQuestEditModel quest, ProfileQuestEditAction action)
    {
        quest.PendingAction = action;
    }

    /// <summary>
    /// Clamps to this trader's range of 1..MaxLoyaltyLevel: with a maximum of 4, entering 0 stores
    /// 1 and entering 9 stores 4.
    /// </summary>
    private static void SetTraderLoyalty(ProfileTraderEditModel trader, int value)
    {
        trader.LoyaltyLevel = Math.Clamp(value, 1, trader.MaxLoyaltyLevel);
    }

    /// <summary>
    /// Uses UTC seconds, the unit that FormatUnixTimestamp reads.
    /// </summary>
    private static void ResupplyTraderNow(ProfileTraderEditModel trader)
    {
        trader.NextResupply = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    }

    /// <summary>
    /// Treats the value as Unix seconds, and zero or negative as unset, which shows "n/a".
    /// Fractions are rounded to whole seconds (12.6 becomes 13) and the time is shown in the local
    /// zone with its offset. Values outside the range DateTimeOffset accepts throw
    /// ArgumentOutOfRangeException and fall back to the raw number with no decimals.
    /// </summary>
    private static string FormatUnixTimestamp(double value)
    {
        if (value <= 0)
        {
            return "n/a";
        }

        try
        {
            var timestamp = DateTimeOffset.FromUnixTimeSeconds((long)Math.Round(value)).ToLocalTime();
            return timestamp.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.CurrentCulture);
        }
        catch (ArgumentOutOfRangeException)
        {
            return value.ToString("0", CultureInfo.CurrentCulture);
        }
    }

    private static string GetQuestPendingLabel(ProfileQuestEditModel quest)
    {
        // New quests read as additions: with no pending action or with Restart they show "Add and
        // start", and with AvailableForFinish they show "Add and mark ready to finish". Existing
        // quests show the chosen action or "No change".
        return quest.PendingAction switch
        {
            ProfileQuestEditAction.AvailableForFinish => quest.IsNew
                ? "Add and mark ready to finish"
                : "Available For Finish",
            ProfileQuestEditAction.Restart => quest.IsNew ? "Add and start" : "Restart",
            _ => quest.IsNew ? "Add and start" : "No change"
        };
    }

    private static string FormatQuestStatus(QuestStatusEnum status)
    {
        // Inserts spaces into multi-word status names; any other value, including ones not listed
        // here, shows the enum name unchanged.
        return status switch
        {
            QuestStatusEnum.AvailableForStart => "Available For Start",
            QuestStatusEnum.AvailableForFinish => "Available For Finish",
            QuestStatusEnum.FailRestartable => "Fail Restartable",
            QuestStatusEnum.MarkedAsFailed => "Marked As Failed",
            QuestStatusEnum.AvailableAfter => "Available After",
            _ => status.ToString()
        };
    }

    /// <summary>
    /// Arms are tested in order and the first match wins: an invalid profile is Error even when it
    /// is also wiped, a wiped one is Warning even without a character, and Info applies only to
    /// valid, unwiped profiles that have no character.
    /// </summary>
    private static Color GetStatusColor(ProfileSummary profile)
    {
        return profile switch
        {
            { IsInvalid: true } => Color.Error,
            { IsWiped: true } => Color.Warning,
            { HasCharacter: false } => Color.Info,
            _ => Color.Success
        };
    }
}
