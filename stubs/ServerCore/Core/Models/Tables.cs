// Stand-in for CydeLia.Server.Core's table models (called members only). Fields the code
// doesn't name are kept as they were read (ExtensionData), so data round-trips whole.
using System.Text.Json;
using System.Text.Json.Serialization;
using CydeLia.Server.Core.Models.Common;

namespace CydeLia.Server.Core.Models.Eft.Common.Tables;

public partial record Item
{
    [JsonPropertyName("_id")]
    public MongoId Id { get; set; }

    [JsonPropertyName("_tpl")]
    public MongoId Template { get; set; }

    [JsonPropertyName("parentId")]
    public string? ParentId { get; set; }

    [JsonPropertyName("slotId")]
    public string? SlotId { get; set; }

    [JsonPropertyName("upd")]
    public Upd? Upd { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}

public partial record Upd
{
    public double? StackObjectsCount { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}

public partial record Quest
{
    [JsonPropertyName("_id")]
    public MongoId Id { get; set; }

    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}

public partial record TraderBase
{
    [JsonPropertyName("_id")]
    public MongoId Id { get; set; }

    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("nickname")]
    public string? Nickname { get; set; }

    [JsonPropertyName("location")]
    public string? Location { get; set; }

    /// <summary>The image URL the client asks for, e.g. /files/trader/avatar/&lt;id&gt;.jpg.</summary>
    [JsonPropertyName("avatar")]
    public string Avatar { get; set; } = string.Empty;

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}

public partial record TraderAssort
{
    [JsonPropertyName("items")]
    public List<Item>? Items { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}

public partial record Trader
{
    public TraderBase? Base { get; set; }
    public TraderAssort? Assort { get; set; }

    /// <summary>Quest status ("Started", "Success", "Fail") → assort item id → quest id.</summary>
    public Dictionary<string, Dictionary<MongoId, MongoId>> QuestAssort { get; set; } = [];

    public Dictionary<string, List<string>>? Dialogue { get; set; }
}
