/*
 * Renders one labelled integer setting: a text label, a spacer, a MudNumericField bounded by Min
 * and Max (0 to Int32.MaxValue unless given), and an optional divider. When the field changes, the
 * component stores the new number in Value and then forwards it through ValueChanged, which gives
 * the parent two-way binding. Disabled greys the label, drops the hover class from the row and
 * disables the field.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;
using MudBlazor.Utilities;

namespace CydeLia.Launcher.Components.Settings;

public class SettingNumberComponent : ComponentBase
{
    [Parameter]
    public bool Disabled { get; set; }

    [Parameter]
    public bool AddDiv { get; set; }

    [Parameter]
    public int Value { get; set; }

    [Parameter]
    public int Min { get; set; }

    [Parameter]
    public int Max { get; set; } = Int32.MaxValue;

    [Parameter]
    public EventCallback<int> ValueChanged { get; set; }

    [Parameter]
    public string OptionName { get; set; } = "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudContainer>(0);
        builder.AddComponentParameter(1, "Class", "pa-0");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(3, "a");
            // When disabled, the hover class is replaced by an empty string, so the row keeps its
            // layout without the hover styling.
            content.AddAttribute(4, "class", "d-flex justify-center align-center " + (Disabled ? "" : "setting-on-hover") + " py-2 px-5");

            content.OpenComponent<MudText>(5);
            content.AddComponentParameter(6, "Class", GetTextClasses());
            content.AddAttribute(7, "ChildContent", (RenderFragment)(text => text.AddContent(8, OptionName)));
            content.CloseComponent();

            content.OpenComponent<MudSpacer>(10);
            content.CloseComponent();

            content.OpenComponent<MudNumericField<int>>(12);
            content.AddComponentParameter(13, "Value", Value);
            content.AddComponentParameter(14, "ValueChanged", EventCallback.Factory.Create<int>(this, new Func<int, Task>(OnValueChanged)));
            content.AddComponentParameter(15, "Disabled", Disabled);
            content.AddComponentParameter(16, "Min", Min);
            content.AddComponentParameter(17, "Max", Max);
            // With Immediate off, the field reports a value only when it commits the input rather
            // than on every keystroke, so the parent receives fewer updates.
            content.AddComponentParameter(18, "Immediate", false);
            content.AddComponentParameter(19, "Variant", Variant.Text);
            content.AddComponentParameter(20, "Style", "max-width: 90px");
            content.CloseComponent();

            content.CloseElement();
        }));
        builder.CloseComponent();

        if (AddDiv)
        {
            builder.OpenComponent<MudDivider>(21);
            builder.AddComponentParameter(22, "DividerType", DividerType.Middle);
            builder.AddComponentParameter(23, "Class", "ma-0");
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// no-select is always present; disabled-switch is added only in the disabled state.
    /// </summary>
    private string GetTextClasses()
    {
        var builder = new CssBuilder().AddClass("no-select");

        if (Disabled)
        {
            builder.AddClass("disabled-switch");
        }

        return builder.Build();
    }

    #region Logic
    /// <summary>
    /// Value is updated first so the field keeps showing the new number even if the parent does not
    /// pass it back; with no parent handler bound, InvokeAsync does nothing.
    /// </summary>
    private async Task OnValueChanged(int value)
    {
        Value = value;
        await ValueChanged.InvokeAsync(value);
    }
    #endregion
}
