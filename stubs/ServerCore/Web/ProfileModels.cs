// Stand-in for CydeLia.Server.Core's character, quest, skill, hideout and trader models (members the
// server web UI calls only). Fields the code doesn't name stay in ExtensionData, so profiles round-trip.
using System.Text.Json;
using System.Text.Json.Serialization;
using CydeLia.Server.Core.Models.Common;
using CydeLia.Server.Core.Models.Eft.Common.Tables;
using CydeLia.Server.Core.Models.Eft.Hideout;
using CydeLia.Server.Core.Models.Enums;
using CydeLia.Server.Core.Models.Enums.Hideout;

namespace CydeLia.Server.Core.Models.Eft.Common
{
    public partial class PmcData
    {
        public Info? Info { get; set; }

        /// <summary>Prestige element id → when it was reached (seconds since 1970).</summary>
        public Dictionary<string, long>? Prestige { get; set; }

        public List<QuestStatus>? Quests { get; set; }

        public Skills? Skills { get; set; }

        public Dictionary<MongoId, TraderInfo>? TradersInfo { get; set; }

        public PmcHideout? Hideout { get; set; }

        /// <summary>Achievement id → when it was reached (seconds since 1970).</summary>
        public Dictionary<MongoId, long> Achievements { get; set; } = [];

        public PmcInventory? Inventory { get; set; }
    }
}

namespace CydeLia.Server.Core.Models.Eft.Common.Tables
{
    /// <summary>A character's own info (the account's info is Models.Eft.Profile.Info).</summary>
    public partial class Info
    {
        public string? Nickname { get; set; }
        public string? LowerNickname { get; set; }
        public string? Side { get; set; }
        public int? Level { get; set; }
        public int? Experience { get; set; }
        public int? PrestigeLevel { get; set; }

        [JsonExtensionData]
        public Dictionary<string, JsonElement>? ExtensionData { get; set; }
    }

    public partial class QuestStatus
    {
        [JsonPropertyName("qid")]
        public MongoId QId { get; set; }

        [JsonPropertyName("startTime")]
        public double StartTime { get; set; }

        [JsonPropertyName("status")]
        public QuestStatusEnum Status { get; set; }

        [JsonPropertyName("statusTimers")]
        public Dictionary<QuestStatusEnum, double> StatusTimers { get; set; } = [];

        [JsonPropertyName("completedConditions")]
        public List<string>? CompletedConditions { get; set; }

        [JsonPropertyName("availableAfter")]
        public long? AvailableAfter { get; set; }

        [JsonExtensionData]
        public Dictionary<string, JsonElement>? ExtensionData { get; set; }
    }

    public partial class Skills
    {
        public List<CommonSkill>? Common { get; set; }
        public double? Points { get; set; }

        [JsonExtensionData]
        public Dictionary<string, JsonElement>? ExtensionData { get; set; }
    }

    public partial class CommonSkill
    {
        public string Id { get; set; } = string.Empty;

        /// <summary>100 per level.</summary>
        public double Progress { get; set; }

        [JsonExtensionData]
        public Dictionary<string, JsonElement>? ExtensionData { get; set; }
    }

    public partial class TraderInfo
    {
        [JsonPropertyName("loyaltyLevel")]
        public int? LoyaltyLevel { get; set; }

        [JsonPropertyName("standing")]
        public double? Standing { get; set; }

        [JsonPropertyName("salesSum")]
        public double? SalesSum { get; set; }

        [JsonPropertyName("nextResupply")]
        public double? NextResupply { get; set; }

        [JsonPropertyName("unlocked")]
        public bool? Unlocked { get; set; }

        [JsonExtensionData]
        public Dictionary<string, JsonElement>? ExtensionData { get; set; }
    }

    public partial class PmcHideout
    {
        public Dictionary<string, Production?>? Production { get; set; }
        public List<BotHideoutArea>? Areas { get; set; }
        public Dictionary<string, HideoutImprovement?>? Improvements { get; set; }

        [JsonExtensionData]
        public Dictionary<string, JsonElement>? ExtensionData { get; set; }
    }

    public partial class BotHideoutArea
    {
        [JsonPropertyName("type")]
        public HideoutAreas Type { get; set; }

        [JsonPropertyName("level")]
        public int? Level { get; set; }

        [JsonPropertyName("active")]
        public bool? Active { get; set; }

        [JsonPropertyName("passiveBonusesEnabled")]
        public bool? PassiveBonusesEnabled { get; set; }

        [JsonPropertyName("constructing")]
        public bool? Constructing { get; set; }

        /// <summary>When the construction finishes (seconds since 1970).</summary>
        [JsonPropertyName("completeTime")]
        public long? CompleteTime { get; set; }

        [JsonExtensionData]
        public Dictionary<string, JsonElement>? ExtensionData { get; set; }
    }

    public partial class PmcInventory
    {
        [JsonPropertyName("items")]
        public List<Item>? Items { get; set; }

        [JsonExtensionData]
        public Dictionary<string, JsonElement>? ExtensionData { get; set; }
    }
}

namespace CydeLia.Server.Core.Models.Eft.Hideout
{
    public partial class Production
    {
        public MongoId? RecipeId { get; set; }
        public double? ProductionTime { get; set; }
        public double? Progress { get; set; }
        public long? StartTimestamp { get; set; }
        public double? SkipTime { get; set; }
        public bool? InProgress { get; set; }
        public bool? Interrupted { get; set; }
        public bool? AvailableForFinish { get; set; }
        public bool? AlderelIsComplete { get; set; }
        public bool? AlderelIsScavCase { get; set; }
        public bool? AlderelIsCultistCircle { get; set; }

        [JsonExtensionData]
        public Dictionary<string, JsonElement>? ExtensionData { get; set; }
    }

    public partial class HideoutImprovement
    {
        [JsonPropertyName("completed")]
        public bool? Completed { get; set; }

        [JsonPropertyName("improveCompleteTimestamp")]
        public long? ImproveCompleteTimestamp { get; set; }

        [JsonExtensionData]
        public Dictionary<string, JsonElement>? ExtensionData { get; set; }
    }
}

namespace CydeLia.Server.Core.Models.Enums
{
    [JsonConverter(typeof(JsonStringEnumConverter<QuestStatusEnum>))]
    public enum QuestStatusEnum
    {
        Locked,
        AvailableForStart,
        Started,
        AvailableForFinish,
        Success,
        Fail,
        FailRestartable,
        MarkedAsFailed,
        Expired,
        AvailableAfter
    }
}

namespace CydeLia.Server.Core.Models.Enums.Hideout
{
    public enum HideoutAreas
    {
        Vents,
        Security,
        WaterCloset,
        Stash,
        Generator,
        Heating,
        WaterCollector,
        MedStation,
        Kitchen,
        RestSpace,
        Workbench,
        IntelligenceCenter,
        ShootingRange,
        Library,
        ScavCase,
        Illumination,
        AirFilteringUnit,
        SolarPower,
        BoozeGenerator,
        BitcoinFarm,
        Gym
    }
}

namespace CydeLia.Server.Core.Models.Eft.Profile
{
    public partial class AlderelProfile
    {
        [JsonPropertyName("alderel")]
        public AlderelData? AlderelData { get; set; } = new();
    }

    public partial class AlderelData
    {
        public PendingPrestige? PendingPrestige { get; set; }

        [JsonExtensionData]
        public Dictionary<string, JsonElement>? ExtensionData { get; set; }
    }

    public partial class PendingPrestige
    {
        public int PrestigeLevel { get; set; }
    }
}
