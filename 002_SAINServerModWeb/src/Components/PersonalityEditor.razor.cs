/*
 * Lets the user pick one personality from the preset bundle and edit its settings. The key list
 * and the first selection are taken once at initialization. Picking another key in the dropdown
 * swaps the settings object handed to the section editor. When the lookup finds nothing, a caption
 * takes the editor's place. Edits made inside the section editor reach the parent through the
 * forwarded OnChanged callback.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using SAIN.Preset.Shared.Models.Preset.Personalities;
using SAIN.Preset.Shared.Personalities.BasePersonality;
using SAIN.Preset.Shared.Preset;
using SAINServerMod.Web.Reflection;
using System.Collections.Generic;
using System.Linq;

namespace SAINServerMod.Web.Components;

public class PersonalityEditor : ComponentBase
{
    [Parameter, EditorRequired]
    public SAINPresetBundle Bundle { get; set; } = null!;

    [Parameter]
    public EventCallback OnChanged { get; set; }

    /// <summary>
    /// Snapshot of the dictionary's keys at initialization, so keys added to the bundle later do
    /// not appear in the dropdown.
    /// </summary>
    private List<EPersonality> _keys = new();
    private EPersonality _selected;
    private PersonalitySettingsClass? _settings;

    protected override void OnInitialized()
    {
        _keys = Bundle.Personalities.Keys.ToList();
        // With no personalities this is the enum's default value, so the lookup below fails,
        // _settings stays null and the caption is shown.
        _selected = _keys.FirstOrDefault();
        Bundle.Personalities.TryGetValue(_selected, out _settings);
    }

    /// <summary>
    /// Called through the select's ValueChanged callback, which is created with this component as
    /// receiver, so the component re-renders afterwards with the new settings.
    /// </summary>
    private void OnSelected(EPersonality key)
    {
        _selected = key;
        // TryGetValue sets _settings to null on a miss, so settings from the previous selection
        // are never left showing.
        Bundle.Personalities.TryGetValue(_selected, out _settings);
    }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<MudStack>(0);
        __builder.AddComponentParameter(1, "Row", true);
        __builder.AddComponentParameter(2, "Spacing", 3);
        __builder.AddComponentParameter(3, "AlignItems", (AlignItems?)AlignItems.Center);
        __builder.AddComponentParameter(4, "Wrap", (Wrap?)Wrap.Wrap);
        __builder.AddComponentParameter(5, "Class", "mb-3");
        __builder.AddAttribute(6, "ChildContent", (RenderFragment)(stack =>
        {
            stack.OpenComponent<MudSelect<EPersonality>>(7);
            stack.AddComponentParameter(8, "Value", _selected);
            stack.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<EPersonality>(this, OnSelected));
            stack.AddComponentParameter(10, "Label", "Personality");
            stack.AddComponentParameter(11, "Variant", Variant.Outlined);
            stack.AddComponentParameter(12, "Margin", Margin.Dense);
            stack.AddComponentParameter(13, "Dense", true);
            stack.AddComponentParameter(14, "Style", "min-width:220px;");
            stack.AddAttribute(15, "ChildContent", (RenderFragment)(select =>
            {
                // Every item reuses sequence 16 because Blazor sequence numbers mark positions in
                // the source, not loop iterations.
                foreach (var key in _keys)
                {
                    select.OpenComponent<MudSelectItem<EPersonality>>(16);
                    select.AddComponentParameter(17, "Value", key);
                    // AddContent renders the enum value as text, so each option is labelled with
                    // the enum member's name.
                    select.AddAttribute(18, "ChildContent", (RenderFragment)(item => item.AddContent(19, key)));
                    select.CloseComponent();
                }
            }));
            stack.CloseComponent();
        }));
        __builder.CloseComponent();

        if (_settings != null)
        {
            // A null, empty or whitespace-only description skips the info alert.
            if (!string.IsNullOrWhiteSpace(_settings.Description))
            {
                __builder.OpenComponent<MudAlert>(20);
                __builder.AddComponentParameter(21, "Severity", Severity.Info);
                __builder.AddComponentParameter(22, "Variant", Variant.Outlined);
                __builder.AddComponentParameter(23, "Dense", true);
                __builder.AddComponentParameter(24, "Class", "mb-3");
                __builder.AddAttribute(25, "ChildContent", (RenderFragment)(alert => alert.AddContent(26, _settings.Description)));
                __builder.CloseComponent();
            }

            __builder.OpenComponent<SainSectionEditor>(27);
            __builder.AddComponentParameter(28, "Target", (object)_settings);
            __builder.AddComponentParameter(29, "OnChanged", EventCallback.Factory.Create(this, OnChanged));
            __builder.CloseComponent();
        }
        else
        {
            __builder.OpenComponent<MudText>(30);
            __builder.AddComponentParameter(31, "Typo", Typo.caption);
            __builder.AddComponentParameter(32, "Class", "alderel-muted");
            __builder.AddAttribute(33, "ChildContent", (RenderFragment)(text => text.AddContent(34, "This preset has no personality data.")));
            __builder.CloseComponent();
        }
    }
}
