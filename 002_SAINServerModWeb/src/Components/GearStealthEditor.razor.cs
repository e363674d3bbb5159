/*
 * Shows a short note and, when the preset bundle has a public field named GearStealthValues, a
 * dictionary editor bound to that field through reflection. Change notifications from that editor
 * are forwarded to this component's own OnChanged callback, so the parent learns of edits without
 * this component handling them itself.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using SAIN.Preset.Shared.Preset;
using SAINServerMod.Web.Reflection;
using System.Reflection;

namespace SAINServerMod.Web.Components;

public class GearStealthEditor : ComponentBase
{
    [Parameter, EditorRequired]
    public SAINPresetBundle Bundle { get; set; } = null!;

    [Parameter]
    public EventCallback OnChanged { get; set; }

    /// <summary>
    /// Null when reflection finds no such field, in which case only the note is rendered.
    /// </summary>
    private SainMember? _member;

    protected override void OnInitialized()
    {
        // GetField given only a name matches public fields, so a property or a non-public member
        // with this name yields null here.
        var field = typeof(SAINPresetBundle).GetField(nameof(SAINPresetBundle.GearStealthValues));
        _member = field != null ? new SainMember(Bundle, field) : null;
    }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<MudText>(0);
        __builder.AddComponentParameter(1, "Typo", Typo.body2);
        __builder.AddComponentParameter(2, "Class", "alderel-muted mb-3");
        __builder.AddAttribute(3, "ChildContent", (RenderFragment)(content =>
            content.AddMarkupContent(4, "\r\n    Per-equipment stealth modifiers. Lower values make gear quieter/harder to notice.\r\n")));
        __builder.CloseComponent();

        if (_member != null)
        {
            __builder.OpenComponent<SainDictionaryEditor>(5);
            __builder.AddComponentParameter(6, "Member", _member);
            __builder.AddComponentParameter(7, "OnChanged", EventCallback.Factory.Create(this, OnChanged));
            __builder.CloseComponent();
        }
    }
}
