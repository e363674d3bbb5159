/*
 * Renders the database browser sidebar: a table picker, a search box, one dropdown per filter of
 * the selected table, the current result count and a clear-filters button. The component keeps no
 * state of its own. Every shown value comes in through parameters, and every user change goes back
 * out through a callback, so the parent must store the new value and pass it back in before the
 * control shows it. Filter values are read and written by filter id through the GetFilterValue and
 * SetFilterValue delegates rather than through one parameter per filter. BuildRenderTree wraps the
 * output of BuildSidebarContent in a paper panel and a vertical stack.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using CydeLia.Server.Web.Models.Database;

namespace CydeLia.Server.Web.Components.Database;

public class DatabaseBrowserFilters : ComponentBase
{
    /// <summary>
    /// Inline SVG markup handed to MudBlazor as the icon of the search box adornment.
    /// </summary>
    private const string SearchIcon =
        "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M15.5 14h-.79l-.28-.27C15.41 12.59 16 11.11 16 9.5 16 5.91 13.09 3 9.5 3S3 5.91 3 9.5 5.91 16 9.5 16c1.61 0 3.09-.59 4.23-1.57l.27.28v.79l5 4.99L20.49 19l-4.99-5zm-6 0C7.01 14 5 11.99 5 9.5S7.01 5 9.5 5 14 7.01 14 9.5 11.99 14 9.5 14z\"/>";

    /// <summary>
    /// Inline SVG markup used as the start icon of the clear-filters button.
    /// </summary>
    private const string ClearFiltersIcon =
        "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><g><path d=\"M19.79,5.61C20.3,4.95,19.83,4,19,4H6.83l7.97,7.97L19.79,5.61z\"/><path d=\"M2.81,2.81L1.39,4.22L10,13v6c0,0.55,0.45,1,1,1h2c0.55,0,1-0.45,1-1v-2.17l5.78,5.78l1.41-1.41L2.81,2.81z\"/></g></g>";

    [Parameter]
    public IReadOnlyList<DatabaseTableDefinition> Tables { get; set; } = [];

    /// <summary>
    /// Drives the filter dropdowns and the caption under the result count. It is separate from
    /// SelectedTableId, so the parent has to keep the two pointing at the same table.
    /// </summary>
    [Parameter]
    public DatabaseTableDefinition SelectedTable { get; set; } = DatabaseTableDefinition.Empty;

    /// <summary>
    /// Bound to the table picker together with SelectedTableIdChanged; the picker only reports the
    /// new id and does not change this value itself.
    /// </summary>
    [Parameter]
    public string SelectedTableId { get; set; } = string.Empty;

    [Parameter]
    public EventCallback<string> SelectedTableIdChanged { get; set; }

    [Parameter]
    public string SearchText { get; set; } = string.Empty;

    [Parameter]
    public EventCallback<string> SearchTextChanged { get; set; }

    /// <summary>
    /// Shown as given in the result block, so any number formatting is up to the parent.
    /// </summary>
    [Parameter]
    public string ResultCountLabel { get; set; } = "0";

    /// <summary>
    /// Called once per filter on each render. The default returns an empty string, which matches
    /// the "all" item that every filter dropdown starts with, so with no delegate every filter
    /// shows that item.
    /// </summary>
    [Parameter]
    public Func<string, string> GetFilterValue { get; set; } = static _ => string.Empty;

    /// <summary>
    /// Called with the filter id and the newly chosen value. The default does nothing, so without a
    /// delegate the filter choices are dropped.
    /// </summary>
    [Parameter]
    public Func<string, string, Task> SetFilterValue { get; set; } = static (_, _) => Task.CompletedTask;

    [Parameter]
    public EventCallback OnClearFilters { get; set; }

    /// <summary>
    /// The sequence numbers passed to the builder must stay fixed for each call site so the render
    /// diff can match old and new frames. They continue from 7 into BuildSidebarContent, so any new
    /// call needs a number that no other call uses.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Elevation", 0);
        builder.AddComponentParameter(2, "Class", "database-sidebar alderel-panel pa-4");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(panel =>
        {
            panel.OpenComponent<MudStack>(4);
            panel.AddComponentParameter(5, "Spacing", 3);
            // Passing the method group as the child fragment means BuildSidebarContent runs each
            // time the stack renders its content, and it reads the current parameter values.
            panel.AddAttribute(6, "ChildContent", (RenderFragment)BuildSidebarContent);
            panel.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void BuildSidebarContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudText>(7);
        builder.AddComponentParameter(8, "Typo", Typo.h6);
        builder.AddAttribute(9, "ChildContent", (RenderFragment)(text => text.AddContent(10, "Table")));
        builder.CloseComponent();
        builder.AddMarkupContent(11, "\n\n        ");

        builder.OpenComponent<MudSelect<string>>(12);
        builder.AddComponentParameter(13, "Value", SelectedTableId);
        // The selection is forwarded straight to the parent; nothing here updates SelectedTableId.
        builder.AddComponentParameter(14, "ValueChanged", EventCallback.Factory.Create<string>(this, SelectedTableIdChanged));
        builder.AddComponentParameter(15, "Label", "Table");
        builder.AddComponentParameter(16, "Variant", Variant.Outlined);
        builder.AddComponentParameter(17, "Margin", Margin.Dense);
        builder.AddComponentParameter(18, "Dense", true);
        builder.AddComponentParameter(19, "Class", "database-header-table-select");
        builder.AddAttribute(20, "ChildContent", (RenderFragment)(options =>
        {
            // Adds one item per table, valued by Id and labelled by Name. An empty Tables list
            // leaves the picker without options.
            foreach (var table in Tables)
            {
                options.OpenComponent<MudSelectItem<string>>(21);
                options.AddComponentParameter(22, "Value", table.Id);
                options.AddAttribute(23, "ChildContent", (RenderFragment)(item => item.AddContent(24, table.Name)));
                options.CloseComponent();
            }
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(25, "\n\n        ");

        builder.OpenComponent<MudText>(26);
        builder.AddComponentParameter(27, "Typo", Typo.h6);
        builder.AddAttribute(28, "ChildContent", (RenderFragment)(text => text.AddContent(29, "Filters")));
        builder.CloseComponent();
        builder.AddMarkupContent(30, "\n\n        ");

        builder.OpenComponent<MudTextField<string>>(31);
        builder.AddComponentParameter(32, "Value", SearchText);
        builder.AddComponentParameter(33, "ValueChanged", EventCallback.Factory.Create<string>(this, SearchTextChanged));
        builder.AddComponentParameter(34, "Label", "Search");
        builder.AddComponentParameter(35, "Variant", Variant.Outlined);
        builder.AddComponentParameter(36, "Margin", Margin.Dense);
        // Immediate makes MudBlazor raise ValueChanged while the user types instead of on blur, so
        // SearchTextChanged can fire once per keystroke.
        builder.AddComponentParameter(37, "Immediate", true);
        builder.AddComponentParameter(38, "Adornment", Adornment.Start);
        builder.AddComponentParameter(39, "AdornmentIcon", SearchIcon);
        builder.CloseComponent();

        // Every dropdown in this loop reuses sequence numbers 40 to 55, so between renders the
        // dropdowns are matched by position. After a table switch, the earlier dropdowns are
        // reused in order.
        foreach (var filter in SelectedTable.Filters)
        {
            builder.OpenComponent<MudSelect<string>>(40);
            builder.AddComponentParameter(41, "Value", GetFilterValue(filter.Id));
            // The lambda captures this iteration's filter, so each dropdown reports its own filter
            // id. For example, picking "open" in a filter with id "status" calls
            // SetFilterValue("status", "open").
            builder.AddComponentParameter(42, "ValueChanged",
                EventCallback.Factory.Create<string>(this, new Func<string, Task>(value => SetFilterValue(filter.Id, value))));
            builder.AddComponentParameter(43, "Label", filter.Label);
            builder.AddComponentParameter(44, "Variant", Variant.Outlined);
            builder.AddComponentParameter(45, "Margin", Margin.Dense);
            builder.AddComponentParameter(46, "Dense", true);
            builder.AddAttribute(47, "ChildContent", (RenderFragment)(options =>
            {
                // The first item has an empty string value and the filter's AllLabel. Selecting it
                // sends an empty string to SetFilterValue, which matches what the default
                // GetFilterValue returns.
                options.OpenComponent<MudSelectItem<string>>(48);
                options.AddComponentParameter(49, "Value", string.Empty);
                options.AddAttribute(50, "ChildContent", (RenderFragment)(item => item.AddContent(51, filter.AllLabel)));
                options.CloseComponent();

                // Option values go to SetFilterValue unchanged; Labels are only displayed.
                foreach (var option in filter.Options)
                {
                    options.OpenComponent<MudSelectItem<string>>(52);
                    options.AddComponentParameter(53, "Value", option.Value);
                    options.AddAttribute(54, "ChildContent", (RenderFragment)(item => item.AddContent(55, option.Label)));
                    options.CloseComponent();
                }
            }));
            builder.CloseComponent();
        }

        builder.OpenComponent<MudDivider>(56);
        builder.CloseComponent();
        builder.AddMarkupContent(57, "\n\n        ");

        builder.OpenComponent<MudStack>(58);
        builder.AddComponentParameter(59, "Spacing", 1);
        builder.AddAttribute(60, "ChildContent", (RenderFragment)(result =>
        {
            result.OpenComponent<MudText>(61);
            result.AddComponentParameter(62, "Typo", Typo.subtitle2);
            result.AddAttribute(63, "ChildContent", (RenderFragment)(text => text.AddContent(64, "Current result")));
            result.CloseComponent();
            result.AddMarkupContent(65, "\n            ");

            result.OpenComponent<MudText>(66);
            result.AddComponentParameter(67, "Typo", Typo.h4);
            result.AddAttribute(68, "ChildContent", (RenderFragment)(text => text.AddContent(69, ResultCountLabel)));
            result.CloseComponent();
            result.AddMarkupContent(70, "\n            ");

            result.OpenComponent<MudText>(71);
            result.AddComponentParameter(72, "Typo", Typo.caption);
            result.AddComponentParameter(73, "Color", Color.Secondary);
            // The caption text comes from SelectedTable, not from ResultCountLabel, so both must
            // refer to the same table for the block to read correctly.
            result.AddAttribute(74, "ChildContent", (RenderFragment)(text => text.AddContent(75, SelectedTable.ResultLabel)));
            result.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(76, "\n\n        ");

        builder.OpenComponent<MudButton>(77);
        builder.AddComponentParameter(78, "Variant", Variant.Outlined);
        builder.AddComponentParameter(79, "Color", Color.Secondary);
        builder.AddComponentParameter(80, "StartIcon", ClearFiltersIcon);
        // The click only invokes OnClearFilters. Resetting the search text and the filter values
        // is left to the parent, which passes the cleared values back in.
        builder.AddComponentParameter(81, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClearFilters));
        builder.AddComponentParameter(82, "FullWidth", true);
        // The markup content keeps the surrounding newlines and spaces around the label text.
        builder.AddAttribute(83, "ChildContent", (RenderFragment)(label => label.AddMarkupContent(84, "\n            Clear filters\n        ")));
        builder.CloseComponent();
    }
}
