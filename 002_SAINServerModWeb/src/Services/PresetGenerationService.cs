using CydeLia.DI.Annotations;
using SAIN.Preset.Shared.Enums;

namespace SAINServerMod.Generators;

/// <summary>A bot type and the section of the config it is filed under.</summary>
public sealed record SainBotType(ESainWildSpawnType WildSpawnType, string? Section);

/// <summary>Knows the bot types a preset holds settings for.</summary>
[Injectable(InjectionType.Singleton)]
public class PresetGenerationService
{
    public IEnumerable<SainBotType> AllBotTypes() =>
    [
        new(ESainWildSpawnType.assault, "Scavs"),
        new(ESainWildSpawnType.marksman, "Scavs"),
        new(ESainWildSpawnType.cursedAssault, "Scavs"),
        new(ESainWildSpawnType.pmcUSEC, "PMCs"),
        new(ESainWildSpawnType.pmcBEAR, "PMCs"),
        new(ESainWildSpawnType.exUsec, "Rogues"),
        new(ESainWildSpawnType.pmcBot, "Raiders"),
    ];
}
