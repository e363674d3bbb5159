// Stand-in for CydeLia.Server.Core's profile helpers, cloner and extensions used by the server web UI
// (called members only), working on the stand-in's profiles and tables.
using CydeLia.DI.Annotations;
using CydeLia.Server.Core.Models.Alderel.Tables;
using CydeLia.Server.Core.Models.Common;
using CydeLia.Server.Core.Models.Eft.Profile;
using CydeLia.Server.Core.Servers;
using CydeLia.Server.Core.Utils;
using TablesInfo = CydeLia.Server.Core.Models.Eft.Common.Tables.Info;

namespace CydeLia.Server.Core.Helpers.Profile
{
    [Injectable]
    public partial class ProfileHelper(SaveServer saveServer, GlobalTable globalTable)
    {
        /// <summary>Empties the profile's mail; dialogID names the conversations removed.</summary>
        public (bool changed, string dialogID) RemoveAllDialoguesFromProfile(string sessionId)
        {
            var dialogues = MongoId.IsValidMongoId(sessionId) ? saveServer.GetProfile(new MongoId(sessionId))?.DialogueRecords : null;
            if (dialogues == null || dialogues.Count == 0)
            {
                return (false, string.Empty);
            }

            var removed = string.Join(", ", dialogues.Keys);
            dialogues.Clear();
            return (true, removed);
        }

        /// <summary>
        /// The level a total experience reaches: level n is reached once the experience is at least the sum of
        /// the first n entries of the experience table (the first entry is 0, so level 1 starts at 0).
        /// </summary>
        public int GetLevelFromExperience(int experience)
        {
            var table = globalTable.Configuration.Exp.Level.ExperienceTable;
            var level = 0;
            var total = 0;
            while (level < table.Length)
            {
                total += table[level].Experience;
                if (total > experience)
                {
                    break;
                }

                level++;
            }

            return Math.Max(1, level);
        }

        /// <summary>The total experience at the start of a level.</summary>
        public int GetExperience(int level)
        {
            var table = globalTable.Configuration.Exp.Level.ExperienceTable;
            return table.Take(Math.Clamp(level, 0, table.Length)).Sum(entry => entry.Experience);
        }

        public AlderelData GetDefaultAlderelDataObject() => new();
    }

    [Injectable]
    public partial class PrestigeHelper(TemplateTable templateTable)
    {
        /// <summary>The achievement granted with each prestige level, in level order (named by the prestige table's elements).</summary>
        public List<MongoId> PrestigeLevelAchievements =>
            templateTable.Prestige?.Elements.Where(element => element.AchievementId != null).Select(element => element.AchievementId!.Value).ToList() ?? [];

        /// <summary>Moves the profile to the pending prestige level at once.</summary>
        public void ProcessPendingPrestige(AlderelProfile oldProfile, AlderelProfile newProfile, PendingPrestige prestige)
        {
            var info = newProfile.CharacterData?.PmcData?.Info;
            if (info != null)
            {
                info.PrestigeLevel = prestige.PrestigeLevel;
            }

            if (newProfile.AlderelData != null)
            {
                newProfile.AlderelData.PendingPrestige = null;
            }
        }
    }
}

namespace CydeLia.Server.Core.Helpers.Commerce
{
    [Injectable]
    public partial class RewardHelper
    {
        public void AddAchievementToProfile(AlderelProfile profile, MongoId achievementId)
        {
            var pmc = profile.CharacterData?.PmcData;
            pmc?.Achievements.TryAdd(achievementId, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        }
    }
}

namespace CydeLia.Server.Core.Helpers.Bots
{
    /// <summary>Bot helpers: none of their members is called by the web UI; the namespace is imported.</summary>
    public static partial class BotHelper;
}

namespace CydeLia.Server.Core.Services.Profile
{
    /// <summary>Makes new characters; injected by the profiles page, which calls none of its members.</summary>
    [Injectable]
    public partial class CreateProfileService;
}

namespace CydeLia.Server.Core.Utils.Cloners
{
    public partial interface ICloner
    {
        T? Clone<T>(T? obj);
    }

    /// <summary>Deep copies through a JSON round trip.</summary>
    [Injectable]
    public partial class JsonCloner(JsonUtil jsonUtil) : ICloner
    {
        public T? Clone<T>(T? obj) => obj == null ? default : jsonUtil.Deserialize<T>(jsonUtil.Serialize(obj));
    }
}

namespace CydeLia.Server.Core.Extensions
{
    public static partial class InfoExtensions
    {
        /// <summary>The character's prestige level; the stand-in keeps one level for every game mode.</summary>
        public static int GetPrestigeLevel(this TablesInfo info, string gameMode) => info.PrestigeLevel ?? 0;
    }
}
