// Stand-in for CydeLia.Server.Core's profile models (called members only). Fields the code
// doesn't name are kept as they were read (ExtensionData), so a profile file round-trips whole.
using System.Text.Json;
using System.Text.Json.Serialization;
using CydeLia.Server.Core.Models.Alderel.Dialog;
using CydeLia.Server.Core.Models.Common;
using CydeLia.Server.Core.Models.Eft.Common;
using CydeLia.Server.Core.Models.Eft.Common.Tables;

namespace CydeLia.Server.Core.Models.Eft.Profile
{
    /// <summary>One saved profile: account info, characters and mail.</summary>
    public partial class AlderelProfile
    {
        [JsonPropertyName("info")]
        public Info? ProfileInfo { get; set; }

        [JsonPropertyName("characters")]
        public Characters? CharacterData { get; set; }

        /// <summary>Mail: sender id → that conversation.</summary>
        [JsonPropertyName("dialogues")]
        public Dictionary<MongoId, Dialogue>? DialogueRecords { get; set; }

        [JsonExtensionData]
        public Dictionary<string, JsonElement>? ExtensionData { get; set; }
    }

    public partial class Info
    {
        [JsonPropertyName("id")]
        public MongoId? ProfileId { get; set; }

        [JsonPropertyName("scavId")]
        public MongoId? ScavengerId { get; set; }

        [JsonPropertyName("aid")]
        public int? Aid { get; set; }

        [JsonPropertyName("username")]
        public string? Username { get; set; }

        [JsonPropertyName("password")]
        public string? Password { get; set; }

        [JsonPropertyName("wipe")]
        public bool? IsWiped { get; set; }

        [JsonPropertyName("edition")]
        public string? Edition { get; set; }

        [JsonPropertyName("invalidOrUnloadableProfile")]
        public bool? InvalidOrUnloadableProfile { get; set; }

        [JsonExtensionData]
        public Dictionary<string, JsonElement>? ExtensionData { get; set; }
    }

    public partial class Characters
    {
        [JsonPropertyName("pmc")]
        public PmcData? PmcData { get; set; }

        [JsonPropertyName("scav")]
        public PmcData? ScavData { get; set; }
    }

    public partial class Dialogue
    {
        [JsonPropertyName("_id")]
        public MongoId Id { get; set; }

        [JsonPropertyName("type")]
        public MessageType Type { get; set; }

        [JsonPropertyName("messages")]
        public List<Message> Messages { get; set; } = [];
    }

    public partial class Message
    {
        [JsonPropertyName("_id")]
        public MongoId Id { get; set; }

        [JsonPropertyName("uid")]
        public MongoId UserId { get; set; }

        [JsonPropertyName("type")]
        public MessageType MessageType { get; set; }

        /// <summary>Sent at (seconds since 1970).</summary>
        [JsonPropertyName("dt")]
        public long DateTime { get; set; }

        [JsonPropertyName("text")]
        public string? Text { get; set; }

        [JsonPropertyName("hasRewards")]
        public bool HasRewards { get; set; }

        [JsonPropertyName("items")]
        public MessageItems? Items { get; set; }

        /// <summary>Seconds the items stay collectable after DateTime.</summary>
        [JsonPropertyName("maxStorageTime")]
        public long? MaxStorageTime { get; set; }
    }

    public partial class MessageItems
    {
        /// <summary>The parent id of the attached items.</summary>
        [JsonPropertyName("stash")]
        public MongoId Stash { get; set; }

        [JsonPropertyName("data")]
        public List<Item> Data { get; set; } = [];
    }
}

namespace CydeLia.Server.Core.Models.Eft.Common
{
    /// <summary>A character (PMC or scav) of a profile.</summary>
    public partial class PmcData
    {
        [JsonPropertyName("_id")]
        public MongoId? Id { get; set; }

        [JsonExtensionData]
        public Dictionary<string, JsonElement>? ExtensionData { get; set; }
    }
}

namespace CydeLia.Server.Core.Models.Alderel.Dialog
{
    public enum MessageType
    {
        UserMessage = 1,
        SystemMessage = 2
    }
}
