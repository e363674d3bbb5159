// Stand-in for small CydeLia.Server.Core model types (called members only).
using System.Text.Json.Serialization;

namespace CydeLia.Server.Core.Models.Common
{
    public partial record MinMax<T>(T Min, T Max);
}

namespace CydeLia.Server.Core.Models.Utils
{
    /// <summary>Marks the type a route's JSON body is read into.</summary>
    public partial interface IRequestData;
}

namespace CydeLia.Server.Core.Models.Eft.Common
{
    public partial record EmptyRequestData : Utils.IRequestData;
}

namespace CydeLia.Server.Core.Models.Alderel.Mod
{
    /// <summary>The public class a mod assembly carries to be loaded.</summary>
    public partial interface IModMetadata
    {
        string ModGuid { get; }
        string Name { get; }
        string Author { get; }
        SemanticVersioning.Version Version { get; }
    }
}

namespace CydeLia.Server.Core.Models.Alderel.Config
{
    using CydeLia.DI.Annotations;
    using CydeLia.Server.Core.Models.Common;

    /// <summary>Trader settings: how often each trader restocks.</summary>
    [Injectable]
    public partial class TraderConfig
    {
        public List<UpdateTime> UpdateTime { get; set; } = [];
    }

    public partial record UpdateTime
    {
        [JsonPropertyName("traderId")]
        public MongoId TraderId { get; set; }

        /// <summary>Seconds between restocks, picked between Min and Max.</summary>
        [JsonPropertyName("seconds")]
        public MinMax<int> Seconds { get; set; } = new(3600, 3600);
    }

    /// <summary>Flea market settings: which traders list their offers there.</summary>
    [Injectable]
    public partial class RagfairConfig
    {
        public Dictionary<MongoId, bool> Traders { get; set; } = [];
    }
}
