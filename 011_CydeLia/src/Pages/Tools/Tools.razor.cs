/*
 * Renders an authorized tools page with one tab for generating identifiers with the project's
 * MongoId type, listing them and copying them to the clipboard. The markup is built by hand
 * through a RenderTreeBuilder: BuildRenderTree nests the header and tabs, and the tab holds a
 * generator panel and a results panel, which draws one row per identifier. All of these read one
 * shared list of generated entries and a requested batch size, both held only in this component
 * instance. Button handlers change that list (insert a batch, mark an entry used, clear all, clear
 * used). Because each EventCallback is created with this component as receiver, the page
 * re-renders after each handler finishes, which refreshes the counters, the disabled states and
 * the rows.
 */
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Authorization;
using Microsoft.JSInterop;
using MudBlazor;
using CydeLia.Server.Core.Models.Common;
using CydeLia.Server.Web.Layout;
using CydeLia.Server.Web.Services;

namespace CydeLia.Server.Web.Pages.Tools;

/// <summary>
/// Access needs an authorized user, and the page is served at /tools inside the base MudBlazor
/// layout, as the routing and layout attributes state.
/// </summary>
[Authorize]
[Route("/tools")]
[Layout(typeof(BaseMudBlazorLayout))]
public class ToolsPage : ComponentBase
{
    /// <summary>
    /// Upper bound of one generation batch, shared by the numeric field's Max and the clamp in
    /// GenerateMongoIds so both limits stay equal.
    /// </summary>
    private const int MaxMongoIdBatchSize = 100;

    /// <summary>
    /// SVG path markup strings handed to MudIcon, MudButton and MudIconButton as their Icon or
    /// StartIcon value; each one is reused wherever the same glyph appears.
    /// </summary>
    private const string ToolsIcon =
        "<path clip-rule=\"evenodd\" d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M22.7 19l-9.1-9.1c.9-2.3.4-5-1.5-6.9-2-2-5-2.4-7.4-1.3L9 6 6 9 1.6 4.7C.4 7.1.9 10.1 2.9 12.1c1.9 1.9 4.6 2.4 6.9 1.5l9.1 9.1c.4.4 1 .4 1.4 0l2.3-2.3c.5-.4.5-1.1.1-1.4z\"/>";

    private const string FingerprintIcon =
        "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17.81 4.47c-.08 0-.16-.02-.23-.06C15.66 3.42 14 3 12.01 3c-1.98 0-3.86.47-5.57 1.41-.24.13-.54.04-.68-.2-.13-.24-.04-.55.2-.68C7.82 2.52 9.86 2 12.01 2c2.13 0 3.990.47 6.03 1.52.25.13.34.43.21.67-.09.18-.26.28-.44.28zM3.5 9.72c-.1 0-.2-.03-.29-.09-.23-.16-.28-.47-.12-.7.99-1.4 2.25-2.5 3.75-3.27C9.98 4.04 14 4.03 17.15 5.65c1.5.77 2.76 1.86 3.75 3.25.16.22.11.54-.12.7-.23.16-.54.11-.7-.12-.9-1.26-2.04-2.25-3.39-2.94-2.87-1.47-6.54-1.47-9.4.01-1.36.7-2.5 1.7-3.4 2.96-.08.14-.23.21-.39.21zm6.25 12.07c-.13 0-.26-.05-.35-.15-.87-.87-1.34-1.43-2.01-2.64-.69-1.23-1.05-2.73-1.05-4.34 0-2.970 2.54-5.39 5.66-5.39s5.66 2.42 5.66 5.39c0 .28-.22.5-.5.5s-.5-.22-.5-.5c0-2.42-2.09-4.39-4.66-4.39-2.57 0-4.66 1.97-4.66 4.39 0 1.44.32 2.77.93 3.85.64 1.15 1.08 1.64 1.85 2.42.19.2.19.51 0 .71-.11.1-.24.15-.37.15zm7.17-1.85c-1.19 0-2.24-.3-3.1-.89-1.49-1.01-2.38-2.65-2.38-4.39 0-.28.22-.5.5-.5s.5.22.5.5c0 1.41.72 2.74 1.94 3.56.71.48 1.54.71 2.54.71.24 0 .64-.03 1.04-.1.27-.05.53.13.58.41.05.27-.13.53-.41.58-.57.11-1.07.12-1.21.12zM14.91 22c-.04 0-.09-.01-.13-.02-1.59-.44-2.63-1.03-3.72-2.1-1.4-1.39-2.17-3.24-2.17-5.22 0-1.62 1.38-2.94 3.08-2.94 1.7 0 3.08 1.32 3.08 2.94 0 1.07.93 1.94 2.08 1.94s2.08-.87 2.08-1.94c0-3.77-3.25-6.83-7.25-6.83-2.84 0-5.44 1.58-6.61 4.03-.39.81-.59 1.76-.59 2.8 0 .78.07 2.01.67 3.61.1.26-.03.55-.29.64-.26.1-.55-.04-.64-.29-.49-1.31-.73-2.61-.73-3.96 0-1.2.23-2.29.68-3.24 1.33-2.79 4.28-4.6 7.51-4.6 4.55 0 8.25 3.51 8.25 7.83 0 1.62-1.38 2.94-3.08 2.94s-3.08-1.32-3.08-2.94c0-1.07-.93-1.94-2.08-1.94s-2.08.87-2.08 1.94c0 1.71.66 3.31 1.87 4.51.95.94 1.86 1.46 3.27 1.85.27.07.42.35.35.61-.05.23-.26.38-.47.38z\"/>";

    private const string AddIcon =
        "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 13h-6v6h-2v-6H5v-2h6V5h2v6h6v2z\"/>";

    private const string DeleteSweepIcon =
        "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M15 16h4v2h-4zm0-8h7v2h-7zm0 4h6v2h-6zM3 18c0 1.1.9 2 2 2h6c1.1 0 2-.9 2-2V8H3v10zM14 5h-3l-1-1H6L5 5H2v2h12z\"/>";

    private const string DoneAllIcon =
        "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M18 7l-1.41-1.41-6.34 6.34 1.41 1.41L18 7zm4.24-1.41L11.66 16.17 7.48 12l-1.41 1.41L11.66 19l12-12-1.42-1.41zM.41 13.41L6 19l1.41-1.41L1.830 12 .41 13.41z\"/>";

    /// <summary>
    /// Generated entries with the newest batch first; every counter, disabled state and row is
    /// derived from this list on each render.
    /// </summary>
    private readonly List<GeneratedMongoId> _mongoIds = new();
    /// <summary>
    /// Batch size bound to the quantity field; it starts at 1 and is clamped again before use,
    /// because the field's value can fall outside its Min and Max.
    /// </summary>
    private int _mongoIdCount = 1;

    /// <summary>
    /// Both services are set by the framework's injection before the first render, so the null!
    /// initializers are never read.
    /// </summary>
    [Inject]
    private WebLocalizationService WebLocalizationService { get; set; } = null!;

    [Inject]
    private IJSRuntime JSRuntime { get; set; } = null!;

    /// <summary>
    /// Counts entries not yet copied and formats them with "N0", giving group separators and no
    /// decimals, for example 1234 becomes "1,234" in a culture that uses commas.
    /// </summary>
    private string UnusedMongoIdCountLabel => _mongoIds.Count(id => !id.Used).ToString("N0");

    /// <summary>
    /// Sequence numbers here run 0 to 7 and stay fixed per source location so the diff can match
    /// frames between renders. Each ChildContent lambda gets its own builder, so numbering starts
    /// again at 0 inside it.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // The page title text comes from the localization lookup on every render, so a changed
        // language shows up on the next render.
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(title => title.AddContent(0, L("tools-page-title"))));
        builder.CloseComponent();

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "tools-page alderel-page");
        builder.OpenComponent<MudContainer>(4);
        builder.AddComponentParameter(5, "MaxWidth", MaxWidth.False);
        builder.AddComponentParameter(6, "Class", "tools-page-container pa-6");
        builder.AddComponentParameter(7, "ChildContent", (RenderFragment)(container =>
        {
            container.OpenComponent<MudStack>(0);
            container.AddComponentParameter(1, "Spacing", 4);
            container.AddComponentParameter(2, "ChildContent", (RenderFragment)(page =>
            {
                // Wrapping each helper call in a region gives it its own sequence space, so the
                // helpers' numbers starting at 0 cannot clash with this fragment's numbers.
                page.OpenRegion(0);
                BuildHeader(page);
                page.CloseRegion();

                page.OpenRegion(1);
                BuildTabs(page);
                page.CloseRegion();
            }));
            container.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Builds the header card: a title row with icon and heading, a subtitle, and two stat tiles on
    /// the right. The tile values are counted from _mongoIds each time this runs.
    /// </summary>
    private void BuildHeader(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Elevation", 0);
        builder.AddComponentParameter(2, "Class", "tools-header alderel-panel pa-5");
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudStack>(0);
            paper.AddComponentParameter(1, "Row", true);
            paper.AddComponentParameter(2, "AlignItems", AlignItems.Center);
            paper.AddComponentParameter(3, "Justify", Justify.SpaceBetween);
            paper.AddComponentParameter(4, "Class", "tools-header-content");
            paper.AddComponentParameter(5, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<MudStack>(0);
                content.AddComponentParameter(1, "Spacing", 1);
                content.AddComponentParameter(2, "ChildContent", (RenderFragment)(titles =>
                {
                    titles.OpenComponent<MudStack>(0);
                    titles.AddComponentParameter(1, "Row", true);
                    titles.AddComponentParameter(2, "AlignItems", AlignItems.Center);
                    titles.AddComponentParameter(3, "Spacing", 3);
                    titles.AddComponentParameter(4, "Class", "tools-title-row");
                    titles.AddComponentParameter(5, "ChildContent", (RenderFragment)(titleRow =>
                    {
                        titleRow.OpenComponent<MudIcon>(0);
                        titleRow.AddComponentParameter(1, "Icon", ToolsIcon);
                        titleRow.AddComponentParameter(2, "Color", Color.Warning);
                        titleRow.AddComponentParameter(3, "Size", Size.Large);
                        titleRow.CloseComponent();

                        AddText(titleRow, 4, Typo.h3, L("tools-page-heading"));
                    }));
                    titles.CloseComponent();

                    AddText(titles, 6, Typo.body2, L("tools-page-subtitle"));
                }));
                content.CloseComponent();

                content.OpenComponent<MudStack>(3);
                content.AddComponentParameter(4, "Row", true);
                content.AddComponentParameter(5, "Spacing", 2);
                content.AddComponentParameter(6, "Class", "tools-stat-stack");
                content.AddComponentParameter(7, "ChildContent", (RenderFragment)(stats =>
                {
                    // Generated is the list length and used is a Linq count over the Used flag,
                    // for example five entries with two copied show 5 and 2.
                    AddStat(stats, 0, L("tools-generated"), _mongoIds.Count.ToString("N0"));
                    AddStat(stats, 1, L("tools-used"), _mongoIds.Count(id => id.Used).ToString("N0"));
                }));
                content.CloseComponent();
            }));
            paper.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds a MudTabs container with one panel. Its content is a grid div holding the generator
    /// and results panels, each inside its own region.
    /// </summary>
    private void BuildTabs(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Elevation", 0);
        builder.AddComponentParameter(2, "Class", "tools-tabs-panel alderel-panel");
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudTabs>(0);
            paper.AddComponentParameter(1, "Class", "tools-tabs");
            paper.AddComponentParameter(2, "PanelClass", "tools-tab-panel");
            paper.AddComponentParameter(3, "Rounded", false);
            paper.AddComponentParameter(4, "Elevation", 0);
            paper.AddComponentParameter(5, "ChildContent", (RenderFragment)(tabs =>
            {
                tabs.OpenComponent<MudTabPanel>(0);
                tabs.AddComponentParameter(1, "Text", L("tools-mongoids-tab"));
                tabs.AddComponentParameter(2, "Icon", FingerprintIcon);
                tabs.AddComponentParameter(3, "ChildContent", (RenderFragment)(panel =>
                {
                    panel.OpenElement(0, "div");
                    panel.AddAttribute(1, "class", "tools-grid");

                    panel.OpenRegion(2);
                    BuildGeneratorPanel(panel);
                    panel.CloseRegion();

                    panel.OpenRegion(3);
                    BuildResultsPanel(panel);
                    panel.CloseRegion();

                    panel.CloseElement();
                }));
                tabs.CloseComponent();
            }));
            paper.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds the generator sidebar: the quantity field, the generate button and the clear-all
    /// button. The clear-all button is disabled while the list is empty.
    /// </summary>
    private void BuildGeneratorPanel(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Elevation", 0);
        builder.AddComponentParameter(2, "Class", "tools-sidebar alderel-panel pa-4");
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudStack>(0);
            paper.AddComponentParameter(1, "Spacing", 3);
            paper.AddComponentParameter(2, "ChildContent", (RenderFragment)(stack =>
            {
                AddText(stack, 0, Typo.h6, L("tools-mongoid-generator"));

                // Min, Max and Step limit what the field itself accepts. Immediate makes it push
                // values as they are typed rather than when focus leaves.
                stack.OpenComponent<MudNumericField<int>>(1);
                stack.AddComponentParameter(2, "Label", L("tools-quantity"));
                stack.AddComponentParameter(3, "Variant", Variant.Outlined);
                stack.AddComponentParameter(4, "Min", 1);
                stack.AddComponentParameter(5, "Max", MaxMongoIdBatchSize);
                stack.AddComponentParameter(6, "Step", 1);
                stack.AddComponentParameter(7, "Immediate", true);
                stack.AddComponentParameter(8, "Value", _mongoIdCount);
                // Stores the new quantity only; nothing is generated until the button is pressed.
                stack.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<int>(this, value => _mongoIdCount = value));
                stack.CloseComponent();

                stack.OpenComponent<MudStack>(10);
                stack.AddComponentParameter(11, "Row", true);
                stack.AddComponentParameter(12, "Spacing", 2);
                stack.AddComponentParameter(13, "Class", "tools-actions");
                stack.AddComponentParameter(14, "ChildContent", (RenderFragment)(actions =>
                {
                    actions.OpenComponent<MudTooltip>(0);
                    actions.AddComponentParameter(1, "Text", L("tools-generate-mongoids-tooltip"));
                    actions.AddComponentParameter(2, "ChildContent", (RenderFragment)(tooltip =>
                    {
                        tooltip.OpenComponent<MudButton>(0);
                        tooltip.AddComponentParameter(1, "Variant", Variant.Filled);
                        tooltip.AddComponentParameter(2, "Color", Color.Warning);
                        tooltip.AddComponentParameter(3, "Class", "tools-generate-button");
                        tooltip.AddComponentParameter(4, "StartIcon", AddIcon);
                        // GenerateMongoIds takes no event arguments, so the factory wraps it as a
                        // MouseEventArgs callback. The component re-renders once it returns.
                        tooltip.AddComponentParameter(5, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, GenerateMongoIds));
                        tooltip.AddComponentParameter(6, "ChildContent", (RenderFragment)(button => button.AddContent(0, L("tools-generate"))));
                        tooltip.CloseComponent();
                    }));
                    actions.CloseComponent();

                    actions.OpenComponent<MudTooltip>(3);
                    actions.AddComponentParameter(4, "Text", L("tools-clear-generated-ids"));
                    actions.AddComponentParameter(5, "ChildContent", (RenderFragment)(tooltip =>
                    {
                        tooltip.OpenComponent<MudIconButton>(0);
                        tooltip.AddComponentParameter(1, "Icon", DeleteSweepIcon);
                        tooltip.AddComponentParameter(2, "Variant", Variant.Outlined);
                        tooltip.AddComponentParameter(3, "Color", Color.Secondary);
                        // Disabled while the list is empty, so clearing only happens when there is
                        // something to remove.
                        tooltip.AddComponentParameter(4, "Disabled", !_mongoIds.Any());
                        tooltip.AddComponentParameter(5, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearMongoIds));
                        tooltip.AddComponentParameter(6, "AriaLabel", L("tools-clear-generated-ids"));
                        tooltip.CloseComponent();
                    }));
                    actions.CloseComponent();
                }));
                stack.CloseComponent();
            }));
            paper.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds the results card: a toolbar with heading, unused count and a clear-used button, then
    /// a scroll area showing either an empty-state message or one row per entry.
    /// </summary>
    private void BuildResultsPanel(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Elevation", 0);
        builder.AddComponentParameter(2, "Class", "tools-results alderel-panel pa-4");
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudStack>(0);
            paper.AddComponentParameter(1, "Spacing", 3);
            paper.AddComponentParameter(2, "Class", "tools-results-stack");
            paper.AddComponentParameter(3, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<MudStack>(0);
                stack.AddComponentParameter(1, "Row", true);
                stack.AddComponentParameter(2, "AlignItems", AlignItems.Center);
                stack.AddComponentParameter(3, "Justify", Justify.SpaceBetween);
                stack.AddComponentParameter(4, "Class", "tools-section-toolbar");
                stack.AddComponentParameter(5, "ChildContent", (RenderFragment)(toolbar =>
                {
                    toolbar.OpenComponent<MudStack>(0);
                    toolbar.AddComponentParameter(1, "Spacing", 0);
                    toolbar.AddComponentParameter(2, "ChildContent", (RenderFragment)(heading =>
                    {
                        AddText(heading, 0, Typo.h6, L("tools-generated-mongoids"));
                        // The caption joins the formatted unused count and a localized suffix with
                        // a single space, for example "3 " plus the suffix text.
                        AddText(heading, 1, Typo.caption, UnusedMongoIdCountLabel + " " + L("tools-unused-count"));
                    }));
                    toolbar.CloseComponent();

                    toolbar.OpenComponent<MudTooltip>(3);
                    toolbar.AddComponentParameter(4, "Text", L("tools-clear-used-ids"));
                    toolbar.AddComponentParameter(5, "ChildContent", (RenderFragment)(tooltip =>
                    {
                        tooltip.OpenComponent<MudIconButton>(0);
                        tooltip.AddComponentParameter(1, "Icon", DoneAllIcon);
                        tooltip.AddComponentParameter(2, "Variant", Variant.Outlined);
                        tooltip.AddComponentParameter(3, "Color", Color.Secondary);
                        // Enabled only when at least one entry has been copied, since
                        // ClearUsedMongoIds would remove nothing otherwise.
                        tooltip.AddComponentParameter(4, "Disabled", !_mongoIds.Any(id => id.Used));
                        tooltip.AddComponentParameter(5, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearUsedMongoIds));
                        tooltip.AddComponentParameter(6, "AriaLabel", L("tools-clear-used-ids"));
                        tooltip.CloseComponent();
                    }));
                    toolbar.CloseComponent();
                }));
                stack.CloseComponent();

                stack.OpenElement(6, "div");
                stack.AddAttribute(7, "class", "tools-id-scroll");
                // The two branches use separate sequence numbers (8 to 12 and 13 to 15), so the
                // diff treats the empty state and the list as different frames when the page
                // switches between them.
                if (_mongoIds.Count == 0)
                {
                    stack.OpenComponent<MudStack>(8);
                    stack.AddComponentParameter(9, "AlignItems", AlignItems.Center);
                    stack.AddComponentParameter(10, "Justify", Justify.Center);
                    stack.AddComponentParameter(11, "Class", "tools-empty-state");
                    stack.AddComponentParameter(12, "ChildContent", (RenderFragment)(empty =>
                    {
                        empty.OpenComponent<MudIcon>(0);
                        empty.AddComponentParameter(1, "Icon", FingerprintIcon);
                        empty.AddComponentParameter(2, "Color", Color.Warning);
                        empty.AddComponentParameter(3, "Size", Size.Large);
                        empty.CloseComponent();

                        AddText(empty, 4, Typo.h6, L("tools-no-mongoids-generated"));
                    }));
                    stack.CloseComponent();
                }
                else
                {
                    stack.OpenElement(13, "div");
                    stack.AddAttribute(14, "class", "tools-id-list");
                    // Every row reuses region sequence 15, so the diff matches rows by their
                    // position in the list. Inserting a batch at the front therefore updates the
                    // existing row frames in place with new values.
                    foreach (var mongoId in _mongoIds)
                    {
                        stack.OpenRegion(15);
                        BuildMongoIdRow(stack, mongoId);
                        stack.CloseRegion();
                    }
                    stack.CloseElement();
                }
                stack.CloseElement();
            }));
            paper.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Draws one clickable entry: a tooltip around a native button with a state icon, the value in
    /// monospace text and a used or unused chip. The class, icon, chip color and tooltip text all
    /// follow the entry's Used flag.
    /// </summary>
    private void BuildMongoIdRow(RenderTreeBuilder builder, GeneratedMongoId mongoId)
    {
        builder.OpenComponent<MudTooltip>(0);
        builder.AddComponentParameter(1, "Text", GetMongoIdTooltip(mongoId));
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(tooltip =>
        {
            // An explicit type of "button" keeps the element from acting as a submit button if it
            // ever sits inside a form.
            tooltip.OpenElement(0, "button");
            tooltip.AddAttribute(1, "type", "button");
            tooltip.AddAttribute(2, "class", GetMongoIdClass(mongoId));
            // The closure captures this row's entry object, so a click marks that same instance in
            // _mongoIds as used.
            tooltip.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CopyMongoId(mongoId)));

            tooltip.OpenElement(4, "span");
            tooltip.AddAttribute(5, "class", "tools-id-main");
            tooltip.OpenComponent<MudIcon>(6);
            tooltip.AddComponentParameter(7, "Icon", GetMongoIdIcon(mongoId));
            tooltip.AddComponentParameter(8, "Size", Size.Small);
            tooltip.CloseComponent();
            tooltip.OpenElement(9, "span");
            tooltip.AddAttribute(10, "class", "tools-mongo-id alderel-mono");
            tooltip.AddContent(11, mongoId.Value);
            tooltip.CloseElement();
            tooltip.CloseElement();

            tooltip.OpenComponent<MudChip<string>>(12);
            tooltip.AddComponentParameter(13, "Size", Size.Small);
            tooltip.AddComponentParameter(14, "Color", GetMongoIdChipColor(mongoId));
            tooltip.AddComponentParameter(15, "Class", "tools-id-chip");
            // Chip label is chosen per render from the Used flag, reusing the same "tools-used"
            // key as the header stat.
            tooltip.AddComponentParameter(16, "ChildContent", (RenderFragment)(chip => chip.AddContent(0, mongoId.Used ? L("tools-used") : L("tools-unused"))));
            tooltip.CloseComponent();

            tooltip.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders one label-and-value tile inside a region at the caller's sequence, so several tiles
    /// can be added at consecutive numbers such as 0 and 1.
    /// </summary>
    private static void AddStat(RenderTreeBuilder builder, int sequence, string label, string value)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Elevation", 0);
        builder.AddComponentParameter(2, "Class", "tools-stat alderel-panel pa-3");
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(stat =>
        {
            AddText(stat, 0, Typo.caption, label);
            AddText(stat, 1, Typo.h5, value);
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders a MudText with the given typography inside a region, letting callers place text at
    /// any sequence without reserving room for the component's inner frames.
    /// </summary>
    private static void AddText(RenderTreeBuilder builder, int sequence, Typo typo, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", typo);
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(content => content.AddContent(0, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Creates a batch of new identifiers and puts them ahead of existing ones. The list is never
    /// deduplicated; each entry takes the string form of a freshly constructed MongoId.
    /// </summary>
    private void GenerateMongoIds()
    {
        // Writes the clamped value back into the field, so the numeric input shows the size
        // actually used. For example 250 becomes 100 and 0 or a negative number becomes 1.
        _mongoIdCount = Math.Clamp(_mongoIdCount, 1, MaxMongoIdBatchSize);

        var generatedIds = Enumerable
            .Range(0, _mongoIdCount)
            .Select(_ => new GeneratedMongoId(new MongoId().ToString()))
            .ToList();

        // Inserting the whole batch at index 0 keeps the batch in creation order while putting it
        // above older entries. For example [A, B] plus a batch of two gives [N1, N2, A, B].
        _mongoIds.InsertRange(0, generatedIds);
    }

    /// <summary>
    /// Copies the value through the browser clipboard API via JS interop, then marks the entry
    /// used. The re-render after the callback shows the new state.
    /// </summary>
    private async Task CopyMongoId(GeneratedMongoId mongoId)
    {
        await JSRuntime.InvokeVoidAsync("navigator.clipboard.writeText", mongoId.Value);
        // Set only after the interop call completes; if that call throws, the exception leaves
        // this method and the entry stays unused.
        mongoId.Used = true;
    }

    /// <summary>
    /// Removes every entry whether used or not, which also resets both header counters to zero.
    /// </summary>
    private void ClearMongoIds()
    {
        _mongoIds.Clear();
    }

    /// <summary>
    /// Removes only copied entries and keeps the relative order of the unused ones, for example [N1
    /// used, N2, A used] becomes [N2].
    /// </summary>
    private void ClearUsedMongoIds()
    {
        _mongoIds.RemoveAll(mongoId => mongoId.Used);
    }

    /// <summary>
    /// Adds the used modifier class to the base row class so styles can mark copied rows, for
    /// example "tools-id-row tools-id-row-used".
    /// </summary>
    private static string GetMongoIdClass(GeneratedMongoId mongoId)
    {
        return mongoId.Used ? "tools-id-row tools-id-row-used" : "tools-id-row";
    }

    /// <summary>
    /// Picks one of two SVG path strings by the Used flag, so the row icon changes once the entry
    /// is copied.
    /// </summary>
    private static string GetMongoIdIcon(GeneratedMongoId mongoId)
    {
        return mongoId.Used
            ? "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm-2 15-5-5 1.41-1.41L10 14.17l7.59-7.59L19 8l-9 9z\"/>"
            : "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M16 1H4c-1.1 0-2 .9-2 2v14h2V3h12V1zm3 4H8c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h11c1.1 0 2-.9 2-2V7c0-1.1-.9-2-2-2zm0 16H8V7h11v14z\"/>";
    }

    /// <summary>
    /// Success color for copied entries and Info for unused ones, matching the chip text chosen in
    /// BuildMongoIdRow.
    /// </summary>
    private static Color GetMongoIdChipColor(GeneratedMongoId mongoId)
    {
        return mongoId.Used ? Color.Success : Color.Info;
    }

    /// <summary>
    /// Tooltip text depends on state, using a different localization key once the value has been
    /// copied.
    /// </summary>
    private string GetMongoIdTooltip(GeneratedMongoId mongoId)
    {
        return mongoId.Used ? L("tools-copy-mongoid-again") : L("tools-copy-mongoid");
    }

    /// <summary>
    /// Every visible label goes through this lookup by key on each render; nothing is cached in the
    /// component.
    /// </summary>
    private string L(string key)
    {
        return WebLocalizationService.GetText(key);
    }

    /// <summary>
    /// Mutable per-entry record. Rows, click closures and list filters all share the same
    /// instances, so setting Used through one reference is seen by every reader.
    /// </summary>
    private sealed class GeneratedMongoId
    {
        public GeneratedMongoId(string value)
        {
            Value = value;
        }

        public string Value { get; }

        /// <summary>
        /// Starts false and is set to true only by CopyMongoId; no code path resets it to false.
        /// </summary>
        public bool Used { get; set; }
    }
}
