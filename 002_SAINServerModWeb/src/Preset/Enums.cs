namespace SAIN.Preset.Shared.Enums;

/// <summary>The bot types SAIN keeps settings for; the names are the keys of a preset's BotSettings.</summary>
public enum ESainWildSpawnType
{
    assault,
    marksman,
    cursedAssault,
    pmcUSEC,
    pmcBEAR,
    exUsec,
    pmcBot,
}

/// <summary>The difficulties each bot type has its own settings for.</summary>
public enum ESainBotDifficulty
{
    easy,
    normal,
    hard,
    impossible,
}

/// <summary>The body part a bot aims at first.</summary>
public enum EAimPart
{
    Head,
    Body,
    Legs,
}
