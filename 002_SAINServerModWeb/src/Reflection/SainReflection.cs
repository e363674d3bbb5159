using System.ComponentModel;
using System.Reflection;

namespace SAINServerMod.Web.Reflection;

/// <summary>A named group of a settings object's fields ([Category], else "General").</summary>
public sealed record SainCategory(string Name, List<SainMember> Members);

/// <summary>Walks the public fields of the preset model for the generic editors.</summary>
public static class SainReflection
{
    public static List<SainMember> Members(object target) =>
        target.GetType()
            .GetFields(BindingFlags.Public | BindingFlags.Instance)
            .Select(field => new SainMember(target, field))
            .ToList();

    public static List<SainCategory> Categories(object target) =>
        target.GetType()
            .GetFields(BindingFlags.Public | BindingFlags.Instance)
            .GroupBy(field => field.GetCustomAttribute<CategoryAttribute>()?.Category ?? "General")
            .Select(group => new SainCategory(group.Key, group.Select(field => new SainMember(target, field)).ToList()))
            .ToList();

    public static bool IsVisible(SainMeta meta, bool showAdvanced, bool showDeveloper) =>
        (!meta.Advanced || showAdvanced) && (!meta.Developer || showDeveloper);
}
