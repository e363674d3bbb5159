using Microsoft.AspNetCore.Components;
using SAINServerMod.Web.Reflection;

namespace SAINServerMod.Web.Components;

/// <summary>
/// Generic section/leaf editor for any SAIN settings object. Top-level fields of the target are grouped into a
/// nav + scrolled content area: leaf fields are gathered into a "General" section, while each non-leaf field becomes
/// its own section (a Nested field hosts a SainSettingsEditor at depth 1, dictionaries and lists get their own editors).
/// A search box at the top shows matching settings grouped by breadcrumb.
/// Preserves reference identity (mutates the model in place), so callers need no write-back.
/// </summary>
public partial class SainSectionEditor : ComponentBase
{
    private sealed record Section(string Name, SainMember? Member, List<SainMember>? Leaves);

    private List<Section> _sections = new();
    private string? _selected;
    private object? _lastTarget;
    private string _query = string.Empty;

    [Parameter, EditorRequired] public object? Target { get; set; }
    [Parameter] public EventCallback OnChanged { get; set; }

    [CascadingParameter(Name = "ShowAdvanced")] public bool ShowAdvanced { get; set; } = true;
    [CascadingParameter(Name = "ShowDeveloper")] public bool ShowDeveloper { get; set; }

    protected override void OnParametersSet()
    {
        if (_lastTarget == Target) return;
        _lastTarget = Target;
        _sections = BuildSections();
        _selected = _sections.FirstOrDefault()?.Name;
        _query = string.Empty;
    }

    private List<Section> BuildSections()
    {
        var sections = new List<Section>();
        if (Target is null) return sections;

        var members = SainReflection.Members(Target);
        var leaves = members.Where(IsLeaf).ToList();
        if (leaves.Count > 0) sections.Add(new Section("General", null, leaves));
        foreach (var m in members.Where(m => !IsLeaf(m)))
            sections.Add(new Section(m.Meta.Name, m, null));
        return sections;
    }

    private bool Visible(SainMember m) => SainReflection.IsVisible(m.Meta, ShowAdvanced, ShowDeveloper);

    private static bool IsLeaf(SainMember m) => m.Kind is SainFieldKind.Bool or SainFieldKind.Int
        or SainFieldKind.Float or SainFieldKind.String or SainFieldKind.Enum;
}
