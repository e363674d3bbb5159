/*
 * Flattens a JSON text into DatabaseProperty rows that each hold a path, a type label and the
 * value as text. BuildProperties parses the text and hands the root to Flatten, which recurses
 * through objects and arrays and adds to one shared list.
 */
using System.Text.Json;
using CydeLia.Server.Web.Models.Database;

namespace CydeLia.Server.Web.Utils;

/// <summary>
/// Turns a JSON document into one row per populated leaf value, keyed by its path.
/// </summary>
public static class JsonPropertyFlattener
{
    public static IReadOnlyList<DatabaseProperty> BuildProperties(string json)
    {
        var properties = new List<DatabaseProperty>();
        // Empty or whitespace input is read as "{}" and yields an empty list.
        using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
        Flatten(document.RootElement, string.Empty, properties);
        return properties;
    }

    private static void Flatten(JsonElement element, string path, List<DatabaseProperty> properties)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (var property in element.EnumerateObject())
                {
                    // Top-level names get no leading dot, so {"a":{"b":1}} yields path "a.b".
                    Flatten(property.Value, path.Length == 0 ? property.Name : $"{path}.{property.Name}", properties);
                }
                break;
            case JsonValueKind.Array:
                var index = 0;
                foreach (var item in element.EnumerateArray())
                {
                    // Array items get a zero-based index, so {"a":[true]} yields "a[0]", and a
                    // root array yields "[0]".
                    Flatten(item, $"{path}[{index++}]", properties);
                }
                break;
            // Nulls add no row, and neither do empty objects or arrays.
            case JsonValueKind.Null:
            case JsonValueKind.Undefined:
                break;
            case JsonValueKind.String:
                properties.Add(new DatabaseProperty(path, "String", element.GetString() ?? string.Empty));
                break;
            case JsonValueKind.Number:
                // Numbers keep their raw text, so 1.50 stays "1.50".
                properties.Add(new DatabaseProperty(path, "Number", element.GetRawText()));
                break;
            // Only True and False reach this case.
            default:
                properties.Add(new DatabaseProperty(path, "Boolean", element.GetRawText()));
                break;
        }
    }
}
