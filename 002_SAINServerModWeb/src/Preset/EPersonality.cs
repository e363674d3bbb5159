namespace SAIN.Preset.Shared.Personalities.BasePersonality;

/// <summary>The personalities a bot can be given; the keys of a preset's Personalities.</summary>
public enum EPersonality
{
    Normal,
    Timmy,
    Coward,
    Rat,
    Chad,
    Wreckless,
}
