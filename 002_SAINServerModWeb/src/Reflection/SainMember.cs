using System.Reflection;

namespace SAINServerMod.Web.Reflection;

/// <summary>A public field of a settings object, bound to that object.</summary>
public class SainMember
{
    private readonly object _owner;
    private readonly FieldInfo _field;

    public SainMember(object owner, FieldInfo field)
    {
        _owner = owner;
        _field = field;
        Meta = SainMeta.From(field);
    }

    public SainMeta Meta { get; }
    public Type ValueType => _field.FieldType;
    public SainFieldKind Kind => SainValue.Classify(ValueType);

    public object? GetValue() => _field.GetValue(_owner);

    /// <summary>The field as an editable value; its default is the field's value on a new settings object.</summary>
    public SainValue ToValue() => new()
    {
        Meta = Meta,
        ValueType = ValueType,
        Getter = GetValue,
        Setter = _field.IsInitOnly ? null : value => _field.SetValue(_owner, value),
        Default = _field.DeclaringType?.GetConstructor(Type.EmptyTypes) is null
            ? null
            : () => _field.GetValue(Activator.CreateInstance(_field.DeclaringType!)),
    };
}
