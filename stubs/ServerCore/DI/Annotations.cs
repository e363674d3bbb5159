// Stand-in for CydeLia.DI (the game server's DI annotations): called members only.
namespace CydeLia.DI.Annotations;

public enum InjectionType
{
    Singleton,
    Transient,
    Scoped
}

/// <summary>Marks a class the server registers in its container; lower TypePriority registers (and runs) first.</summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed partial class InjectableAttribute(InjectionType injectionType = InjectionType.Singleton, int typePriority = int.MaxValue) : Attribute
{
    public InjectionType InjectionType { get; set; } = injectionType;
    public int TypePriority { get; set; } = typePriority;
}
