namespace SAINServerMod.Web.Reflection;

/// <summary>The editor a settings field gets, from its type (<see cref="SainValue.Classify"/>).</summary>
public enum SainFieldKind
{
    Bool,
    Int,
    Float,
    String,
    Enum,
    Nested,
    Dictionary,
    List,
}
