/*
 * Renders one dictionary-valued settings member as editable UI, writing every edit straight back
 * into the live dictionary object. OnParametersSet reads the dictionary from Member, takes the key
 * and value types from its generic arguments, and copies the keys into a list. It also decides
 * whether radio mode applies. BuildRenderTree then shows one of three views: a "No entries."
 * caption, a single radio group, or one editor per key chosen by how SainValue classifies the
 * value type. Every editing path ends by raising OnChanged, so the parent learns of changes made
 * anywhere below it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;
using SAINServerMod.Web.Reflection;

namespace SAINServerMod.Web.Components
{
    /// <summary>
    /// Editor for a Dictionary member. Preset personality tables are
    /// Dictionary&lt;enum, bool&gt; — exactly one is true — so a bool value gets a radio
    /// group. Every other dictionary renders as a "key" -> editor list.
    /// </summary>
    public class SainDictionaryEditor : ComponentBase
    {
        /// <summary>
        /// Required; its GetValue and ValueType feed all of the state built in OnParametersSet.
        /// </summary>
        [Parameter, EditorRequired] public SainMember Member { get; set; } = default!;
        /// <summary>
        /// Only forwarded, as Depth + 1, to nested SainSettingsEditor children.
        /// </summary>
        [Parameter] public int Depth { get; set; }
        [Parameter] public EventCallback OnChanged { get; set; }

        /// <summary>
        /// Null when the member's value is not an IDictionary, which renders as "No entries.".
        /// </summary>
        private IDictionary? _dict;
        private Type _keyType = typeof(object);
        private Type _valueType = typeof(object);
        /// <summary>
        /// Copy of the keys that sets both the render order and the order SetRadio walks, so writes
        /// to _dict never run inside an enumeration of its own Keys collection.
        /// </summary>
        private List<object> _keys = new();
        private bool _radioMode;
        /// <summary>
        /// String form of the key whose value is true, or empty when no entry is true.
        /// </summary>
        private string _radioSelected = string.Empty;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (_dict == null || _dict.Count == 0)
            {
                builder.OpenComponent<MudText>(0);
                builder.AddComponentParameter(1, "Typo", Typo.caption);
                builder.AddComponentParameter(2, "Class", "alderel-muted");
                builder.AddAttribute(3, "ChildContent", (RenderFragment)(content =>
                {
                    content.AddContent(4, "No entries.");
                }));
                builder.CloseComponent();
                return;
            }

            if (_radioMode)
            {
                builder.OpenComponent<MudRadioGroup<string>>(5);
                // Radios are matched by key.ToString(), not by the key object, so two keys with
                // the same text would select together.
                builder.AddComponentParameter(6, "Value", _radioSelected);
                builder.AddComponentParameter(7, "ValueChanged",
                    EventCallback.Factory.Create<string>(this, SetRadio));
                builder.AddAttribute(8, "ChildContent", (RenderFragment)(group =>
                {
                    foreach (object key in _keys)
                    {
                        group.OpenComponent<MudRadio<string>>(9);
                        group.AddComponentParameter(10, "Value", key.ToString());
                        group.AddComponentParameter(11, "Color", Color.Primary);
                        group.AddComponentParameter(12, "Dense", true);
                        group.AddAttribute(13, "ChildContent", (RenderFragment)(radio =>
                        {
                            radio.AddContent(14, Label(key));
                        }));
                        group.CloseComponent();
                    }
                }));
                builder.CloseComponent();
                return;
            }

            foreach (object key in _keys)
            {
                // The result depends only on _valueType, so every entry of one dictionary takes
                // the same branch.
                SainFieldKind kind = SainValue.Classify(_valueType);
                if (kind == SainFieldKind.Nested)
                {
                    builder.OpenComponent<MudExpansionPanels>(15);
                    builder.AddComponentParameter(16, "Elevation", 0);
                    builder.AddComponentParameter(17, "Class", "sain-panels");
                    builder.AddAttribute(18, "ChildContent", (RenderFragment)(panels =>
                    {
                        panels.OpenComponent<MudExpansionPanel>(19);
                        panels.AddComponentParameter(20, "Text", Label(key));
                        panels.AddComponentParameter(21, "Class", "sain-subpanel");
                        panels.AddAttribute(22, "ChildContent", (RenderFragment)(panel =>
                        {
                            panel.OpenComponent<SainSettingsEditor>(23);
                            // Nested values go in as the object itself, so the child editor
                            // changes it in place without any setter.
                            panel.AddComponentParameter(24, "Target", _dict[key]);
                            panel.AddComponentParameter(25, "Depth", Depth + 1);
                            panel.AddComponentParameter(26, "OnChanged",
                                EventCallback.Factory.Create(this, OnChanged));
                            panel.CloseComponent();
                        }));
                        panels.CloseComponent();
                    }));
                    builder.CloseComponent();
                }
                else if (kind == SainFieldKind.List)
                {
                    builder.OpenComponent<MudExpansionPanels>(27);
                    builder.AddComponentParameter(28, "Elevation", 0);
                    builder.AddComponentParameter(29, "Class", "sain-panels");
                    builder.AddAttribute(30, "ChildContent", (RenderFragment)(panels =>
                    {
                        panels.OpenComponent<MudExpansionPanel>(31);
                        panels.AddComponentParameter(32, "Text", Label(key));
                        panels.AddComponentParameter(33, "Class", "sain-subpanel");
                        panels.AddAttribute(34, "ChildContent", (RenderFragment)(panel =>
                        {
                            panel.OpenComponent<SainListEditor>(35);
                            // Goes through EntryValue so a list replaced by the child is written
                            // back under the same key.
                            panel.AddComponentParameter(36, "Value", EntryValue(key));
                            panel.AddComponentParameter(37, "OnChanged",
                                EventCallback.Factory.Create(this, OnChanged));
                            panel.CloseComponent();
                        }));
                        panels.CloseComponent();
                    }));
                    builder.CloseComponent();
                }
                else
                {
                    // Scalar values fall through to a plain field editor bound to the entry.
                    builder.OpenComponent<SainFieldEditor>(38);
                    builder.AddComponentParameter(39, "Value", EntryValue(key));
                    builder.AddComponentParameter(40, "OnChanged",
                        EventCallback.Factory.Create(this, OnChanged));
                    builder.CloseComponent();
                }
            }
        }

        /// <summary>
        /// Runs each time parameters are set, so the key list and mode are rebuilt whenever the
        /// parent re-renders.
        /// </summary>
        protected override void OnParametersSet()
        {
            _dict = Member.GetValue() as IDictionary;
            // A non-generic dictionary, or one without exactly two type arguments, leaves both
            // types as object and never uses radio mode.
            Type[]? args = Member.ValueType.IsGenericType
                ? Member.ValueType.GetGenericArguments() : null;
            _keyType = args != null && args.Length == 2 ? args[0] : typeof(object);
            _valueType = args != null && args.Length == 2 ? args[1] : typeof(object);
            _keys = _dict?.Keys.Cast<object>().ToList() ?? new List<object>();

            // For example, Dictionary<EPersonality, bool> yields keys of EPersonality and values
            // of bool, so radio mode is on. The key type is matched by name only, in any
            // namespace.
            _radioMode = _valueType == typeof(bool) && _keyType.Name == "EPersonality";
            if (_radioMode && _dict != null)
            {
                // Takes the first key in list order whose value is true. If several are true,
                // later ones are not shown as selected. If none is true, nothing is checked.
                _radioSelected = _keys.FirstOrDefault(
                    k => _dict[k] is bool b && b)?.ToString() ?? string.Empty;
            }
        }

        private string Label(object key) => key.ToString() ?? string.Empty;

        /// <summary>SainValue wrapper over one dictionary entry so it edits in place.</summary>
        private SainValue EntryValue(object key)
        {
            // Each entry takes the member's Min, Max and Rounding, but the range only applies when
            // the value type is float, double, int or long.
            bool numeric = _valueType == typeof(float) || _valueType == typeof(double) ||
                           _valueType == typeof(int) || _valueType == typeof(long);
            var meta = new SainMeta
            {
                Name = Label(key),
                Description = Member.Meta.Description,
                HasRange = numeric && Member.Meta.HasRange,
                Min = Member.Meta.Min,
                Max = Member.Meta.Max,
                Rounding = Member.Meta.Rounding,
            };
            // The getter and setter read _dict and key at call time. Edits therefore land in the
            // same dictionary instance and show up on the next read.
            return new SainValue
            {
                Meta = meta,
                ValueType = _valueType,
                Getter = () => _dict![key],
                Setter = v => _dict![key] = v,
            };
        }

        /// <summary>
        /// Enforces exactly one true value. With keys A, B and C, selecting "B" writes A=false,
        /// B=true, C=false, comparing each key.ToString() ordinally.
        /// </summary>
        private Task SetRadio(string selected)
        {
            _radioSelected = selected;
            if (_dict != null)
            {
                foreach (object k in _keys)
                {
                    _dict[k] = string.Equals(k.ToString(), selected, StringComparison.Ordinal);
                }
            }
            // Re-renders first because _radioSelected changed locally, then notifies the parent.
            StateHasChanged();
            return OnChanged.InvokeAsync();
        }
    }
}
