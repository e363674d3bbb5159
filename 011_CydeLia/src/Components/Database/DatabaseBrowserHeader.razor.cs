/*
 * Renders the header of the database browser for one table: a title block with the table name and
 * its description, and a row of stat tiles. Everything comes from the single Table parameter, so
 * the header changes only when the parent passes a different definition, and it raises no events.
 * BuildRenderTree builds the outer paper and a horizontal stack with space between its items. It
 * then hands the stack's content to BuildHeaderContent, whose title block and stat row become the
 * two ends of that row.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;
using CydeLia.Server.Web.Models.Database;

namespace CydeLia.Server.Web.Components.Database;

public class DatabaseBrowserHeader : ComponentBase
{
    [Parameter]
    public DatabaseTableDefinition Table { get; set; } = DatabaseTableDefinition.Empty;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Elevation", 0);
        builder.AddComponentParameter(2, "Class", "database-header alderel-panel pa-5");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(panel =>
        {
            panel.OpenComponent<MudStack>(4);
            panel.AddComponentParameter(5, "Row", true);
            panel.AddComponentParameter(6, "AlignItems", AlignItems.Center);
            // SpaceBetween pushes the title block to one end of the row and the stat row to the
            // other.
            panel.AddComponentParameter(7, "Justify", Justify.SpaceBetween);
            panel.AddComponentParameter(8, "Class", "database-header-content");
            // The sequence numbers continue from 10 in BuildHeaderContent. They must stay fixed
            // per call site for the render diff, so any new frame needs a number that is not
            // already used.
            panel.AddAttribute(9, "ChildContent", (RenderFragment)BuildHeaderContent);
            panel.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void BuildHeaderContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(10);
        builder.AddComponentParameter(11, "Spacing", 1);
        builder.AddAttribute(12, "ChildContent", (RenderFragment)(titleBlock =>
        {
            titleBlock.OpenComponent<MudStack>(13);
            titleBlock.AddComponentParameter(14, "Row", true);
            titleBlock.AddComponentParameter(15, "AlignItems", AlignItems.Center);
            titleBlock.AddComponentParameter(16, "Spacing", 3);
            titleBlock.AddComponentParameter(17, "Class", "database-title-row");
            titleBlock.AddAttribute(18, "ChildContent", (RenderFragment)(titleRow =>
            {
                titleRow.OpenComponent<MudText>(19);
                titleRow.AddComponentParameter(20, "Typo", Typo.h3);
                titleRow.AddAttribute(21, "ChildContent", (RenderFragment)(text => text.AddContent(22, Table.Name)));
                titleRow.CloseComponent();
            }));
            titleBlock.CloseComponent();
            titleBlock.AddMarkupContent(23, "\n            ");

            titleBlock.OpenComponent<MudText>(24);
            titleBlock.AddComponentParameter(25, "Typo", Typo.body2);
            titleBlock.AddComponentParameter(26, "Color", Color.Secondary);
            titleBlock.AddAttribute(27, "ChildContent", (RenderFragment)(text => text.AddContent(28, Table.Description)));
            titleBlock.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(29, "\n\n        ");

        builder.OpenComponent<MudStack>(30);
        builder.AddComponentParameter(31, "Row", true);
        builder.AddComponentParameter(32, "Spacing", 2);
        builder.AddComponentParameter(33, "Class", "database-stat-stack");
        builder.AddAttribute(34, "ChildContent", (RenderFragment)(stats =>
        {
            // Adds one tile per stat, in the order Stats yields them. The loop reuses sequence
            // numbers 35 to 47, so tiles are matched by position between renders, and an empty
            // Stats leaves the row empty.
            foreach (var stat in Table.Stats)
            {
                stats.OpenComponent<MudPaper>(35);
                stats.AddComponentParameter(36, "Elevation", 0);
                stats.AddComponentParameter(37, "Class", "database-stat alderel-panel pa-3");
                stats.AddAttribute(38, "ChildContent", (RenderFragment)(tile =>
                {
                    tile.OpenComponent<MudText>(39);
                    tile.AddComponentParameter(40, "Typo", Typo.caption);
                    tile.AddAttribute(41, "ChildContent", (RenderFragment)(text => text.AddContent(42, stat.Label)));
                    tile.CloseComponent();
                    tile.AddMarkupContent(43, "\n                    ");

                    tile.OpenComponent<MudText>(44);
                    tile.AddComponentParameter(45, "Typo", Typo.h5);
                    // Value is displayed as given, so its formatting is up to whoever builds the
                    // stats.
                    tile.AddAttribute(46, "ChildContent", (RenderFragment)(text => text.AddContent(47, stat.Value)));
                    tile.CloseComponent();
                }));
                stats.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }
}
