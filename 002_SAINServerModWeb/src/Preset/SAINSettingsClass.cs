/*
 * Per-difficulty settings for one bot type, split into vision, aim, hearing and mind sections.
 * SainValue.Classify treats each section as Nested, so SainSearch descends into it and shows
 * matches under breadcrumbs like "Vision". In the editors, SainMeta reads each field's attributes:
 * [Range] sets the clamp, [Category] sets the group, and [EditorBrowsable] hides a field unless
 * advanced or developer fields are shown.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using SAIN.Preset.Shared.Enums;
using SAIN.Preset.Shared.Personalities.BasePersonality;

namespace SAIN.Preset.Shared.BotSettings.SAINSettings;

/// <summary>One bot type's settings across its difficulties.</summary>
public class SAINSettingsGroupClass
{
    [Description("The bot type's name as the admin reads it.")]
    public string Name = string.Empty;

    [Description("Scales every difficulty of this bot type at once.")]
    [Range(0.1, 5)]
    public float DifficultyModifier = 1f;

    /// <summary>
    /// This starts empty, so a difficulty has settings only once an entry for it is added.
    /// </summary>
    public Dictionary<ESainBotDifficulty, SAINSettingsClass> Settings = new();
}

/// <summary>The settings of one bot type at one difficulty.</summary>
public class SAINSettingsClass
{
    public VisionSettings Vision = new();
    public AimSettings Aiming = new();
    public HearingSettings Hearing = new();
    public MindSettings Mind = new();
}

public class VisionSettings
{
    [Description("How far the bot can see, in meters.")]
    [Range(50, 500)]
    public float VisibleDistance = 150f;

    /// <summary>
    /// This is an int, so SainValue.Classify gives it an Int editor; the float fields here get
    /// Float editors.
    /// </summary>
    [Description("Width of the bot's field of view, in degrees.")]
    [Range(30, 180)]
    public int VisibleAngle = 160;

    /// <summary>
    /// SainReflection.Categories groups this field under "Night" and every other field of this
    /// class under "General".
    /// </summary>
    [Category("Night")]
    [Description("Multiplies the visible distance at night.")]
    [Range(0.1, 1)]
    public float NightVisionMultiplier = 0.5f;
}

public class AimSettings
{
    [Description("Scales how tightly shots group.")]
    [Range(0.1, 5)]
    public float AccuracyMultiplier = 1f;

    [Description("Scales the time the bot takes to aim.")]
    [Range(0.1, 3)]
    public float AimTimeMultiplier = 1f;

    [Description("The body part the bot aims at first.")]
    public EAimPart PreferredAimPart = EAimPart.Body;

    /// <summary>
    /// This field has no [Range], so SainMeta.Clamp returns any value unchanged; SainMeta.Round
    /// still rounds to two decimals, so 250.456 becomes 250.46.
    /// </summary>
    [Description("Beyond this distance, in meters, the bot does not shoot.")]
    public float MaxAimDistance = 250f;

    /// <summary>
    /// SainMeta marks this field as Advanced, so SainReflection.IsVisible hides it unless advanced
    /// fields are shown.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [Description("Whether the bot may aim for the head.")]
    public bool AllowHeadshots = true;
}

public class HearingSettings
{
    [Description("Scales the distance at which the bot hears sounds.")]
    [Range(0.1, 3)]
    public float HearingMultiplier = 1f;

    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [Description("Chance, from 0 to 1, that the bot hears a footstep at the edge of its range.")]
    [Range(0, 1)]
    public float FootstepSensitivity = 0.5f;
}

public class MindSettings
{
    [Description("From 0 (careful) to 100 (reckless).")]
    [Range(0, 100)]
    public int Aggression = 50;

    [Description("Whether the bot calls out to its squad.")]
    public bool CanTalk = true;

    /// <summary>
    /// SainValue.Classify gives this list the List kind, so SainSearch never returns it as a match.
    /// </summary>
    [Description("The personalities this bot type can be given.")]
    public List<EPersonality> AllowedPersonalities = new();

    /// <summary>
    /// EditorBrowsableState.Never makes SainMeta mark this field as Developer, so it shows only
    /// when developer fields are shown.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    [Description("Writes the bot's decisions to the server log.")]
    public bool DebugDecisions;
}
