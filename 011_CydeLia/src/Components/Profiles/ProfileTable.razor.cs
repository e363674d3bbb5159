/*
 * Renders a panel that lists profile summaries in a paged, virtualized MudBlazor table, with two
 * toolbar buttons and four action buttons on each row, built directly with RenderTreeBuilder. The
 * parent owns all state: Profiles, SelectedProfileId and IsBusy come in as parameters, and every
 * action is raised back through an EventCallback, so the component never changes data itself.
 * BuildRenderTree wraps BuildPanel in a MudPaper, BuildPanel stacks the toolbar above the table,
 * and the table is given BuildHeader, BuildRow and BuildPager as its fragments. A row click raises
 * SelectedProfileChanged, and the row whose Id equals SelectedProfileId gets a highlight class,
 * while IsBusy disables every button.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using CydeLia.Server.Web.Models.Profiles;

namespace CydeLia.Server.Web.Components.Profiles;

/// <summary>
/// Table for local profiles and their tool actions.
/// </summary>
public class ProfileTable : ComponentBase
{
    /// <summary>
    /// SVG markup passed as the Icon parameter of MudIconButton. SaveIcon is shared by the toolbar
    /// save-all button and the per-row save button.
    /// </summary>
    private const string RefreshIcon =
        "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17.65 6.35C16.2 4.9 14.21 4 12 4c-4.42 0-7.99 3.58-7.99 8s3.57 8 7.99 8c3.73 0 6.84-2.55 7.73-6h-2.08c-.82 2.33-3.04 4-5.65 4-3.31 0-6-2.69-6-6s2.69-6 6-6c1.66 0 3.14.69 4.22 1.78L13 11h7V4l-2.35 2.35z\"/>";

    private const string SaveIcon =
        "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17 3H5c-1.11 0-2 .9-2 2v14c0 1.1.89 2 2 2h14c1.1 0 2-.9 2-2V7l-4-4zm-5 16c-1.66 0-3-1.34-3-3s1.34-3 3-3 3 1.34 3 3-1.34 3-3 3zm3-10H5V5h10v4z\"/>";

    private const string MessageIcon =
        "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 4H4c-1.1 0-1.99.9-1.99 2L2 18c0 1.1.9 2 2 2h16c1.1 0 2-.9 2-2V6c0-1.1-.9-2-2-2zm0 4l-8 5-8-5V6l8 5 8-5v2z\"/>";

    private const string DownloadIcon =
        "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M5,20h14v-2H5V20z M19,9h-4V3H9v6H5l7,7L19,9z\"/></g>";

    private const string ReloadIcon =
        "<g><path d=\"M0,0h24v24H0V0z\" fill=\"none\"/></g><g><g><path d=\"M12,5V2L8,6l4,4V7c3.31,0,6,2.69,6,6c0,2.97-2.17,5.43-5,5.91v2.02c3.95-0.49,7-3.85,7-7.93C20,8.58,16.42,5,12,5z\"/><path d=\"M6,13c0-1.65,0.67-3.15,1.76-4.24L6.34,7.34C4.9,8.79,4,10.79,4,13c0,4.08,3.05,7.44,7,7.93v-2.02 C8.17,18.43,6,15.97,6,13z\"/></g></g>";

    /// <summary>
    /// Loaded profile summaries.
    /// </summary>
    [Parameter]
    public IReadOnlyList<ProfileSummary> Profiles { get; set; } = [];

    /// <summary>
    /// Selected profile ID.
    /// </summary>
    [Parameter]
    public string? SelectedProfileId { get; set; }

    /// <summary>
    /// Whether a profile operation is running.
    /// </summary>
    [Parameter]
    public bool IsBusy { get; set; }

    /// <summary>
    /// Fires when refresh is requested.
    /// </summary>
    [Parameter]
    public EventCallback OnRefresh { get; set; }

    /// <summary>
    /// Fires when save-all is requested.
    /// </summary>
    [Parameter]
    public EventCallback OnSaveAll { get; set; }

    /// <summary>
    /// Fires when messages should be cleared for a profile.
    /// </summary>
    [Parameter]
    public EventCallback<ProfileSummary> OnClearMessages { get; set; }

    /// <summary>
    /// Fires when a profile should be saved.
    /// </summary>
    [Parameter]
    public EventCallback<ProfileSummary> OnSaveProfile { get; set; }

    /// <summary>
    /// Fires when a profile should be reloaded from disk.
    /// </summary>
    [Parameter]
    public EventCallback<ProfileSummary> OnReloadProfile { get; set; }

    /// <summary>
    /// Fires when the selected profile changes.
    /// </summary>
    [Parameter]
    public EventCallback<ProfileSummary?> SelectedProfileChanged { get; set; }

    /// <summary>
    /// The outer panel is a MudPaper with no elevation. Its child content is the BuildPanel method
    /// group cast to RenderFragment, so the whole panel is rebuilt on each render of this
    /// component.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Elevation", 0);
        builder.AddComponentParameter(2, "Class", "profiles-results alderel-panel pa-4");
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)BuildPanel);
        builder.CloseComponent();
    }

    private void BuildPanel(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Spacing", 3);
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(content =>
        {
            // Each region gets its own sequence numbering, so BuildToolbar and BuildTable can both
            // start at 0 without their frames colliding during diffing.
            content.OpenRegion(0);
            BuildToolbar(content);
            content.CloseRegion();

            content.OpenRegion(1);
            BuildTable(content);
            content.CloseRegion();
        }));
        builder.CloseComponent();
    }

    private void BuildToolbar(RenderTreeBuilder builder)
    {
        // A row stack that holds the heading block and the action buttons, spread to opposite ends
        // by SpaceBetween and centred vertically.
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Row", true);
        builder.AddComponentParameter(2, "AlignItems", (AlignItems?)AlignItems.Center);
        builder.AddComponentParameter(3, "Justify", (Justify?)Justify.SpaceBetween);
        builder.AddComponentParameter(4, "Class", "profiles-section-toolbar");
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(toolbar =>
        {
            toolbar.OpenComponent<MudStack>(0);
            toolbar.AddComponentParameter(1, "Spacing", 0);
            toolbar.AddComponentParameter(2, "ChildContent", (RenderFragment)(heading =>
            {
                heading.OpenComponent<MudText>(0);
                heading.AddComponentParameter(1, "Typo", Typo.h6);
                heading.AddComponentParameter(2, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Profiles")));
                heading.CloseComponent();

                // Numbering continues at 3 because the first MudText used 0–2, and sequence
                // numbers inside one fragment must stay distinct.
                heading.OpenComponent<MudText>(3);
                heading.AddComponentParameter(4, "Typo", Typo.caption);
                heading.AddComponentParameter(5, "ChildContent", (RenderFragment)(text =>
                {
                    // N0 formats the count with the current culture's group separator and no
                    // decimals. For example, 1234 profiles shows as "1,234 local profiles loaded"
                    // under an en-US culture.
                    text.AddContent(0, Profiles.Count.ToString("N0"));
                    text.AddContent(1, " local profiles loaded");
                }));
                heading.CloseComponent();
            }));
            toolbar.CloseComponent();

            toolbar.OpenComponent<MudStack>(3);
            toolbar.AddComponentParameter(4, "Row", true);
            toolbar.AddComponentParameter(5, "Spacing", 1);
            toolbar.AddComponentParameter(6, "Class", "profiles-actions");
            toolbar.AddComponentParameter(7, "ChildContent", (RenderFragment)(actions =>
            {
                // The values 0 and 1 become the region sequences for the two buttons, so the
                // helper's internal numbering can repeat safely.
                AddToolbarButton(actions, 0, "Refresh list", RefreshIcon, OnRefresh, "Refresh profiles");
                AddToolbarButton(actions, 1, "Save all profiles", SaveIcon, OnSaveAll, "Save all profiles");
            }));
            toolbar.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Adapts a parameterless EventCallback to the EventCallback&lt;MouseEventArgs&gt; that
    /// MudIconButton's OnClick takes. The button is disabled while IsBusy is true, so a refresh or
    /// save-all cannot be started during a running operation.
    /// </summary>
    private void AddToolbarButton(RenderTreeBuilder builder, int sequence, string tooltip, string icon, EventCallback onClick, string ariaLabel)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudTooltip>(0);
        builder.AddComponentParameter(1, "Text", tooltip);
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudIconButton>(0);
            content.AddComponentParameter(1, "Icon", icon);
            content.AddComponentParameter(2, "Variant", Variant.Outlined);
            content.AddComponentParameter(3, "Color", Color.Secondary);
            content.AddComponentParameter(4, "Disabled", IsBusy);
            content.AddComponentParameter(5, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
            content.AddComponentParameter(6, "AriaLabel", ariaLabel);
            content.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void BuildTable(RenderTreeBuilder builder)
    {
        // Fixed header plus a fixed height gives a scrolling body whose height follows the
        // viewport. For example, a 1000px-high window gives a 680px table area. Virtualize renders
        // only the rows near the visible area.
        builder.OpenComponent<MudTable<ProfileSummary>>(0);
        builder.AddComponentParameter(1, "Items", (IEnumerable<ProfileSummary>)Profiles);
        builder.AddComponentParameter(2, "Dense", true);
        builder.AddComponentParameter(3, "Hover", true);
        builder.AddComponentParameter(4, "Bordered", false);
        builder.AddComponentParameter(5, "Striped", true);
        builder.AddComponentParameter(6, "FixedHeader", true);
        builder.AddComponentParameter(7, "Height", "calc(100vh - 320px)");
        builder.AddComponentParameter(8, "Virtualize", true);
        // MudTable calls this for each row with the item and its index, and GetProfileRowClass
        // ignores the index.
        builder.AddComponentParameter(9, "RowClassFunc", new Func<ProfileSummary, int, string>(GetProfileRowClass));
        // Row clicks go to SelectProfile, which only forwards the clicked item to the parent.
        builder.AddComponentParameter(10, "OnRowClick", EventCallback.Factory.Create<TableRowClickEventArgs<ProfileSummary>>(
            this, new Func<TableRowClickEventArgs<ProfileSummary>, Task>(SelectProfile)));
        builder.AddComponentParameter(11, "HeaderContent", (RenderFragment)BuildHeader);
        builder.AddComponentParameter(12, "RowTemplate", (RenderFragment<ProfileSummary>)BuildRow);
        builder.AddComponentParameter(13, "PagerContent", (RenderFragment)BuildPager);
        builder.CloseComponent();
    }

    /// <summary>
    /// Seven titled columns and one untitled MudTh for the action column, matching the eight cells
    /// BuildRow emits per profile.
    /// </summary>
    private static void BuildHeader(RenderTreeBuilder builder)
    {
        AddHeaderCell(builder, 0, "Username");
        AddHeaderCell(builder, 1, "Nickname");
        AddHeaderCell(builder, 2, "Side");
        AddHeaderCell(builder, 3, "Edition");
        AddHeaderCell(builder, 4, "Level");
        AddHeaderCell(builder, 5, "Status");
        AddHeaderCell(builder, 6, "Profile ID");

        builder.OpenComponent<MudTh>(7);
        builder.CloseComponent();
    }

    /// <summary>
    /// The region keeps this cell's internal numbering (0–1) from clashing with the other calls
    /// that share the same header fragment.
    /// </summary>
    private static void AddHeaderCell(RenderTreeBuilder builder, int sequence, string title)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudTh>(0);
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(content => content.AddContent(0, title)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Returns a fragment that captures this row's profile. MudTable invokes it once per displayed
    /// item, and each lambda below reads that captured profile.
    /// </summary>
    private RenderFragment BuildRow(ProfileSummary profile) => builder =>
    {
        AddCell(builder, 0, "Username", cell =>
        {
            cell.OpenComponent<MudText>(0);
            cell.AddComponentParameter(1, "Typo", Typo.body2);
            cell.AddComponentParameter(2, "Class", "profiles-row-title");
            cell.AddComponentParameter(3, "ChildContent", (RenderFragment)(text => text.AddContent(0, profile.Username)));
            cell.CloseComponent();
        });
        AddCell(builder, 1, "Nickname", cell => cell.AddContent(0, profile.Nickname));
        AddCell(builder, 2, "Side", cell => cell.AddContent(0, profile.Side));
        AddCell(builder, 3, "Edition", cell => cell.AddContent(0, profile.Edition));
        AddCell(builder, 4, "Level", cell => cell.AddContent(0, profile.LevelLabel));
        AddCell(builder, 5, "Status", cell =>
        {
            cell.OpenComponent<MudChip<string>>(0);
            cell.AddComponentParameter(1, "Size", (Size?)Size.Small);
            // The chip colour comes from GetStatusColor, and its label is the Status text.
            cell.AddComponentParameter(2, "Color", (Color?)GetStatusColor(profile));
            cell.AddComponentParameter(3, "ChildContent", (RenderFragment)(chip => chip.AddContent(0, profile.Status)));
            cell.CloseComponent();
        });
        AddCell(builder, 6, "Profile ID", cell =>
        {
            cell.OpenComponent<MudText>(0);
            cell.AddComponentParameter(1, "Typo", Typo.caption);
            cell.AddComponentParameter(2, "Class", "profiles-mono");
            cell.AddComponentParameter(3, "ChildContent", (RenderFragment)(text => text.AddContent(0, profile.Id)));
            cell.CloseComponent();
        });
        // A null data label makes AddCell skip DataLabel for the action column.
        AddCell(builder, 7, null, cell =>
        {
            cell.OpenComponent<MudStack>(0);
            cell.AddComponentParameter(1, "Row", true);
            cell.AddComponentParameter(2, "Spacing", 1);
            cell.AddComponentParameter(3, "Justify", (Justify?)Justify.FlexEnd);
            cell.AddComponentParameter(4, "ChildContent", (RenderFragment)(actions =>
            {
                // Clear, save and reload each pass the row's profile to the matching parent
                // callback. Download has no click handler and navigates by href instead.
                AddRowButton(actions, 0, "Clear Messages", MessageIcon, "Clear Messages",
                    () => OnClearMessages.InvokeAsync(profile), null);
                AddRowButton(actions, 1, "Save profile", SaveIcon, "Save profile",
                    () => OnSaveProfile.InvokeAsync(profile), null);
                AddRowButton(actions, 2, "Download profile", DownloadIcon, "Download profile",
                    null, GetDownloadUrl(profile));
                AddRowButton(actions, 3, "Reload profile from disk", ReloadIcon, "Reload profile",
                    () => OnReloadProfile.InvokeAsync(profile), null);
            }));
            cell.CloseComponent();
        });
    };

    /// <summary>
    /// DataLabel is added only when given, so sequence 1 is sometimes absent. That is allowed
    /// because sequence numbers need to be fixed per call site, not contiguous.
    /// </summary>
    private static void AddCell(RenderTreeBuilder builder, int sequence, string? dataLabel, RenderFragment content)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudTd>(0);
        if (dataLabel is not null)
        {
            builder.AddComponentParameter(1, "DataLabel", dataLabel);
        }

        builder.AddComponentParameter(2, "ChildContent", content);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// onClick and href are each optional and emitted only when non-null. The row actions pass one
    /// or the other: download passes an href, and the rest pass a click handler.
    /// </summary>
    private void AddRowButton(RenderTreeBuilder builder, int sequence, string tooltip, string icon, string ariaLabel, Func<Task>? onClick, string? href)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudTooltip>(0);
        builder.AddComponentParameter(1, "Text", tooltip);
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(0, "span");
            // The wrapping span stops click events from bubbling to the table row. Without it,
            // pressing an action button would also fire OnRowClick and change the selection.
            content.AddEventStopPropagationAttribute(1, "onclick", true);
            content.OpenComponent<MudIconButton>(2);
            content.AddComponentParameter(3, "Icon", icon);
            content.AddComponentParameter(4, "Size", Size.Small);
            content.AddComponentParameter(5, "Color", Color.Secondary);
            // Like the toolbar buttons, every row button, including download, is disabled while
            // IsBusy is true.
            content.AddComponentParameter(6, "Disabled", IsBusy);
            if (onClick is not null)
            {
                content.AddComponentParameter(7, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
            }

            if (href is not null)
            {
                content.AddComponentParameter(8, "Href", href);
            }

            content.AddComponentParameter(9, "AriaLabel", ariaLabel);
            content.CloseComponent();
            content.CloseElement();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private static void BuildPager(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudTablePager>(0);
        // The page sizes offered in the pager's selector.
        builder.AddComponentParameter(1, "PageSizeOptions", new[] { 25, 50, 100 });
        builder.CloseComponent();
    }

    /// <summary>
    /// A click with no item is ignored. The component never sets SelectedProfileId itself, so the
    /// highlight moves only after the parent handles SelectedProfileChanged and passes the new ID
    /// back down.
    /// </summary>
    private Task SelectProfile(TableRowClickEventArgs<ProfileSummary> args)
    {
        if (args.Item is null)
        {
            return Task.CompletedTask;
        }

        return SelectedProfileChanged.InvokeAsync(args.Item);
    }

    private string GetProfileRowClass(ProfileSummary profile, int _)
    {
        // Uses string equality on the Id. When SelectedProfileId is null, no row matches unless a
        // profile's Id is also null.
        return profile.Id == SelectedProfileId ? "profiles-selected-row" : string.Empty;
    }

    private static string GetDownloadUrl(ProfileSummary profile)
    {
        // Inserts the Id into the path as is. For example, Id "abc" yields
        // "/profiles/abc/download".
        return $"/profiles/{profile.Id}/download";
    }

    /// <summary>
    /// Checks run in priority order: invalid, then wiped, then no character. A profile that is both
    /// invalid and wiped therefore shows Error, and only a profile passing all three checks shows
    /// Success.
    /// </summary>
    private static Color GetStatusColor(ProfileSummary profile)
    {
        if (profile.IsInvalid)
        {
            return Color.Error;
        }

        if (profile.IsWiped)
        {
            return Color.Warning;
        }

        if (!profile.HasCharacter)
        {
            return Color.Info;
        }

        return Color.Success;
    }
}
