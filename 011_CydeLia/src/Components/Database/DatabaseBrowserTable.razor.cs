/*
 * Shows a database table as a sortable, selectable MudBlazor table. Each time parameters arrive,
 * OnParametersSet copies Rows into a private list, and ApplySort rebuilds the ordered list that
 * the table binds to. Clicking a column header calls SetSort, which records the column and
 * direction and sorts again. Cells are compared as a width-by-height size, then as a number, then
 * as culture-aware text; blank or "n/a" cells stay at the bottom, and title then Id break ties.
 * Row clicks and primary-column buttons report the chosen row through SelectedRowChanged, and the
 * row whose Id matches SelectedRow gets a highlight class.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using CydeLia.Server.Web.Models.Database;

namespace CydeLia.Server.Web.Components.Database;

/// <summary>
/// Holds sort state across renders. It never assigns SelectedRow itself and only reports a choice
/// through SelectedRowChanged.
/// </summary>
public class DatabaseBrowserTable : ComponentBase
{
    /// <summary>
    /// Working copy of Rows, refilled on each parameter set, so sorting never reorders the caller's
    /// sequence.
    /// </summary>
    private readonly List<DatabaseRow> _rows = [];
    /// <summary>
    /// What the table actually binds to: either _rows itself when no sort column applies, or a
    /// separate sorted list built by ApplySort.
    /// </summary>
    private IReadOnlyList<DatabaseRow> _sortedRows = [];
    /// <summary>
    /// Header text of the clicked column, empty until a header is clicked. Columns are matched by
    /// Header, so columns with the same header text share sort state.
    /// </summary>
    private string _sortColumnHeader = string.Empty;
    /// <summary>
    /// Only meaningful while _sortColumnHeader matches a column; switching to a new column always
    /// starts ascending.
    /// </summary>
    private bool _sortDescending;

    [Parameter]
    public DatabaseTableDefinition Table { get; set; } = DatabaseTableDefinition.Empty;

    [Parameter]
    public IEnumerable<DatabaseRow> Rows { get; set; } = [];

    [Parameter]
    public DatabaseRow? SelectedRow { get; set; }

    [Parameter]
    public EventCallback<DatabaseRow> SelectedRowChanged { get; set; }

    /// <summary>
    /// Re-sorts on every parameter update, so a new Rows set keeps the current column and
    /// direction. If the new Table has no column with the sorted header, ApplySort shows input
    /// order while the header name is kept.
    /// </summary>
    protected override void OnParametersSet()
    {
        _rows.Clear();
        _rows.AddRange(Rows);
        ApplySort();
    }

    /// <summary>
    /// Matches by Id rather than by reference, so a re-fetched row object with the same Id stays
    /// highlighted.
    /// </summary>
    private string GetRowClass(DatabaseRow row, int rowNumber)
    {
        return SelectedRow?.Id == row.Id ? "database-selected-row" : string.Empty;
    }

    /// <summary>
    /// Forwards args.Item as is; the highlight moves only when the parent passes a new SelectedRow
    /// back in.
    /// </summary>
    private Task OnRowClicked(TableRowClickEventArgs<DatabaseRow> args)
    {
        return SelectedRowChanged.InvokeAsync(args.Item);
    }

    /// <summary>
    /// Called from each header button. Example: clicking "Size" once sorts ascending, again
    /// descending, a third time ascending; clicking "Name" afterwards switches column and resets to
    /// ascending.
    /// </summary>
    private void SetSort(DatabaseTableColumn column)
    {
        if (_sortColumnHeader == column.Header)
        {
            _sortDescending = !_sortDescending;
        }
        else
        {
            _sortColumnHeader = column.Header;
            _sortDescending = false;
        }

        // The header button's event callback is created with this component as receiver, so it
        // re-renders afterwards and the new order appears.
        ApplySort();
    }

    /// <summary>
    /// Builds _sortedRows from _rows; must run after _rows is filled and after any change to the
    /// sort state.
    /// </summary>
    private void ApplySort()
    {
        // An empty or stale header matches no column and leaves rows in input order.
        var sortColumn = Table.Columns.FirstOrDefault(column => column.Header == _sortColumnHeader);
        if (sortColumn is null)
        {
            _sortedRows = _rows;
            return;
        }

        // Sorts a copy so _rows keeps input order. List.Sort is not stable, so the Id tie-break in
        // CompareFallback is what gives equal cells a fixed order.
        var sortedRows = _rows.ToList();
        sortedRows.Sort((left, right) => CompareRows(left, right, sortColumn));
        _sortedRows = sortedRows;
    }

    /// <summary>
    /// Direction is applied only to the cell comparison. Missing cells and fallback ties keep the
    /// same order whether ascending or descending.
    /// </summary>
    private int CompareRows(DatabaseRow left, DatabaseRow right, DatabaseTableColumn column)
    {
        var leftValue = column.GetValue(left);
        var rightValue = column.GetValue(right);
        var leftIsMissing = IsMissingSortValue(leftValue);
        var rightIsMissing = IsMissingSortValue(rightValue);

        // Blank or "n/a" cells sort below real values in either direction. Example: "n/a" against
        // "12" returns 1, so the "n/a" row goes last; two missing cells are ordered by title and
        // Id.
        if (leftIsMissing || rightIsMissing)
        {
            if (leftIsMissing != rightIsMissing)
            {
                return leftIsMissing ? 1 : -1;
            }

            return CompareFallback(left, right);
        }

        var comparison = CompareCellValues(leftValue, rightValue);
        if (_sortDescending)
        {
            comparison *= -1;
        }

        // Ties such as "10" against "10.0" both parse to 10, compare as 0 and fall back to title
        // then Id.
        return comparison == 0 ? CompareFallback(left, right) : comparison;
    }

    /// <summary>
    /// Tries size, then number, then text, and both values must parse for a stage to apply.
    /// Example: "1920x1080" against "1280x1024" compares areas 2073600 and 1310720 and returns a
    /// positive result; "800x600" against "42" fails both the size and number stages, so they
    /// compare as text.
    /// </summary>
    private static int CompareCellValues(string left, string right)
    {
        if (TryParseSize(left, out var leftSize) && TryParseSize(right, out var rightSize))
        {
            // Equal areas are split by width, then height, so "2x8" sorts before "4x4" (area 16
            // each, width 2 < 4).
            return leftSize.Area.CompareTo(rightSize.Area) is var areaComparison && areaComparison != 0
                ? areaComparison
                : leftSize.Width.CompareTo(rightSize.Width) is var widthComparison && widthComparison != 0
                    ? widthComparison
                    : leftSize.Height.CompareTo(rightSize.Height);
        }

        if (TryParseNumber(left, out var leftNumber) && TryParseNumber(right, out var rightNumber))
        {
            return leftNumber.CompareTo(rightNumber);
        }

        // Culture-aware and case-insensitive, so text order follows the current culture.
        return StringComparer.CurrentCultureIgnoreCase.Compare(left, right);
    }

    /// <summary>
    /// Title comparison ignores case; the Ordinal Id comparison settles rows with equal titles,
    /// giving a fixed order for distinct Ids.
    /// </summary>
    private static int CompareFallback(DatabaseRow left, DatabaseRow right)
    {
        var titleComparison = StringComparer.CurrentCultureIgnoreCase.Compare(left.Title, right.Title);
        return titleComparison == 0 ? StringComparer.Ordinal.Compare(left.Id, right.Id) : titleComparison;
    }

    /// <summary>
    /// Splits only on a lowercase 'x', trimming parts and dropping empty pieces. So " 3 x 4 " gives
    /// 3 and 4 with area 12, while "3X4" or "x4" fail here and fall through to the number stage.
    /// </summary>
    private static bool TryParseSize(string value, out SizeSortValue size)
    {
        var parts = value.Split('x', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 2 &&
            TryParseNumber(parts[0], out var width) &&
            TryParseNumber(parts[1], out var height))
        {
            size = new SizeSortValue(width * height, width, height);
            return true;
        }

        size = default;
        return false;
    }

    private static bool TryParseNumber(string value, out decimal number)
    {
        // Commas are stripped before parsing, so "1,234.5" becomes "1234.5" and parses as 1234.5.
        // The invariant culture is tried first and the current culture only if that fails.
        var normalized = value.Trim().Replace(",", string.Empty, StringComparison.Ordinal);
        return decimal.TryParse(normalized, NumberStyles.AllowCurrencySymbol | NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign | NumberStyles.AllowTrailingSign | NumberStyles.AllowThousands | NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite, CultureInfo.InvariantCulture, out number) ||
            decimal.TryParse(normalized, NumberStyles.AllowCurrencySymbol | NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign | NumberStyles.AllowTrailingSign | NumberStyles.AllowThousands | NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite, CultureInfo.CurrentCulture, out number);
    }

    /// <summary>
    /// The "n/a" check ignores case but needs an exact match, so " n/a " with spaces is not treated
    /// as missing.
    /// </summary>
    private static bool IsMissingSortValue(string value)
    {
        return string.IsNullOrWhiteSpace(value) || value.Equals("n/a", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Drives the header button's color, icon and CSS class; it matches by header text, as
    /// ApplySort does.
    /// </summary>
    private bool IsSortedBy(DatabaseTableColumn column)
    {
        return _sortColumnHeader == column.Header;
    }

    /// <summary>
    /// Returns SVG path markup used as the button's end icon. There is one icon for unsorted
    /// columns and one each for descending and ascending.
    /// </summary>
    private string GetSortIcon(DatabaseTableColumn column)
    {
        if (!IsSortedBy(column))
        {
            return "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 5.83L15.17 9l1.41-1.41L12 3 7.41 7.59 8.83 9 12 5.83zm0 12.34L8.83 15l-1.41 1.41L12 21l4.59-4.59L15.17 15 12 18.17z\"/>";
        }

        return _sortDescending
            ? "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M20 12l-1.41-1.41L13 16.17V4h-2v12.17l-5.58-5.59L4 12l8 8 8-8z\"/>"
            : "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M4 12l1.41 1.41L11 7.83V20h2V7.83l5.58 5.59L20 12l-8-8-8 8z\"/>";
    }

    /// <summary>
    /// The extra active class marks the sorted header, alongside the Warning color set on that
    /// button when rendering.
    /// </summary>
    private string GetSortButtonClass(DatabaseTableColumn column)
    {
        return IsSortedBy(column)
            ? "database-sort-button database-sort-button-active"
            : "database-sort-button";
    }

    /// <summary>
    /// Holds a parsed size. Area is width times height from TryParseSize and is compared first.
    /// </summary>
    private readonly record struct SizeSortValue(decimal Area, decimal Width, decimal Height);

    /// <summary>
    /// Lays out a panel with the table name and selection hint above a dense, striped, virtualized
    /// table with a pager.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent(0, typeof(global::MudBlazor.MudPaper));
        __builder.AddAttribute(1, "Elevation", (object)(int)0);
        __builder.AddAttribute(2, "Class", (object)"database-table-panel alderel-panel pa-4");
        __builder.AddAttribute(3, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder2 =>
        {
            __builder2.OpenComponent(4, typeof(global::MudBlazor.MudStack));
            __builder2.AddAttribute(5, "Spacing", (object)(int)3);
            __builder2.AddAttribute(6, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder3 =>
            {
                __builder3.OpenComponent(7, typeof(global::MudBlazor.MudStack));
                __builder3.AddAttribute(8, "Row", (object)true);
                __builder3.AddAttribute(9, "AlignItems", (object)global::MudBlazor.AlignItems.Center);
                __builder3.AddAttribute(10, "Justify", (object)global::MudBlazor.Justify.SpaceBetween);
                __builder3.AddAttribute(11, "Class", (object)"database-section-toolbar");
                __builder3.AddAttribute(12, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder4 =>
                {
                    __builder4.OpenComponent(13, typeof(global::MudBlazor.MudStack));
                    __builder4.AddAttribute(14, "Spacing", (object)(int)0);
                    __builder4.AddAttribute(15, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder5 =>
                    {
                        __builder5.OpenComponent(16, typeof(global::MudBlazor.MudText));
                        __builder5.AddAttribute(17, "Typo", (object)global::MudBlazor.Typo.h6);
                        __builder5.AddAttribute(18, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder6 =>
                        {
                            __builder6.AddContent(19, Table.Name);
                        }
                        ));
                        __builder5.CloseComponent();
                        __builder5.AddMarkupContent(20, "\n                ");
                        __builder5.OpenComponent(21, typeof(global::MudBlazor.MudText));
                        __builder5.AddAttribute(22, "Typo", (object)global::MudBlazor.Typo.caption);
                        __builder5.AddAttribute(23, "Color", (object)global::MudBlazor.Color.Secondary);
                        __builder5.AddAttribute(24, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder6 =>
                        {
                            __builder6.AddContent(25, Table.SelectionHint);
                        }
                        ));
                        __builder5.CloseComponent();
                    }
                    ));
                    __builder4.CloseComponent();
                }
                ));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(26, "\n\n        ");
                __builder3.OpenComponent(27, typeof(global::MudBlazor.MudTable<global::CydeLia.Server.Web.Models.Database.DatabaseRow>));
                // Binds to _sortedRows, not Rows, so the displayed order comes from ApplySort.
                __builder3.AddAttribute(28, "Items", (object)(System.Collections.Generic.IEnumerable<global::CydeLia.Server.Web.Models.Database.DatabaseRow>?)(_sortedRows));
                __builder3.AddAttribute(29, "Dense", (object)true);
                __builder3.AddAttribute(30, "Hover", (object)true);
                __builder3.AddAttribute(31, "Bordered", (object)false);
                __builder3.AddAttribute(32, "Striped", (object)true);
                __builder3.AddAttribute(33, "FixedHeader", (object)true);
                // The fixed height lets the header stay in place while rows scroll inside the
                // panel.
                __builder3.AddAttribute(34, "Height", (object)"calc(100vh - 350px)");
                __builder3.AddAttribute(35, "Breakpoint", (object)global::MudBlazor.Breakpoint.Sm);
                __builder3.AddAttribute(36, "Virtualize", (object)true);
                // Row clicks go to OnRowClicked, and each row's highlight class comes from
                // GetRowClass.
                __builder3.AddAttribute(37, "OnRowClick", (object)Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::MudBlazor.TableRowClickEventArgs<global::CydeLia.Server.Web.Models.Database.DatabaseRow>>(this, OnRowClicked));
                __builder3.AddAttribute(38, "RowClassFunc", (object)(new Func<CydeLia.Server.Web.Models.Database.DatabaseRow, int, string>(GetRowClass)));
                __builder3.AddAttribute(39, "HeaderContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder4 =>
                {
                    // Renders one header button per column. The click lambda captures this
                    // iteration's column, so each button sorts its own column.
                    foreach (var column in Table.Columns)
                    {
                        __builder4.OpenComponent(40, typeof(global::MudBlazor.MudTh));
                        __builder4.AddAttribute(41, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder5 =>
                        {
                            __builder5.OpenComponent(42, typeof(global::MudBlazor.MudButton));
                            __builder5.AddAttribute(43, "Variant", (object)global::MudBlazor.Variant.Text);
                            __builder5.AddAttribute(44, "Size", (object)global::MudBlazor.Size.Small);
                            __builder5.AddAttribute(45, "Color", (object)(IsSortedBy(column) ? global::MudBlazor.Color.Warning : global::MudBlazor.Color.Default));
                            __builder5.AddAttribute(46, "EndIcon", (object)GetSortIcon(column));
                            __builder5.AddAttribute(47, "Class", (object)GetSortButtonClass(column));
                            __builder5.AddAttribute(48, "OnClick", (object)Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new global::System.Action(() => SetSort(column))));
                            __builder5.AddAttribute(49, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder6 =>
                            {
                                __builder6.AddContent(50, column.Header);
                            }
                            ));
                            __builder5.CloseComponent();
                        }
                        ));
                        __builder4.CloseComponent();
                    }
                }
                ));
                __builder3.AddAttribute(51, "RowTemplate", (Microsoft.AspNetCore.Components.RenderFragment<CydeLia.Server.Web.Models.Database.DatabaseRow>)((context) => (__builder4) =>
                {
                    foreach (var column in Table.Columns)
                    {
                        __builder4.OpenComponent(52, typeof(global::MudBlazor.MudTd));
                        __builder4.AddAttribute(53, "DataLabel", (object)(column.Header));
                        __builder4.AddAttribute(54, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder5 =>
                        {
                            // Primary columns render as a button that sends this row through
                            // SelectedRowChanged directly. Mono columns use the caption style with
                            // the database-mono class. All other columns are plain text.
                            if (column.IsPrimary)
                            {
                                __builder5.OpenComponent(55, typeof(global::MudBlazor.MudButton));
                                __builder5.AddAttribute(56, "Variant", (object)global::MudBlazor.Variant.Text);
                                __builder5.AddAttribute(57, "Color", (object)global::MudBlazor.Color.Warning);
                                __builder5.AddAttribute(58, "Class", (object)"database-row-button px-0");
                                __builder5.AddAttribute(59, "OnClick", (object)Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new global::System.Func<global::System.Threading.Tasks.Task>(() => SelectedRowChanged.InvokeAsync(context))));
                                __builder5.AddAttribute(60, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder6 =>
                                {
                                    __builder6.AddContent(61, column.GetValue(context));
                                }
                                ));
                                __builder5.CloseComponent();
                            }
                            else if (column.IsMono)
                            {
                                __builder5.OpenComponent(62, typeof(global::MudBlazor.MudText));
                                __builder5.AddAttribute(63, "Typo", (object)global::MudBlazor.Typo.caption);
                                __builder5.AddAttribute(64, "Class", (object)"database-mono");
                                __builder5.AddAttribute(65, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder6 =>
                                {
                                    __builder6.AddContent(66, column.GetValue(context));
                                }
                                ));
                                __builder5.CloseComponent();
                            }
                            else
                            {
                                __builder5.AddContent(67, column.GetValue(context));
                            }
                        }
                        ));
                        __builder4.CloseComponent();
                    }
                }
                ));
                __builder3.AddAttribute(68, "PagerContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder4 =>
                {
                    __builder4.OpenComponent(69, typeof(global::MudBlazor.MudTablePager));
                    // The pager offers page sizes of 25, 50 and 100.
                    __builder4.AddAttribute(70, "PageSizeOptions", (object)(new int[] { 25, 50, 100 })
                    );
                    __builder4.CloseComponent();
                }
                ));
                __builder3.CloseComponent();
            }
            ));
            __builder2.CloseComponent();
        }
        ));
        __builder.CloseComponent();
    }
}
