/*
 * Immutable records from which the database browser builds its tables and detail views. A table
 * definition lists the stats, columns and filters, and each row carries display values keyed by
 * column, chips, detail sections and its flattened properties with their raw JSON. Trader
 * assortment rows have their own type, which flattens its JSON only when BuildDetails is called.
 */
using MudBlazor;
using CydeLia.Server.Web.Utils;

namespace CydeLia.Server.Web.Models.Database;

public sealed record DatabaseDetailValue(string Label, string Value, bool IsMono);

public sealed record DatabaseDetailSection(string Title, IReadOnlyList<DatabaseDetailValue> Values);

public sealed record DatabaseProperty(string Path, string Kind, string Value);

public sealed record DatabaseStat(string Label, string Value);

public sealed record DatabaseChip(string Text, Color Color);

public sealed record DatabaseRow(
    string Id,
    string Title,
    string Description,
    IReadOnlyDictionary<string, string> Values,
    IReadOnlyList<DatabaseChip> Chips,
    IReadOnlyList<DatabaseDetailSection> DetailSections,
    IReadOnlyList<DatabaseProperty> Properties,
    string PropertiesJson);

public sealed record DatabaseTableColumn(string Header, string Key, bool IsPrimary = false, bool IsMono = false)
{
    /// <summary>
    /// A row without the column's key shows an empty cell.
    /// </summary>
    public string GetValue(DatabaseRow row) => row.Values.GetValueOrDefault(Key) ?? string.Empty;
}

public sealed record DatabaseFilterOption(string Value, string Label);

public sealed record DatabaseTableFilter(string Id, string Label, string AllLabel, IReadOnlyList<DatabaseFilterOption> Options);

public sealed record DatabaseTableDefinition(
    string Id,
    string Name,
    string Description,
    string ResultLabel,
    string SelectionHint,
    IReadOnlyList<DatabaseStat> Stats,
    IReadOnlyList<DatabaseTableColumn> Columns,
    IReadOnlyList<DatabaseTableFilter> Filters)
{
    /// <summary>
    /// A shared instance with empty strings and lists that can be used in place of null.
    /// </summary>
    public static DatabaseTableDefinition Empty { get; } = new(string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, [], [], []);
}

public sealed record DatabaseTraderAssort(
    string TraderId,
    string TraderName,
    IReadOnlyList<DatabaseStat> Stats,
    IReadOnlyList<string> LoyaltyLevels,
    IReadOnlyList<DatabaseTraderAssortRow> Rows);

public sealed record DatabaseTraderAssortRowDetails(
    IReadOnlyList<DatabaseDetailSection> DetailSections,
    IReadOnlyList<DatabaseProperty> Properties,
    string PropertiesJson);

public sealed record DatabaseTraderAssortRow(
    string Id,
    string Name,
    string TemplateId,
    string ParentId,
    string SlotId,
    string LoyaltyLevelRaw,
    string Barter,
    IReadOnlyList<DatabaseDetailSection> DetailSections,
    string PropertiesJson)
{
    /// <summary>
    /// A raw level of "3" gives "LL3".
    /// </summary>
    public string LoyaltyLevel => $"LL{LoyaltyLevelRaw}";

    /// <summary>
    /// One space-joined string for a single text search; the detail sections and the JSON are not
    /// searched.
    /// </summary>
    public string SearchText => string.Join(' ', Id, Name, TemplateId, ParentId, SlotId, Barter);

    /// <summary>
    /// The properties are flattened again on each call; nothing is cached.
    /// </summary>
    public DatabaseTraderAssortRowDetails BuildDetails() =>
        new(DetailSections, JsonPropertyFlattener.BuildProperties(PropertiesJson), PropertiesJson);
}
