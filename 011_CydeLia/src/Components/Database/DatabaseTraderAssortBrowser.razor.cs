/*
 * Code-behind for a Blazor component that lists one trader's assort rows, narrows them by search
 * text, loyalty level and root/child placement, and shows details for a clicked row. Each filter
 * property setter reruns ApplyFilters, which rebuilds _filteredRows from Assort.Rows.
 * OnParametersSet resets filters, selection and the details cache only when the trader id changes,
 * so re-renders for the same trader keep their state. Details are built once per row id and then
 * served from the cache.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using CydeLia.Server.Web.Models.Database;

namespace CydeLia.Server.Web.Components.Database;

public partial class DatabaseTraderAssortBrowser
{
    private const string AllFilterValues = "";
    private const string RootPlacementFilter = "root";
    private const string ChildPlacementFilter = "child";

    private string _assortTraderId;
    private string _searchText = string.Empty;
    private string _loyaltyFilter = AllFilterValues;
    private string _placementFilter = AllFilterValues;
    private string _detailsLoadingMessage = "Preparing assort item properties.";
    private bool _isDetailsLoading;
    /// <summary>
    /// Keyed by row Id and cleared when the trader changes, so an id is never matched against
    /// another trader's rows.
    /// </summary>
    private readonly Dictionary<string, DatabaseTraderAssortRowDetails> _detailsCache = new();
    private List<string> _loyaltyLevels = new();
    private List<DatabaseTraderAssortRow> _filteredRows = new();

    [Parameter]
    public DatabaseTraderAssort Assort { get; set; } = new(
        string.Empty,
        string.Empty,
        Array.Empty<DatabaseStat>(),
        Array.Empty<string>(),
        Array.Empty<DatabaseTraderAssortRow>()
    );

    [Parameter] public EventCallback OnClose { get; set; }

    private DatabaseTraderAssortRowDetails SelectedRowDetails { get; set; } = new(
        Array.Empty<DatabaseDetailSection>(),
        Array.Empty<DatabaseProperty>(),
        "{}"
    );

    private DatabaseTraderAssortRow SelectedRow { get; set; }

    private string SearchText
    {
        get => _searchText;
        set
        {
            // Skips refiltering when binding writes back an unchanged value.
            if (_searchText == value)
            {
                return;
            }

            _searchText = value;
            ApplyFilters();
        }
    }

    private string LoyaltyFilter
    {
        get => _loyaltyFilter;
        set
        {
            if (_loyaltyFilter == value)
            {
                return;
            }

            _loyaltyFilter = value;
            ApplyFilters();
        }
    }

    private string PlacementFilter
    {
        get => _placementFilter;
        set
        {
            if (_placementFilter == value)
            {
                return;
            }

            _placementFilter = value;
            ApplyFilters();
        }
    }

    private void ApplyFilters()
    {
        var searchText = _searchText.Trim();
        var hasSearchText = !string.IsNullOrWhiteSpace(searchText);
        var filteredRows = new List<DatabaseTraderAssortRow>(Assort.Rows.Count);

        foreach (var row in Assort.Rows)
        {
            // Loyalty must equal the row's raw level exactly; a blank filter lets every level
            // through.
            if (!string.IsNullOrWhiteSpace(_loyaltyFilter)
                && row.LoyaltyLevelRaw != _loyaltyFilter)
            {
                continue;
            }

            // Root rows have no ParentId and child rows have one; a placement value other than
            // these two constants keeps both kinds.
            if (_placementFilter == RootPlacementFilter && !string.IsNullOrWhiteSpace(row.ParentId))
            {
                continue;
            }

            if (_placementFilter == ChildPlacementFilter && string.IsNullOrWhiteSpace(row.ParentId))
            {
                continue;
            }

            // Matches a case-insensitive substring of the trimmed text, so "  ak " keeps a row
            // whose SearchText contains "AK".
            if (hasSearchText && !row.SearchText.Contains(searchText, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            filteredRows.Add(row);
        }

        _filteredRows = filteredRows;
    }

    protected override void OnParametersSet()
    {
        if (_assortTraderId == Assort.TraderId)
        {
            return;
        }

        _assortTraderId = Assort.TraderId;
        // Writes the backing fields rather than the properties, so ApplyFilters runs once at the
        // end instead of once per setter.
        _searchText = string.Empty;
        _loyaltyFilter = AllFilterValues;
        _placementFilter = AllFilterValues;
        _loyaltyLevels = Assort.LoyaltyLevels.ToList();
        _detailsCache.Clear();
        SelectedRow = null;
        SelectedRowDetails = new DatabaseTraderAssortRowDetails(
            Array.Empty<DatabaseDetailSection>(),
            Array.Empty<DatabaseProperty>(),
            "{}"
        );
        ApplyFilters();
    }

    private static string GetLoyaltyLabel(string loyaltyLevel)
    {
        // Example: "3" becomes "LL3".
        return $"LL{loyaltyLevel}";
    }

    private string GetRowClass(DatabaseTraderAssortRow row, int rowNumber)
    {
        // The row whose Id equals the selected row's Id gets the highlight class.
        return SelectedRow?.Id == row.Id ? "database-selected-row" : string.Empty;
    }

    private async Task SelectRow(DatabaseTraderAssortRow row)
    {
        SelectedRow = row;

        // A null item clears the selection and shows empty details.
        if (row is null)
        {
            SelectedRowDetails = new DatabaseTraderAssortRowDetails(
                Array.Empty<DatabaseDetailSection>(),
                Array.Empty<DatabaseProperty>(),
                "{}"
            );
            return;
        }

        _isDetailsLoading = true;
        _detailsLoadingMessage = $"Preparing {row.Name} properties.";
        // Renders the loading overlay before BuildDetails, which runs synchronously on this call.
        await RenderLoadingOverlayAsync();

        try
        {
            if (!_detailsCache.TryGetValue(row.Id, out var details))
            {
                details = row.BuildDetails();
                _detailsCache[row.Id] = details;
            }

            SelectedRowDetails = details;
        }
        finally
        {
            // Runs even if BuildDetails throws, so the overlay is always cleared and the view
            // refreshed.
            _isDetailsLoading = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    private async Task RenderLoadingOverlayAsync()
    {
        await InvokeAsync(StateHasChanged);
        // The 75 ms pause gives the overlay render time to appear before the details work starts.
        await Task.Delay(75);
    }

    private Task OnRowClicked(TableRowClickEventArgs<DatabaseTraderAssortRow> args)
    {
        // Clicking a row selects it through the same path as SelectRow.
        return SelectRow(args.Item);
    }
}
