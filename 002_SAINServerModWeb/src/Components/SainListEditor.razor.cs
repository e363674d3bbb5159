/*
 * Blazor component that edits a list-typed setting held in a SainValue. OnParametersSet reads the
 * list from Value.Get(), finds its element type and sorts it into a kind. BuildRenderTree then
 * shows one of four views: a "No list." note, one collapsible panel per complex item (each with a
 * nested SainSettingsEditor), chips with an add box for scalar items, or an "unsupported" note.
 * RemoveAt, AddNested and AddLeaf change the list returned by Value.Get() directly, then call
 * Changed to re-render and raise OnChanged.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using SAINServerMod.Web.Reflection;

namespace SAINServerMod.Web.Components
{
    /// <summary>
    /// Editor for SAIN list-type configuration fields. Nested item types (List&lt;T&gt; of a complex
    /// class) render a <see cref="MudExpansionPanels"/> list with one collapsible row per item, Remove
    /// and Add item; simple-value lists render chips with Remove and an add box that parses the element type.
    /// </summary>
    public class SainListEditor : ComponentBase
    {
        /// <summary>
        /// SVG path markup strings, passed to MudBlazor buttons as their icons.
        /// </summary>
        private const string DeleteIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M16 9v10H8V9h8m-1.5-6h-5l-1 1H5v2h14V4h-3.5l-1-1zM18 7H6v12c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V7z\"/>";
        private const string AddIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M19 13h-6v6h-2v-6H5v-2h6V5h2v6h6v2z\"/>";

        /// <summary>
        /// Supplies the list through Get() and its declared type through ValueType. OnParametersSet
        /// reads it with no null check, so it must be set.
        /// </summary>
        [Parameter, EditorRequired]
        public SainValue Value { get; set; }

        /// <summary>
        /// Nesting level. Each item editor receives Depth + 1.
        /// </summary>
        [Parameter] public int Depth { get; set; }
        /// <summary>
        /// Raised after every add or remove. It is also passed to each nested item editor, so edits
        /// inside an item reach the parent too.
        /// </summary>
        [Parameter] public EventCallback OnChanged { get; set; }

        /// <summary>
        /// Null when Value.Get() does not return an IList, which selects the "No list." view.
        /// </summary>
        private System.Collections.IList _list;
        private SainFieldKind _elemKind;
        /// <summary>
        /// Falls back to object when OnParametersSet cannot find an element type.
        /// </summary>
        private Type _elemType = typeof(object);
        /// <summary>
        /// True for the scalar kinds that the chip view can display and parse.
        /// </summary>
        private bool _isLeaf;
        /// <summary>
        /// Text bound to the add box or enum select. It is cleared only after an item is added
        /// successfully.
        /// </summary>
        private string _addText = string.Empty;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (_list == null)
            {
                builder.OpenComponent<MudText>(0);
                builder.AddComponentParameter(1, "Typo", Typo.caption);
                builder.AddComponentParameter(2, "Class", "alderel-muted");
                builder.AddAttribute(3, "ChildContent", (RenderFragment)(b => b.AddContent(4, "No list.")));
                builder.CloseComponent();
                return;
            }

            // Complex items: each item gets its own MudExpansionPanels wrapper, with the title row
            // and editor built below.
            if (_elemKind == SainFieldKind.Nested)
            {
                for (int i = 0; i < _list.Count; i++)
                {
                    // The loop variable is shared across iterations. Without this copy, every
                    // Remove handler and content lambda would see the final value of i, which
                    // equals _list.Count.
                    int index = i;
                    builder.OpenComponent<MudExpansionPanels>(5);
                    builder.AddComponentParameter(6, "Elevation", 0);
                    builder.AddComponentParameter(7, "Class", "sain-panels");
                    builder.AddAttribute(8, "ChildContent", (RenderFragment)(panels =>
                    {
                        panels.OpenComponent<MudExpansionPanel>(9);
                        panels.AddComponentParameter(10, "Class", "sain-subpanel");
                        panels.AddAttribute(11, "TitleContent", (RenderFragment)(title =>
                        {
                            title.OpenElement(12, "div");
                            title.AddAttribute(13, "class", "sain-list-item-head");
                            title.OpenComponent<MudText>(14);
                            title.AddComponentParameter(15, "Typo", Typo.body2);
                            // Shows the item's Name field if it has one, otherwise "Item n".
                            title.AddAttribute(16, "ChildContent", (RenderFragment)(t => t.AddContent(17, ItemTitle(index))));
                            title.CloseComponent();
                            title.OpenComponent<MudIconButton>(19);
                            title.AddComponentParameter(20, "Icon", DeleteIcon);
                            title.AddComponentParameter(21, "Size", Size.Small);
                            title.AddComponentParameter(22, "Color", Color.Error);
                            title.AddComponentParameter(23, "OnClick",
                                EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveAt(index)));
                            title.CloseComponent();
                            title.CloseElement();
                        }));
                        panels.AddAttribute(24, "ChildContent", (RenderFragment)(content =>
                        {
                            content.OpenComponent<SainSettingsEditor>(25);
                            // The item object itself is handed to the nested editor, so its edits
                            // change the list element directly.
                            content.AddComponentParameter(26, "Target", _list[index]);
                            content.AddComponentParameter(27, "Depth", Depth + 1);
                            // Wraps the parent's callback so nested changes notify the parent
                            // without first re-rendering this list.
                            content.AddComponentParameter(28, "OnChanged", EventCallback.Factory.Create(this, OnChanged));
                            content.CloseComponent();
                        }));
                        panels.CloseComponent();
                    }));
                    builder.CloseComponent();
                }

                // A single Add item button follows all the panels and calls AddNested.
                builder.OpenComponent<MudButton>(29);
                builder.AddComponentParameter(30, "StartIcon", AddIcon);
                builder.AddComponentParameter(31, "Size", Size.Small);
                builder.AddComponentParameter(32, "Variant", Variant.Text);
                builder.AddComponentParameter(33, "Color", Color.Primary);
                builder.AddComponentParameter(34, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, AddNested));
                builder.AddComponentParameter(35, "Class", "mt-2");
                builder.AddAttribute(36, "ChildContent", (RenderFragment)(b => b.AddContent(37, "Add item")));
                builder.CloseComponent();
                return;
            }

            // Scalar items: one chip per element, then an add row.
            if (_isLeaf)
            {
                builder.OpenElement(38, "div");
                builder.AddAttribute(39, "class", "sain-chips");
                for (int i = 0; i < _list.Count; i++)
                {
                    int index = i;
                    builder.OpenComponent<MudChip<string>>(40);
                    builder.AddComponentParameter(41, "Color", (Color?)Color.Default);
                    // Closing a chip removes its element. The index is the copy captured above.
                    builder.AddComponentParameter(42, "OnClose",
                        EventCallback.Factory.Create<MudChip<string>>(this, () => RemoveAt(index)));
                    builder.AddComponentParameter(43, "Class", "sain-chip");
                    // A null element renders as an empty chip.
                    builder.AddAttribute(44, "ChildContent", (RenderFragment)(b => b.AddContent(45, _list[index]?.ToString())));
                    builder.CloseComponent();
                }
                builder.CloseElement();

                builder.OpenElement(47, "div");
                builder.AddAttribute(48, "class", "sain-add-row");
                // Enum elements offer a dropdown of the enum's names. Every other scalar kind uses
                // free text that AddLeaf later converts.
                if (_elemType.IsEnum)
                {
                    builder.OpenComponent<MudSelect<string>>(49);
                    builder.AddComponentParameter(50, "Variant", Variant.Outlined);
                    builder.AddComponentParameter(51, "Margin", Margin.Dense);
                    builder.AddComponentParameter(52, "Dense", true);
                    builder.AddComponentParameter(53, "Class", "sain-select");
                    builder.AddComponentParameter(54, "Placeholder", "Add…");
                    builder.AddComponentParameter(55, "Value", _addText);
                    // Selecting an option only stores the text. Nothing is added until the Add
                    // button runs AddLeaf.
                    builder.AddComponentParameter(56, "ValueChanged",
                        EventCallback.Factory.Create<string>(this, value => _addText = value));
                    builder.AddAttribute(57, "ChildContent", (RenderFragment)(items =>
                    {
                        foreach (var name in Enum.GetNames(_elemType))
                        {
                            items.OpenComponent<MudSelectItem<string>>(58);
                            items.AddComponentParameter(59, "Value", name);
                            items.AddAttribute(60, "ChildContent", (RenderFragment)(b => b.AddContent(61, name)));
                            items.CloseComponent();
                        }
                    }));
                    builder.CloseComponent();
                }
                else
                {
                    builder.OpenComponent<MudTextField<string>>(62);
                    builder.AddComponentParameter(63, "Variant", Variant.Outlined);
                    builder.AddComponentParameter(64, "Margin", Margin.Dense);
                    builder.AddComponentParameter(65, "Placeholder", "Add…");
                    builder.AddComponentParameter(66, "Class", "sain-text");
                    builder.AddComponentParameter(67, "Value", _addText);
                    builder.AddComponentParameter(68, "ValueChanged",
                        EventCallback.Factory.Create<string>(this, value => _addText = value));
                    builder.CloseComponent();
                }

                builder.OpenComponent<MudButton>(69);
                builder.AddComponentParameter(70, "StartIcon", AddIcon);
                builder.AddComponentParameter(71, "Size", Size.Small);
                builder.AddComponentParameter(72, "Variant", Variant.Text);
                builder.AddComponentParameter(73, "Color", Color.Primary);
                builder.AddComponentParameter(74, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, AddLeaf));
                builder.AddAttribute(75, "ChildContent", (RenderFragment)(b => b.AddContent(76, "Add")));
                builder.CloseComponent();
                builder.CloseElement();
                return;
            }

            // Reached when the element kind is neither Nested nor one of the scalar kinds.
            builder.OpenComponent<MudText>(77);
            builder.AddComponentParameter(78, "Typo", Typo.caption);
            builder.AddComponentParameter(79, "Class", "alderel-muted");
            builder.AddAttribute(80, "ChildContent", (RenderFragment)(b =>
            {
                b.AddContent(81, "Unsupported list of ");
                b.AddContent(82, _elemType.Name);
                b.AddContent(83, ".");
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Recomputed every time parameters arrive, so a new Value replaces all the cached state.
        /// </summary>
        protected override void OnParametersSet()
        {
            _list = Value.Get() as System.Collections.IList;
            // Arrays use their element type. Generic types use their first generic argument, so
            // List<float> gives float. Anything else falls back to object.
            _elemType = Value.ValueType.IsArray
                ? Value.ValueType.GetElementType() ?? typeof(object)
                : (Value.ValueType.IsGenericType ? Value.ValueType.GetGenericArguments()[0] : typeof(object));
            _elemKind = SainValue.Classify(_elemType);
            // Only these five kinds are treated as leaves. Other kinds that are not Nested reach
            // the unsupported message.
            _isLeaf = _elemKind == SainFieldKind.Bool || _elemKind == SainFieldKind.Int || _elemKind == SainFieldKind.Float
                || _elemKind == SainFieldKind.String || _elemKind == SainFieldKind.Enum;
        }

        /// <summary>
        /// Looks up a public field named "Name" by reflection. The title falls back to a one-based
        /// label when that field is missing, not a string, or blank. For example, index 0 with no
        /// Name gives "Item 1".
        /// </summary>
        private string ItemTitle(int index)
        {
            var item = _list?[index];
            var name = item?.GetType().GetField("Name")?.GetValue(item) as string;
            return string.IsNullOrWhiteSpace(name) ? $"Item {index + 1}" : name;
        }

        /// <summary>
        /// Fixed-size lists such as arrays are left untouched. In that case OnChanged is not raised
        /// and the click does nothing.
        /// </summary>
        private Task RemoveAt(int index) { if (_list == null || _list.IsFixedSize) return Task.CompletedTask; _list.RemoveAt(index); return Changed(); }

        /// <summary>
        /// Creates a new element with a parameterless constructor. Any failure, such as a type
        /// without one or a fixed-size list rejecting Add, is swallowed. Changed still runs
        /// afterwards, so OnChanged fires even when nothing was added.
        /// </summary>
        private Task AddNested()
        {
            if (_list != null)
            {
                try { _list.Add(Activator.CreateInstance(_elemType)); } catch { }
            }
            return Changed();
        }

        /// <summary>
        /// Blank input returns at once without notifying. Enum names are matched case-sensitively
        /// by Enum.Parse. Other types go through Convert.ChangeType, which uses the current
        /// culture, so "1.5" becomes 1.5f for a float list under a culture that uses "." as the
        /// decimal point.
        /// </summary>
        private Task AddLeaf()
        {
            if (_list == null || string.IsNullOrWhiteSpace(_addText))
                return Task.CompletedTask;
            try
            {
                var parsed = _elemType.IsEnum
                    ? Enum.Parse(_elemType, _addText)
                    : Convert.ChangeType(_addText, _elemType);
                _list.Add(parsed);
                _addText = string.Empty;
            }
            catch { }
            return Changed();
        }

        /// <summary>
        /// Re-renders this component first, then awaits the parent's callback.
        /// </summary>
        private async Task Changed()
        {
            StateHasChanged();
            await OnChanged.InvokeAsync();
        }
    }
}
