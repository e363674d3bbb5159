/*
 * Renders an editor for any object. Each time parameters are set, it asks SainReflection for the
 * object's categories. For each category, it splits the visible members into simple fields and
 * complex members. Simple fields become SainFieldEditor instances in one group. Each complex
 * member gets an expansion panel holding another SainSettingsEditor, a SainDictionaryEditor or a
 * SainListEditor. Every child receives a callback built from this editor's OnChanged, so edits
 * report upward through every nesting level.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;
using SAINServerMod.Web.Reflection;

namespace SAINServerMod.Web.Components;

/// <summary>
/// Builds an editor for any object by walking its properties. Simple members become fields; nested objects, lists and dictionaries get their own editors inside panels.
/// Cascades <see cref="ShowAdvanced" /> and <see cref="ShowDeveloper"/> so their descendants filter too.
/// </summary>
public class SainSettingsEditor : ComponentBase
{
    [Parameter, EditorRequired] public object? Target { get; set; }
    /// <summary>
    /// Only passed on to nested editors as Depth + 1; this component does not otherwise read it.
    /// </summary>
    [Parameter] public int Depth { get; set; }
	[Parameter] public EventCallback OnChanged { get; set; }
    /// <summary>
    /// Defaults to true when no ancestor supplies the cascading value, so advanced members stay
    /// visible unless something turns them off.
    /// </summary>
    [CascadingParameter(Name = "ShowAdvanced")] public bool ShowAdvanced { get; set; } = true;
    [CascadingParameter(Name = "ShowDeveloper")] public bool ShowDeveloper { get; set; }

    private List<SainCategory> Categories = [];

    /// <summary>
    /// Rebuilt on every parameter update, so a new Target is reflected at once; a null Target gives
    /// an empty list.
    /// </summary>
    protected override void OnParametersSet() => Categories = Target is null ? [] : SainReflection.Categories(Target);

    private bool Visible(SainMember m) => SainReflection.IsVisible(m.Meta, ShowAdvanced, ShowDeveloper);

    private static bool IsLeaf(SainMember m) => m.Kind is SainFieldKind.Bool or SainFieldKind.Enum or SainFieldKind.Int or SainFieldKind.Float or SainFieldKind.String;

    /// <summary>
    /// The caption is hidden only when "General" (ordinal, case-sensitive) is the sole category.
    /// For example, a single "General" category gets no header, while "General" plus "Combat" gives
    /// both a caption.
    /// </summary>
    private bool ShowCategoryHeader(string name) => Categories.Count > 1 || !string.Equals(name, "General", StringComparison.Ordinal);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Target is null)
        {
            // Sequence numbers are fixed per source position, which Blazor's diffing relies on;
            // the loops below reuse the same numbers for every item.
            builder.OpenComponent<MudText>(0);
            builder.AddComponentParameter(1, "Typo", Typo.button);
            builder.AddComponentParameter(2, "Class", "alderel-muted");
            builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(content => content.AddContent(4, "Nothing to edit.")));
            builder.CloseComponent();
            return;
        }

        foreach (var category in Categories)
        {
            var leaves = category.Members.Where(m => IsLeaf(m) && Visible(m)).ToList();
            var complex = category.Members.Where(m => !IsLeaf(m) && Visible(m)).ToList();
            // A category whose members are all filtered out is skipped entirely, header included.
            if (leaves.Count == 0 && complex.Count == 0)
                continue;

            if (ShowCategoryHeader(category.Name))
            {
                builder.OpenComponent<MudText>(5);
                builder.AddComponentParameter(6, "Typo", Typo.caption);
                builder.AddComponentParameter(7, "Class", "sain-category alderel-muted");
                builder.AddComponentParameter(8, "ChildContent", (RenderFragment)(content => content.AddContent(9, category.Name)));
                builder.CloseComponent();
            }

            if (leaves.Count > 0)
            {
                builder.OpenElement(10, "div");
                builder.AddAttribute(11, "class", "sain-leaf-group");
                foreach (var leaf in leaves)
                {
                    builder.OpenComponent<SainFieldEditor>(12);
                    builder.AddComponentParameter(13, "Value", leaf.ToValue());
                    // Each field's callback forwards to this editor's own OnChanged, chaining a
                    // change up to the top-level listener.
                    builder.AddComponentParameter(14, "OnChanged", EventCallback.Factory.Create(this, OnChanged));
                    builder.CloseComponent();
                }
                builder.CloseElement();
            }

            if (complex.Count > 0)
            {
                builder.OpenComponent<MudExpansionPanels>(15);
                builder.AddComponentParameter(16, "MultiExpansion", true);
                builder.AddComponentParameter(17, "Elevation", 0);
                builder.AddComponentParameter(18, "Class", "sain-panels");
                builder.AddComponentParameter(19, "ChildContent", (RenderFragment)(panels =>
                {
                    foreach (var member in complex)
                    {
                        panels.OpenComponent<MudExpansionPanel>(20);
                        // The panel title uses the member's metadata name as given, with no
                        // further formatting.
                        panels.AddComponentParameter(21, "Text", member.Meta.Name);
                        panels.AddComponentParameter(22, "Class", "sain-subpanel");
                        panels.AddComponentParameter(23, "ChildContent", (RenderFragment)(panel => RenderComplexMember(panel, member)));
                        panels.CloseComponent();
                    }
                }));
                builder.CloseComponent();
            }
        }
    }

    private void RenderComplexMember(RenderTreeBuilder builder, SainMember member)
    {
        // Complex kinds other than Nested, Dictionary and List render nothing, leaving an empty
        // panel.
        switch (member.Kind)
        {
            case SainFieldKind.Nested:
                builder.OpenComponent<SainSettingsEditor>(24);
                // The child receives the member's current object and lays it out from its own
                // categories one level deeper.
                builder.AddComponentParameter(25, "Target", member.GetValue());
                builder.AddComponentParameter(26, "Depth", Depth + 1);
                builder.AddComponentParameter(27, "OnChanged", EventCallback.Factory.Create(this, OnChanged));
                builder.CloseComponent();
                break;
            case SainFieldKind.Dictionary:
                builder.OpenComponent<SainDictionaryEditor>(28);
                // Unlike the list case, the dictionary editor gets the SainMember itself rather
                // than a value built by ToValue.
                builder.AddComponentParameter(29, "Member", member);
                builder.AddComponentParameter(30, "OnChanged", EventCallback.Factory.Create(this, OnChanged));
                builder.CloseComponent();
                break;
            case SainFieldKind.List:
                builder.OpenComponent<SainListEditor>(31);
                builder.AddComponentParameter(32, "Value", member.ToValue());
                builder.AddComponentParameter(33, "OnChanged", EventCallback.Factory.Create(this, OnChanged));
                builder.CloseComponent();
                break;
        }
    }
}
