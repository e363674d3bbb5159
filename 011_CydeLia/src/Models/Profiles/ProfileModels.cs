/*
 * Models for the profile control pages. ProfileSummary is a read-only row, and ProfileDetails
 * bundles it with the edit model, detail sections, flattened properties and prestige info. The
 * edit models are mutable classes with settable properties that forms bind to.
 * ProfileEditModel.Clone copies every nested list through the elements' own Clone, so editing the
 * copy never changes the original. A prestige grant request names the profile, the target level
 * and whether to wipe fully.
 */
using CydeLia.Server.Core.Models.Enums;
using CydeLia.Server.Web.Models.Database;

namespace CydeLia.Server.Web.Models.Profiles;

public sealed record ProfileSummary(
    string Id,
    string Username,
    string Nickname,
    string Side,
    string Edition,
    int? Level,
    int? Experience,
    int ItemCount,
    int? ScavLevel,
    bool HasCharacter,
    bool IsInvalid,
    bool IsWiped,
    string Status)
{
    /// <summary>
    /// N0 uses the current culture's grouping, so 1234 gives "1,234" under en-US; a missing level
    /// shows "n/a".
    /// </summary>
    public string LevelLabel => Level.HasValue ? Level.Value.ToString("N0") : "n/a";
}

public sealed record ProfileDetails(
    ProfileSummary Summary,
    ProfileEditModel EditModel,
    IReadOnlyList<DatabaseDetailSection> DetailSections,
    IReadOnlyList<DatabaseProperty> Properties,
    string PropertiesJson,
    ProfilePrestigeInfo PrestigeInfo);

public sealed record ProfilePrestigeInfo(int CurrentLevel, int MaxLevel, IReadOnlyList<ProfilePrestigeEditModel> Tiers);

public sealed record ProfilePrestigeGrantRequest(string ProfileId, int TargetLevel, bool FullWipe);

public enum ProfileQuestEditAction
{
    None,
    AvailableForFinish,
    Restart
}

public sealed class ProfileEditModel
{
    public string Id { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string PmcNickname { get; set; } = string.Empty;
    public int? PmcLevel { get; set; }
    public int? PmcExperience { get; set; }
    public int? ScavLevel { get; set; }
    public int? ScavExperience { get; set; }
    public bool HasCharacter { get; set; }
    public List<ProfileSkillEditModel> Skills { get; set; } = [];
    public List<ProfileHideoutAreaEditModel> HideoutAreas { get; set; } = [];
    public List<ProfileQuestEditModel> Quests { get; set; } = [];
    public List<ProfileQuestOptionModel> MissingQuests { get; set; } = [];
    public List<ProfileTraderEditModel> Traders { get; set; } = [];

    /// <summary>A deep copy, so the form can be edited and reset without touching the cached details.</summary>
    public ProfileEditModel Clone()
    {
        // MemberwiseClone would share the list references, so each list is replaced with copies of
        // its elements.
        var copy = (ProfileEditModel)MemberwiseClone();
        copy.Skills = Skills.Select(skill => skill.Clone()).ToList();
        copy.HideoutAreas = HideoutAreas.Select(area => area.Clone()).ToList();
        copy.Quests = Quests.Select(quest => quest.Clone()).ToList();
        copy.MissingQuests = MissingQuests.Select(quest => quest.Clone()).ToList();
        copy.Traders = Traders.Select(trader => trader.Clone()).ToList();
        return copy;
    }
}

public sealed class ProfileSkillEditModel
{
    public string Id { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public int Level { get; set; }
    public double ProgressInLevel { get; set; }
    /// <summary>
    /// Each level is worth 100 progress points: level 5 with 37.5 progress gives a total of 537.5.
    /// </summary>
    public double TotalProgress => Level * 100d + ProgressInLevel;

    /// <summary>
    /// A shallow copy is enough here, because this class holds only strings and value types, and
    /// the same holds for the other Clone methods in this file.
    /// </summary>
    public ProfileSkillEditModel Clone() => (ProfileSkillEditModel)MemberwiseClone();
}

public sealed class ProfileHideoutAreaEditModel
{
    public string Type { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public int Level { get; set; }
    public int MaxLevel { get; set; }
    public bool Active { get; set; }
    public bool PassiveBonusesEnabled { get; set; }
    public bool Constructing { get; set; }
    public bool CompleteConstruction { get; set; }
    public double? CompleteTime { get; set; }

    public ProfileHideoutAreaEditModel Clone() => (ProfileHideoutAreaEditModel)MemberwiseClone();
}

public sealed class ProfileQuestEditModel
{
    public string Id { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public QuestStatusEnum Status { get; set; }
    public bool IsNew { get; set; }
    public ProfileQuestEditAction PendingAction { get; set; }

    public ProfileQuestEditModel Clone() => (ProfileQuestEditModel)MemberwiseClone();
}

public sealed class ProfileQuestOptionModel
{
    public string Id { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;

    public ProfileQuestOptionModel Clone() => (ProfileQuestOptionModel)MemberwiseClone();
}

public sealed class ProfileTraderEditModel
{
    public string Id { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public int LoyaltyLevel { get; set; }
    public int MaxLoyaltyLevel { get; set; }
    public double Standing { get; set; }
    public double SalesSum { get; set; }
    public double NextResupply { get; set; }
    public bool Unlocked { get; set; }

    public ProfileTraderEditModel Clone() => (ProfileTraderEditModel)MemberwiseClone();
}

/// <summary>
/// Has no Clone and is not part of ProfileEditModel; ProfilePrestigeInfo.Tiers holds these.
/// </summary>
public sealed class ProfilePrestigeEditModel
{
    public string Id { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public int Level { get; set; }
    public bool Achieved { get; set; }
    public long AchievedAt { get; set; }
}
