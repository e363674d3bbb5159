/*
 * Edits one node of a System.Text.Json node tree for the config pages. Objects and arrays are
 * changed in place and reported through Changed, while a primitive is replaced by a new node sent
 * upward through ValueChanged. Path holds the node's JSON Pointer, which is extended per child by
 * AppendJsonPath and then looked up in IgnoredSectionPaths (to hide children) and
 * AddableObjectPaths (to allow new properties). Typed text stays in _pendingText, and
 * _emittedValue remembers the node last sent upward. With these, OnParametersSet can tell the echo
 * of its own commit from an external replacement and clears the pending text only in the second
 * case.
 */
namespace CydeLia.Server.Web.Components.Configs;

using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

using Microsoft.AspNetCore.Components;

using MudBlazor;

public partial class ConfigJsonValueEditor
{
    /// <summary>
    /// Choices for a new property or array item; CreateDefaultNode turns any unlisted string into
    /// an empty string.
    /// </summary>
    private static readonly string[] AddTypeOptions =
    [
        "String",
        "Number",
        "Boolean",
        "Object",
        "Array",
        "Null",
    ];

    /// <summary>
    /// Keeps each item's index in the full array, because hidden items are skipped and the position
    /// in the visible list can differ.
    /// </summary>
    private readonly record struct JsonArrayItem(int Index, JsonNode? Value);

    private string? _newPropertyName;

    /// <summary>
    /// The type chosen for the next new property; it stays as it is after an add, whereas the name
    /// is cleared.
    /// </summary>
    private string? _newPropertyType = "String";

    private string _newArrayItemType = "String";

    /// <summary>
    /// The text last typed into the primitive editor; null means the underlying value is shown
    /// instead.
    /// </summary>
    private string? _pendingText;

    /// <summary>
    /// The node passed to ValueChanged by the last successful text commit, compared by reference in
    /// OnParametersSet.
    /// </summary>
    private JsonNode? _emittedValue;

    /// <summary>
    /// True while the pending text failed to convert, meaning the text shown differs from the value
    /// still in use.
    /// </summary>
    private bool _hasUnappliedText;

    [Parameter]
    public string Name { get; set; } = string.Empty;

    [Parameter]
    public JsonNode? Value { get; set; }

    [Parameter]
    public int Depth { get; set; }

    [Parameter]
    public string Path { get; set; } = string.Empty;

    [Parameter]
    public bool IsRoot { get; set; }

    [Parameter]
    public IReadOnlyDictionary<string, bool> AddableObjectPaths { get; set; } = new Dictionary<string, bool>();

    [Parameter]
    public IReadOnlySet<string> IgnoredSectionPaths { get; set; } = new HashSet<string>();

    [Parameter]
    public EventCallback<JsonNode?> ValueChanged { get; set; }

    [Parameter]
    public EventCallback Changed { get; set; }

    /// <summary>
    /// The counts include hidden children, because they come from Count on the whole node.
    /// </summary>
    private string PanelTitle =>
        Value is JsonObject jsonObject ? $"{Name} ({jsonObject.Count} properties)"
        : Value is JsonArray jsonArray ? $"{Name} ({jsonArray.Count} items)"
        : Name;

    /// <summary>
    ///     Text shown in the primitive editor. Once the user has typed, that text stays shown (even when it's
    ///     invalid) until the value is replaced externally, rather than resetting it to the underlying value.
    /// </summary>
    private string PrimitiveText
    {
        get
        {
            if (_pendingText is not null)
            {
                return _pendingText;
            }

            // Strings are shown raw without quotes, any other value as JSON (12.5 shows "12.5",
            // true shows "true"), and a missing node shows "null".
            return TryGetString(Value, out var value) ? value
                : Value is not null ? Value.ToJsonString()
                : "null";
        }
    }

    /// <summary>
    /// A path with no entry in AddableObjectPaths allows adding; only an explicit false forbids it.
    /// </summary>
    private bool CanAddProperties =>
        !AddableObjectPaths.TryGetValue(Path, out var addable) || addable;

    protected override void OnParametersSet()
    {
        // A changed incoming value means that the data was replaced externally (another field was edited
        // within this shared document, or the section was saved), so any pending (unconverted) text no
        // longer applies. Our own commits pass straight back here and keep the pending text.
        if (ReferenceEquals(Value, _emittedValue))
        {
            return;
        }

        _pendingText = null;
        _emittedValue = null;
        _hasUnappliedText = false;
    }

    private string ValueKindLabel
    {
        get
        {
            // An object or array is not a JsonValue, so it falls through to "Value".
            return Value switch
            {
                null => "Null",
                JsonValue jsonValue when jsonValue.TryGetValue<bool>(out _) => "Boolean",
                JsonValue jsonValue when jsonValue.TryGetValue<string>(out _) => "String",
                JsonValue jsonValue when IsNumberValue(jsonValue) => "Number",
                _ => "Value",
            };
        }
    }

    private async Task SetObjectProperty(JsonObject jsonObject, string propertyName, JsonNode? value)
    {
        // The shared object is changed in place and the node's identity stays the same, so only
        // Changed is raised. Assigning null stores a JSON null; the property is not removed.
        jsonObject[propertyName] = value;
        await NotifyChanged();
    }

    private async Task SetArrayItem(JsonArray jsonArray, int index, JsonNode? value)
    {
        jsonArray[index] = value;
        await NotifyChanged();
    }

    private async Task AddObjectProperty(JsonObject jsonObject)
    {
        if (!CanAddProperty(jsonObject))
        {
            return;
        }

        // The name is stored trimmed, which matches the duplicate check in CanAddProperty.
        jsonObject[_newPropertyName!.Trim()] = CreateDefaultNode(_newPropertyType);
        _newPropertyName = null;
        await NotifyChanged();
    }

    private async Task AddArrayItem(JsonArray jsonArray)
    {
        jsonArray.Add(CreateDefaultNode(_newArrayItemType));
        await NotifyChanged();
    }

    private async Task RemoveArrayItem(JsonArray jsonArray, int index)
    {
        // Later items move down one index, so their pointer paths change.
        jsonArray.RemoveAt(index);
        await NotifyChanged();
    }

    private async Task SetBoolean(bool value)
    {
        // _emittedValue is not set here, so the echoed value counts as external and clears any
        // pending text.
        await ValueChanged.InvokeAsync(JsonValue.Create(value));
    }

    /// <summary>
    ///     Commits the text as a number or string based on the underlying value's type. Invalid number
    ///     text keeps the existing value in use and is remembered so the user can see the invalid text.
    /// </summary>
    private async Task SetPrimitiveText(string text)
    {
        // The text is stored before conversion so that invalid input stays visible.
        _pendingText = text;

        if (!TryConvertPrimitiveText(text, out var value))
        {
            // Nothing is sent upward, so the previous value stays in use.
            _hasUnappliedText = true;

            return;
        }

        _hasUnappliedText = false;
        // Remembering the node lets its echo through Value keep the pending text.
        _emittedValue = value;
        await ValueChanged.InvokeAsync(value);
    }

    /// <summary>
    /// The conversion follows the current kind. A string stays a string verbatim, so typing "42"
    /// keeps the string "42". A number must parse as a number or the commit fails. Null, booleans
    /// and anything else go through ParsePrimitiveText, which always succeeds.
    /// </summary>
    private bool TryConvertPrimitiveText(string text, out JsonNode? value)
    {
        if (TryGetString(Value, out _))
        {
            value = JsonValue.Create(text);

            return true;
        }

        if (Value is JsonValue jsonValue && IsNumberValue(jsonValue))
        {
            return TryParseNumber(text, out value);
        }

        value = ParsePrimitiveText(text);

        return true;
    }

    private async Task NotifyChanged()
    {
        await Changed.InvokeAsync();
    }

    private bool CanAddProperty(JsonObject jsonObject)
    {
        return CanAddProperties
               && !string.IsNullOrWhiteSpace(_newPropertyName)
               && !jsonObject.ContainsKey(_newPropertyName.Trim());
    }

    /// <summary>
    /// Depth is capped at 6, so every deeper level shares the class config-json-depth-6.
    /// </summary>
    private string GetPanelClass() => !IsRoot ? $"config-json-panels config-json-depth-{Math.Min(Depth, 6)}" : "config-json-panels config-json-root-panels";

    private string GetPrimitiveClass() => "config-json-primitive config-json-primitive-" + ValueKindLabel.ToLowerInvariant();

    private string GetValueKindClass() => "config-json-kind config-json-kind-" + ValueKindLabel.ToLowerInvariant();

    private ICollection<KeyValuePair<string, JsonNode?>> GetObjectProperties(JsonObject jsonObject) =>
        jsonObject.Where(property => !IsIgnoredPath(AppendJsonPath(Path, property.Key))).ToList();

    private int GetVisibleObjectPropertyCount(JsonObject jsonObject) =>
        jsonObject.Count(property => !IsIgnoredPath(AppendJsonPath(Path, property.Key)));

    private ICollection<JsonArrayItem> GetArrayItems(JsonArray jsonArray)
    {
        var items = new List<JsonArrayItem>(jsonArray.Count);

        for (var index = 0; index < jsonArray.Count; index++)
        {
            // Item paths use the index in invariant culture; for example, item 3 under "/items"
            // becomes "/items/3".
            if (!IsIgnoredPath(AppendJsonPath(Path, index.ToString(CultureInfo.InvariantCulture))))
            {
                items.Add(new JsonArrayItem(index, jsonArray[index]));
            }
        }

        return items;
    }

    private int GetVisibleArrayItemCount(JsonArray jsonArray)
    {
        var count = 0;

        for (var index = 0; index < jsonArray.Count; index++)
        {
            if (!IsIgnoredPath(AppendJsonPath(Path, index.ToString(CultureInfo.InvariantCulture))))
            {
                count++;
            }
        }

        return count;
    }

    private bool IsIgnoredPath(string path) => IgnoredSectionPaths.Contains(path);

    /// <summary>
    /// JSON Pointer escaping: "~" is replaced before "/" so that the "~1" produced is not escaped
    /// again. With path "/a", the segment "b/c" gives "/a/b~1c"; with an empty path it gives
    /// "/b~1c".
    /// </summary>
    private static string AppendJsonPath(string path, string segment)
    {
        var escapedSegment = segment.Replace("~", "~0", StringComparison.Ordinal).Replace("/", "~1", StringComparison.Ordinal);

        return string.IsNullOrEmpty(path) ? "/" + escapedSegment : $"{path}/{escapedSegment}";
    }

    private static JsonNode? CreateDefaultNode(string? type)
    {
        return type switch
        {
            "Number" => JsonValue.Create(0),
            "Boolean" => JsonValue.Create(false),
            "Object" => new JsonObject(),
            "Array" => new JsonArray(),
            "Null" => null,
            _ => JsonValue.Create(string.Empty),
        };
    }

    /// <summary>
    /// Blank text gives a null node. Valid JSON such as "true", "[1,2]" or "\"x\"" becomes the
    /// matching node. Text that fails to parse is tried as a number and otherwise kept as a string,
    /// so "abc" becomes the string "abc".
    /// </summary>
    private static JsonNode? ParsePrimitiveText(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(text);

            return JsonNode.Parse(document.RootElement.GetRawText());
        }
        catch (JsonException)
        {
            return TryParseNumber(text, out var number) ? number : JsonValue.Create(text);
        }
    }

    /// <summary>
    /// Integers are tried first, so "42" becomes a long rather than a double. "4.5" becomes a
    /// double, and "99999999999999999999" overflows long and becomes the double 1E+20. "1e400"
    /// (infinite) and "NaN" fail the finite check.
    /// </summary>
    private static bool TryParseNumber(string text, out JsonNode? value)
    {
        if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var integerValue))
        {
            value = JsonValue.Create(integerValue);

            return true;
        }

        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var doubleValue) && double.IsFinite(doubleValue))
        {
            value = JsonValue.Create(doubleValue);

            return true;
        }

        value = null;

        return false;
    }

    private static bool TryGetBoolean(JsonNode? node, out bool value)
    {
        if (node is JsonValue jsonValue && jsonValue.TryGetValue<bool>(out value))
        {
            return true;
        }

        value = false;

        return false;
    }

    private static bool TryGetString(JsonNode? node, out string value)
    {
        if (node is JsonValue jsonValue && jsonValue.TryGetValue<string>(out var stringValue))
        {
            value = stringValue ?? string.Empty;

            return true;
        }

        value = string.Empty;

        return false;
    }

    /// <summary>
    /// A value counts as a number when any of these numeric types can read it.
    /// </summary>
    private static bool IsNumberValue(JsonValue jsonValue)
    {
        return jsonValue.TryGetValue<byte>(out _)
               || jsonValue.TryGetValue<sbyte>(out _)
               || jsonValue.TryGetValue<short>(out _)
               || jsonValue.TryGetValue<ushort>(out _)
               || jsonValue.TryGetValue<int>(out _)
               || jsonValue.TryGetValue<uint>(out _)
               || jsonValue.TryGetValue<long>(out _)
               || jsonValue.TryGetValue<ulong>(out _)
               || jsonValue.TryGetValue<float>(out _)
               || jsonValue.TryGetValue<double>(out _)
               || jsonValue.TryGetValue<decimal>(out _);
    }
}
