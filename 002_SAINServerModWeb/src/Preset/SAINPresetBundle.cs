/*
 * The root of a preset file, read and written by PresetService through SAINJsonUtil. Info names
 * the file, and the three dictionaries hold gear, personality and per-bot-type settings. The
 * dictionaries start empty, so a new bundle carries only the keys that are added to it.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using SAIN.Preset.Shared.BotSettings.SAINSettings;
using SAIN.Preset.Shared.Enums;
using SAIN.Preset.Shared.Models.Preset.Personalities;
using SAIN.Preset.Shared.Personalities.BasePersonality;

namespace SAIN.Preset.Shared.Preset;

/// <summary>A whole preset, as one JSON file holds it.</summary>
public class SAINPresetBundle
{
    public SAINPresetDefinition Info = new();

    [Description("Multiplies how much each piece of gear gives the wearer away.")]
    [Range(0, 2)]
    public Dictionary<string, float> GearStealthValues = new();

    public Dictionary<EPersonality, PersonalitySettingsClass> Personalities = new();

    public Dictionary<ESainWildSpawnType, SAINSettingsGroupClass> BotSettings = new();
}

/// <summary>The preset's name and what it is meant for.</summary>
public class SAINPresetDefinition
{
    /// <summary>
    /// PresetService.PathOf trims this name and turns characters that a file name can't hold into
    /// '_'. PresetService.Read fills a blank name from the file name.
    /// SainPresetEditService.SaveAsync deletes the old file when this name changes.
    /// </summary>
    [Description("The preset's name; its file is saved under this name.")]
    public string Name = string.Empty;

    public string Description = string.Empty;

    [Description("The default preset this one started from.")]
    public string BaseDifficulty = string.Empty;
}
