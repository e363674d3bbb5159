using System.Collections;

namespace SAINServerMod.Web.Reflection;

/// <summary>
/// One editable value: a field of a settings object or an entry of a dictionary, read and written
/// in place through <see cref="Getter"/> and <see cref="Setter"/>.
/// </summary>
public class SainValue
{
    public SainMeta Meta { get; init; } = new();
    public Type ValueType { get; init; } = typeof(object);
    public Func<object?> Getter { get; init; } = () => null;

    /// <summary>Null for a read-only value.</summary>
    public Action<object?>? Setter { get; init; }

    /// <summary>The value a fresh settings object holds; null when there is none to reset to.</summary>
    public Func<object?>? Default { get; init; }

    public SainFieldKind Kind => Classify(ValueType);
    public bool CanWrite => Setter is not null;
    public bool HasDefault => Default is not null;

    public object? Get() => Getter();

    public void Set(object? value) => Setter?.Invoke(value);

    public static SainFieldKind Classify(Type type)
    {
        if (type == typeof(bool)) return SainFieldKind.Bool;
        if (type.IsEnum) return SainFieldKind.Enum;
        if (type == typeof(string)) return SainFieldKind.String;
        if (type == typeof(float) || type == typeof(double) || type == typeof(decimal)) return SainFieldKind.Float;
        if (type.IsPrimitive && type != typeof(char)) return SainFieldKind.Int;
        if (typeof(IDictionary).IsAssignableFrom(type)) return SainFieldKind.Dictionary;
        if (typeof(IList).IsAssignableFrom(type)) return SainFieldKind.List;
        return SainFieldKind.Nested;
    }
}
