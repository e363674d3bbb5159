/*
 * Settings for one personality. They are public fields, which SainReflection lists for the editors
 * and SAINJsonUtil writes because IncludeFields is on. SainMeta turns the field names and
 * attributes into labels, help text and ranges.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace SAIN.Preset.Shared.Models.Preset.Personalities;

/// <summary>How one personality behaves, and how often it is picked.</summary>
public class PersonalitySettingsClass
{
    [Description("Shown to the admin above the personality's settings.")]
    public string Description = string.Empty;

    [Description("Whether bots can be given this personality.")]
    public bool Enabled = true;

    /// <summary>
    /// SainMeta.From spaces this name out as "Random Chance", and reads the range 0 to 100 for
    /// SainMeta.Clamp.
    /// </summary>
    [Description("Percent chance that a bot able to take this personality gets it.")]
    [Range(0, 100)]
    public float RandomChance = 20f;

    [Description("Scales how readily the bot pushes an enemy.")]
    [Range(0.1, 3)]
    public float AggressionMultiplier = 1f;

    [Description("Whether the bot rushes an enemy it has lost sight of.")]
    public bool CanRushEnemies;
}
