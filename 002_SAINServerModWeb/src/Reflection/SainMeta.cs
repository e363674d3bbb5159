using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using System.Text.RegularExpressions;

namespace SAINServerMod.Web.Reflection;

/// <summary>
/// What the editors show of a field besides its value: its name, help text, range and rounding,
/// and whether it is an advanced or a developer setting. Read from the field's attributes:
/// [Description], [Range], [EditorBrowsable(Advanced)] (advanced) and [EditorBrowsable(Never)] (developer).
/// </summary>
public class SainMeta
{
    public string Name { get; init; } = string.Empty;
    public string? Description { get; init; }
    public bool HasRange { get; init; }
    public float Min { get; init; }
    public float Max { get; init; }

    /// <summary>Steps per unit a number is rounded to (100 keeps two decimals).</summary>
    public float Rounding { get; init; } = 100f;

    public bool Advanced { get; init; }
    public bool Developer { get; init; }

    public float Round(float value) => Rounding > 0f ? MathF.Round(value * Rounding) / Rounding : value;

    public float Clamp(float value) => HasRange ? Math.Clamp(value, Min, Max) : value;

    public static SainMeta From(FieldInfo field)
    {
        var range = field.GetCustomAttribute<RangeAttribute>();
        var browsable = field.GetCustomAttribute<EditorBrowsableAttribute>()?.State;
        return new SainMeta
        {
            Name = Regex.Replace(field.Name, "(?<=[a-z])(?=[A-Z])", " "),
            Description = field.GetCustomAttribute<DescriptionAttribute>()?.Description,
            HasRange = range is not null,
            Min = range is null ? 0f : Convert.ToSingle(range.Minimum),
            Max = range is null ? 0f : Convert.ToSingle(range.Maximum),
            Advanced = browsable == EditorBrowsableState.Advanced,
            Developer = browsable == EditorBrowsableState.Never,
        };
    }
}
