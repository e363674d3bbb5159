// Stand-in for CydeLia.Server.Core's database tables used by the server web UI (called members only),
// filled at start by WebTablesLoad from <data>/database/*.json, else from the copy shipped beside the server.
using System.Text.Json;
using System.Text.Json.Serialization;
using CydeLia.DI.Annotations;
using CydeLia.Server.Core.DI;
using CydeLia.Server.Core.Models.Common;
using CydeLia.Server.Core.Models.Eft.Common.Tables;
using CydeLia.Server.Core.Models.Enums.Hideout;
using CydeLia.Server.Core.Utils;
using CydeLia.Server.StandIn;

namespace CydeLia.Server.Core.Models.Alderel.Tables
{
    [Injectable]
    public partial class GlobalTable
    {
        public GlobalConfiguration Configuration { get; set; } = new();
    }

    public partial class TemplateTable
    {
        /// <summary>Edition name → its starting characters.</summary>
        public Dictionary<string, ProfileSides> Profiles { get; set; } = [];

        public PrestigeTable? Prestige { get; set; }

        public Dictionary<MongoId, CustomizationItem> Customization { get; set; } = [];
    }

    [Injectable]
    public partial class HideoutTable
    {
        public List<HideoutArea> Areas { get; set; } = [];

        public List<HideoutArea>? CustomAreas { get; set; }
    }

    public partial class TradersTable
    {
        public Trader? GetTrader(MongoId traderId) => TryGetValue(traderId, out var trader) ? trader : null;
    }

    /// <summary>Reads the tables' data files once, before the mods' load hooks run.</summary>
    [Injectable(TypePriority = 1)]
    public partial class WebTablesLoad(ServerSettings settings, JsonUtil jsonUtil, GlobalTable globals, TemplateTable templates,
        HideoutTable hideout, TradersTable traders) : IOnLoad
    {
        public Task OnLoadAsync(CancellationToken cancellationToken)
        {
            globals.Configuration = Read<GlobalConfiguration>("globals.json") ?? globals.Configuration;
            var read = Read<TemplateTable>("templates.json");
            if (read != null)
            {
                templates.Profiles = read.Profiles;
                templates.Prestige = read.Prestige;
                templates.Customization = read.Customization;
                foreach (var (id, quest) in read.Quests)
                {
                    templates.Quests.TryAdd(id, quest);
                }
            }

            hideout.Areas = Read<List<HideoutArea>>("hideout.json") ?? hideout.Areas;
            foreach (var (id, trader) in Read<Dictionary<MongoId, Trader>>("traders.json") ?? [])
            {
                traders.TryAdd(id, trader);
            }

            return Task.CompletedTask;
        }

        private T? Read<T>(string file)
        {
            var path = new[] { settings.DataDirectory, AppContext.BaseDirectory }
                .Select(dir => Path.Combine(dir, "database", file))
                .FirstOrDefault(File.Exists);
            return path == null ? default : jsonUtil.Deserialize<T>(File.ReadAllText(path));
        }
    }

    public partial class GlobalConfiguration
    {
        public ExpConfig Exp { get; set; } = new();
    }

    public partial class ExpConfig
    {
        public ExpLevelConfig Level { get; set; } = new();
    }

    public partial class ExpLevelConfig
    {
        /// <summary>Entry n: the experience that level n+1 takes on top of level n.</summary>
        [JsonPropertyName("exp_table")]
        public ExpTableEntry[] ExperienceTable { get; set; } = [];
    }

    public partial record ExpTableEntry
    {
        [JsonPropertyName("exp")]
        public int Experience { get; set; }
    }

    public partial class PrestigeTable
    {
        [JsonPropertyName("elements")]
        public List<PrestigeElement> Elements { get; set; } = [];
    }

    public partial class PrestigeElement
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = string.Empty;

        /// <summary>The achievement granted on reaching this level.</summary>
        [JsonPropertyName("achievementId")]
        public MongoId? AchievementId { get; set; }

        [JsonExtensionData]
        public Dictionary<string, JsonElement>? ExtensionData { get; set; }
    }

    public partial class HideoutArea
    {
        [JsonPropertyName("type")]
        public HideoutAreas Type { get; set; }

        /// <summary>Level ("0", "1", ...) → that stage.</summary>
        [JsonPropertyName("stages")]
        public Dictionary<string, JsonElement>? Stages { get; set; }
    }
}

namespace CydeLia.Server.Core.Models.Eft.Common.Tables
{
    public partial record TraderBase
    {
        [JsonPropertyName("loyaltyLevels")]
        public List<JsonElement>? LoyaltyLevels { get; set; }
    }

    public partial class ProfileSides
    {
        [JsonPropertyName("bear")]
        public TemplateSide? Bear { get; set; }

        [JsonPropertyName("usec")]
        public TemplateSide? Usec { get; set; }
    }

    public partial class TemplateSide
    {
        [JsonPropertyName("character")]
        public TemplateCharacter? Character { get; set; }

        [JsonExtensionData]
        public Dictionary<string, JsonElement>? ExtensionData { get; set; }
    }

    public partial class TemplateCharacter
    {
        public TemplateCustomization? Customization { get; set; }

        [JsonExtensionData]
        public Dictionary<string, JsonElement>? ExtensionData { get; set; }
    }

    public partial class TemplateCustomization
    {
        public MongoId? Head { get; set; }
        public MongoId? Voice { get; set; }
    }

    public partial class CustomizationItem
    {
        [JsonPropertyName("_id")]
        public MongoId Id { get; set; }

        [JsonPropertyName("_parent")]
        public string? Parent { get; set; }

        [JsonPropertyName("_props")]
        public CustomizationProperties? Properties { get; set; }
    }

    public partial class CustomizationProperties
    {
        public List<string>? Side { get; set; }
    }
}
