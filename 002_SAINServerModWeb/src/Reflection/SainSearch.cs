namespace SAINServerMod.Web.Reflection;

/// <summary>A field found by <see cref="SainSearch.Collect"/>, with the path of sections leading to it.</summary>
public sealed record SainSearchHit(string Breadcrumb, SainMember Member);

/// <summary>Finds the visible fields of a settings object, and of its nested sections, whose name contains a query.</summary>
public static class SainSearch
{
    public static List<SainSearchHit> Collect(object target, string query, bool showAdvanced, bool showDeveloper)
    {
        var hits = new List<SainSearchHit>();
        Collect(target, "General", query.Trim(), showAdvanced, showDeveloper, hits);
        return hits;
    }

    private static void Collect(object target, string breadcrumb, string query, bool showAdvanced, bool showDeveloper, List<SainSearchHit> hits)
    {
        foreach (var member in SainReflection.Members(target))
        {
            if (!SainReflection.IsVisible(member.Meta, showAdvanced, showDeveloper))
                continue;

            if (member.Kind == SainFieldKind.Nested)
            {
                if (member.GetValue() is { } nested)
                    Collect(nested, breadcrumb == "General" ? member.Meta.Name : $"{breadcrumb} › {member.Meta.Name}", query, showAdvanced, showDeveloper, hits);
            }
            else if (member.Kind is not (SainFieldKind.Dictionary or SainFieldKind.List)
                     && member.Meta.Name.Replace(" ", "").Contains(query.Replace(" ", ""), StringComparison.OrdinalIgnoreCase))
            {
                hits.Add(new SainSearchHit(breadcrumb, member));
            }
        }
    }
}
