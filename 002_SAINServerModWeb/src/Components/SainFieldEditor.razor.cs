/*
 * Renders one editable settings field as a three-column row: a label with an optional description
 * tooltip and tag chips, an input chosen by the field's kind, and an optional reset button. The
 * Value parameter is the only state. Every control reads it through the value-access properties
 * and writes back through a change handler. Each handler drops no-op input, writes with Value.Set,
 * then calls Notify, which awaits the parent's OnChanged before re-rendering. Floats are clamped
 * and rounded both when read and when written, so the displayed value and the stored value stay
 * aligned.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using SAINServerMod.Web.Reflection;

namespace SAINServerMod.Web.Components;

public class SainFieldEditor : ComponentBase
{
    /// <summary>
    /// SVG markup passed as the Icon parameter of the small help icon placed inside the description
    /// tooltip.
    /// </summary>
    private const string HelpIcon =
        "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M11 7h2v2h-2zm0 4h2v6h-2zm1-9C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm0 18c-4.41 0-8-3.59-8-8s3.59-8 8-8 8 3.59 8 8-3.59 8-8 8z\"/>";

    /// <summary>
    /// SVG markup for the reset button, which is rendered only when CanReset holds.
    /// </summary>
    private const string ResetIcon =
        "<g><path d=\"M0,0h24v24H0V0z\" fill=\"none\"/></g><g><g><path d=\"M6,13c0-1.65,0.67-3.15,1.76-4.24L6.34,7.34C4.9,8.79,4,10.79,4,13c0,4.08,3.05,7.44,7,7.93v-2.02 C8.17,18.43,6,15.97,6,13z M20,13c0-4.42-3.58-8-8-8c-0.06,0-0.12,0.01-0.18,0.01l1.09-1.09L11.5,2.5L8,6l3.5,3.5l1.41-1.41 l-1.08-1.08C11.89,7.01,11.95,7,12,7c3.31,0,6,2.69,6,6c0,2.97-2.17,5.43-5,5.91v2.02C16.95,20.44,20,17.08,20,13z\"/></g></g>";

    /// <summary>
    /// Every render and every handler dereferences Value without a null check, so the parent must
    /// always bind it.
    /// </summary>
    [Parameter, EditorRequired]
    public SainValue Value { get; set; } = null!;

    /// <summary>
    /// Raised by Notify after each accepted write. Reset raises it even when the value was already
    /// at its default.
    /// </summary>
    [Parameter]
    public EventCallback OnChanged { get; set; }

    /// <summary>
    /// Reciprocal of Meta.Rounding: Rounding 100 gives a step of 0.01 and Rounding 10 gives 0.1. A
    /// zero or negative Rounding falls back to 0.01. The slider and the ranged numeric field share
    /// this step.
    /// </summary>
    private double Step => Value.Meta.Rounding > 0f ? 1.0 / Value.Meta.Rounding : 0.01;

    /// <summary>
    /// Reset is offered only for writable fields that have a default and whose kind is Bool, Int,
    /// Float or Enum. String fields and unsupported kinds never get the button, even when a default
    /// exists.
    /// </summary>
    private bool CanReset => Value.CanWrite && Value.HasDefault &&
        Value.Kind is SainFieldKind.Bool or SainFieldKind.Int or SainFieldKind.Float or SainFieldKind.Enum;

    // --- layout ---

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are literal and unique per call site, which Blazor's diff relies on to
        // match nodes across renders; new elements need fresh numbers rather than reused ones.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sain-field");

        // Label column: name, help tooltip and tags.
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "sain-field-label");

        builder.OpenComponent<MudText>(4);
        builder.AddComponentParameter(5, "Typo", Typo.body2);
        builder.AddComponentParameter(6, "Class", "sain-field-name");
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(content => content.AddContent(8, Value.Meta.Name)));
        builder.CloseComponent();

        // A blank or whitespace-only description produces no help icon at all, rather than an
        // empty tooltip.
        if (!string.IsNullOrWhiteSpace(Value.Meta.Description))
        {
            builder.OpenComponent<MudTooltip>(9);
            builder.AddComponentParameter(10, "Text", Value.Meta.Description);
            builder.AddComponentParameter(11, "Arrow", true);
            builder.AddComponentParameter(12, "Placement", Placement.Top);
            builder.AddAttribute(13, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<MudIcon>(14);
                content.AddComponentParameter(15, "Icon", HelpIcon);
                content.AddComponentParameter(16, "Size", Size.Small);
                content.AddComponentParameter(17, "Class", "sain-field-help");
                content.CloseComponent();
            }));
            builder.CloseComponent();
        }

        // The Advanced and Dev chips are independent checks, so a field flagged both ways shows
        // both chips.
        if (Value.Meta.Advanced)
        {
            builder.OpenComponent<MudChip<string>>(18);
            builder.AddComponentParameter(19, "Size", (Size?)Size.Small);
            builder.AddComponentParameter(20, "Color", (Color?)Color.Primary);
            builder.AddComponentParameter(21, "Variant", (Variant?)Variant.Outlined);
            builder.AddComponentParameter(22, "Class", "sain-tag");
            builder.AddAttribute(23, "ChildContent", (RenderFragment)(content => content.AddContent(24, "Advanced")));
            builder.CloseComponent();
        }

        if (Value.Meta.Developer)
        {
            builder.OpenComponent<MudChip<string>>(25);
            builder.AddComponentParameter(26, "Size", (Size?)Size.Small);
            builder.AddComponentParameter(27, "Color", (Color?)Color.Secondary);
            builder.AddComponentParameter(28, "Variant", (Variant?)Variant.Outlined);
            builder.AddComponentParameter(29, "Class", "sain-tag");
            builder.AddAttribute(30, "ChildContent", (RenderFragment)(content => content.AddContent(31, "Dev")));
            builder.CloseComponent();
        }

        builder.CloseElement();

        // Control column: input matching the field's kind.
        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "sain-field-control");

        // Each kind binds its input to a matching handler; the default branch renders text only
        // and accepts no edits.
        switch (Value.Kind)
        {
            case SainFieldKind.Bool:
                builder.OpenComponent<MudSwitch<bool>>(35);
                builder.AddComponentParameter(36, "Value", BoolValue);
                builder.AddComponentParameter(37, "ValueChanged", EventCallback.Factory.Create<bool>(this, SetBool));
                builder.AddComponentParameter(38, "Color", Color.Primary);
                // The On/Off label is computed at render time and follows the switch because
                // Notify re-renders after each write.
                builder.AddComponentParameter(39, "Label", BoolValue ? "On" : "Off");
                builder.CloseComponent();
                break;

            case SainFieldKind.Float:
                // A ranged float shows a slider and a numeric box side by side, both bound to
                // FloatValue and SetNumber, so editing one updates the other on the next render.
                if (Value.Meta.HasRange)
                {
                    builder.OpenElement(40, "div");
                    builder.AddAttribute(41, "class", "sain-slider-row");

                    builder.OpenComponent<MudSlider<double>>(42);
                    builder.AddComponentParameter(43, "Min", (double)Value.Meta.Min);
                    builder.AddComponentParameter(44, "Max", (double)Value.Meta.Max);
                    builder.AddComponentParameter(45, "Step", Step);
                    builder.AddComponentParameter(46, "Value", FloatValue);
                    builder.AddComponentParameter(47, "ValueChanged", EventCallback.Factory.Create<double>(this, SetNumber));
                    builder.AddComponentParameter(48, "Color", Color.Primary);
                    // Immediate makes the slider report values while it is being dragged, so every
                    // drag step passes through SetNumber, whose tolerance check drops repeats.
                    builder.AddComponentParameter(49, "Immediate", true);
                    builder.CloseComponent();

                    builder.OpenComponent<MudNumericField<double>>(51);
                    builder.AddComponentParameter(52, "Value", FloatValue);
                    builder.AddComponentParameter(53, "ValueChanged", EventCallback.Factory.Create<double>(this, SetNumber));
                    builder.AddComponentParameter(54, "Min", (double)Value.Meta.Min);
                    builder.AddComponentParameter(55, "Max", (double)Value.Meta.Max);
                    builder.AddComponentParameter(56, "Step", Step);
                    builder.AddComponentParameter(57, "Variant", Variant.Outlined);
                    builder.AddComponentParameter(58, "Margin", Margin.Dense);
                    builder.AddComponentParameter(59, "Class", "sain-num");
                    builder.CloseComponent();

                    builder.CloseElement();
                }
                else
                {
                    // Without a range there are no Min or Max bounds, and SetNumber stores the
                    // entered value without clamping or rounding.
                    builder.OpenComponent<MudNumericField<double>>(60);
                    builder.AddComponentParameter(61, "Value", FloatValue);
                    builder.AddComponentParameter(62, "ValueChanged", EventCallback.Factory.Create<double>(this, SetNumber));
                    builder.AddComponentParameter(63, "Variant", Variant.Outlined);
                    builder.AddComponentParameter(64, "Margin", Margin.Dense);
                    builder.AddComponentParameter(65, "Class", "sain-num");
                    builder.CloseComponent();
                }
                break;

            case SainFieldKind.Int:
                builder.OpenComponent<MudNumericField<int>>(66);
                builder.AddComponentParameter(67, "Value", IntValue);
                builder.AddComponentParameter(68, "ValueChanged", EventCallback.Factory.Create<int>(this, SetInt));
                // Unranged ints get the full int range. Ranged bounds are cast, which truncates
                // toward zero, so a Min of 0.5 becomes 0.
                builder.AddComponentParameter(69, "Min", Value.Meta.HasRange ? (int)Value.Meta.Min : int.MinValue);
                builder.AddComponentParameter(70, "Max", Value.Meta.HasRange ? (int)Value.Meta.Max : int.MaxValue);
                builder.AddComponentParameter(71, "Variant", Variant.Outlined);
                builder.AddComponentParameter(72, "Margin", Margin.Dense);
                builder.AddComponentParameter(73, "Class", "sain-num");
                builder.CloseComponent();
                break;

            case SainFieldKind.Enum:
                builder.OpenComponent<MudSelect<string>>(74);
                builder.AddComponentParameter(75, "Value", EnumValue);
                builder.AddComponentParameter(76, "ValueChanged", EventCallback.Factory.Create<string>(this, SetEnum));
                builder.AddComponentParameter(77, "Variant", Variant.Outlined);
                builder.AddComponentParameter(78, "Margin", Margin.Dense);
                builder.AddComponentParameter(79, "Dense", true);
                builder.AddComponentParameter(80, "Class", "sain-select");
                builder.AddAttribute(81, "ChildContent", (RenderFragment)(items =>
                {
                    // Options are the enum's declared names, and the selection is matched by
                    // string against EnumValue.
                    foreach (var name in Enum.GetNames(Value.ValueType))
                    {
                        items.OpenComponent<MudSelectItem<string>>(82);
                        items.AddComponentParameter(83, "Value", name);
                        items.AddAttribute(84, "ChildContent", (RenderFragment)(item => item.AddContent(85, name)));
                        items.CloseComponent();
                    }
                }));
                builder.CloseComponent();
                break;

            case SainFieldKind.String:
                builder.OpenComponent<MudTextField<string>>(86);
                // A null stored value shows as empty text. ReadOnly mirrors CanWrite, and
                // SetString repeats that check before writing.
                builder.AddComponentParameter(87, "Value", Value.Get()?.ToString());
                builder.AddComponentParameter(88, "ValueChanged", EventCallback.Factory.Create<string>(this, SetString));
                builder.AddComponentParameter(89, "ReadOnly", !Value.CanWrite);
                builder.AddComponentParameter(90, "Variant", Variant.Outlined);
                builder.AddComponentParameter(91, "Margin", Margin.Dense);
                builder.AddComponentParameter(92, "Class", "sain-text");
                builder.CloseComponent();
                break;

            // Any other kind shows the field's CLR type name in a caption instead of an input.
            default:
                builder.OpenComponent<MudText>(93);
                builder.AddComponentParameter(94, "Typo", Typo.caption);
                builder.AddComponentParameter(95, "Class", "alderel-muted");
                builder.AddAttribute(96, "ChildContent", (RenderFragment)(content =>
                    content.AddContent(97, $"Unsupported ({Value.ValueType.Name})")));
                builder.CloseComponent();
                break;
        }

        builder.CloseElement();

        // Reset column.
        builder.OpenElement(101, "div");
        builder.AddAttribute(102, "class", "sain-field-reset");

        // The reset column div is emitted even when empty, so every row keeps the same
        // three-column structure.
        if (CanReset)
        {
            builder.OpenComponent<MudTooltip>(103);
            builder.AddComponentParameter(104, "Text", "Reset to default");
            builder.AddComponentParameter(105, "Arrow", true);
            builder.AddAttribute(106, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<MudIconButton>(107);
                content.AddComponentParameter(108, "Icon", ResetIcon);
                content.AddComponentParameter(109, "Size", Size.Small);
                // Reset writes the default directly, with no equality check.
                content.AddComponentParameter(110, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Reset));
                content.CloseComponent();
            }));
            builder.CloseComponent();
        }

        builder.CloseElement();

        builder.CloseElement();
    }

    // --- value access ---

    private bool BoolValue => Value.Get() is true;

    // Decimal places implied by the slider's rounding step (10 -> 1, 100 -> 2, 1000 -> 3).
    private int Decimals => Value.Meta.Rounding switch
    {
        >= 1000f => 3,
        >= 100f => 2,
        >= 10f => 1,
        > 1f => 3,
        <= 0f => 2,
        _ => 0,
    };

    /// <summary>
    /// Reads the stored value, treating null as 0.0, clamps it to the range when one exists, then
    /// rounds to Decimals. Example: with Rounding 100, a stored 0.3f widens to 0.30000001192...,
    /// and rounding to 2 places returns 0.3.
    /// </summary>
    private double FloatValue
    {
        get
        {
            var d = Convert.ToDouble(Value.Get() ?? 0.0);
            if (Value.Meta.HasRange)
                d = Math.Clamp(d, Value.Meta.Min, Value.Meta.Max);

            // Round to the same value the slider snaps/displays, so stray FP
            // noise from the config's float representation never leaks through.
            return Math.Round(d, Decimals);
        }
    }

    /// <summary>
    /// A null stored value reads as 0.
    /// </summary>
    private int IntValue => Convert.ToInt32(Value.Get() ?? 0);

    /// <summary>
    /// A null stored value reads as an empty string, which equals none of the option names.
    /// </summary>
    private string EnumValue => Value.Get()?.ToString() ?? string.Empty;

    // --- change handlers ---

    private Task SetBool(bool v)
    {
        // Re-sending the current value neither writes nor notifies.
        if (v == BoolValue) return Task.CompletedTask;
        Value.Set(v);
        return Notify();
    }

    private Task SetNumber(double v)
    {
        // The value is narrowed to float first because both the range helpers and the echo
        // comparison below work in float. For ranged fields it is clamped before Meta.Round is
        // applied.
        var f = (float)v;
        f = Value.Meta.HasRange ? Value.Meta.Round(Value.Meta.Clamp(f)) : f;

        // Ignore display/FP echo so switching tabs or opening a sub-page is a
        // pure view change that never dirties the bot.
        if (Math.Abs(f - Convert.ToSingle(Value.Get() ?? 0f)) < 0.000001f) return Task.CompletedTask;

        // ConvertTo stores the float as the field's actual type; for example, 2.5f becomes a
        // double 2.5 for a double field.
        Value.Set(ConvertTo(f, Value.ValueType));
        return Notify();
    }

    private Task SetInt(int v)
    {
        // Clamping happens before the comparison, so out-of-range input that clamps to the current
        // value is dropped. With Max 10 and a current value of 10, typing 15 clamps to 10 and
        // causes no write.
        if (Value.Meta.HasRange) v = (int)Value.Meta.Clamp(v);
        if (v == IntValue) return Task.CompletedTask;

        // Converted through ConvertTo so that fields whose type is not int receive their own type.
        Value.Set(ConvertTo(v, Value.ValueType));
        return Notify();
    }

    private Task SetEnum(string v)
    {
        // Uses an ordinal, case-sensitive comparison with the currently stored name.
        if (string.Equals(v, EnumValue, StringComparison.Ordinal)) return Task.CompletedTask;

        // The name is parsed against the field's own enum type, and Value.Set runs only when
        // parsing succeeds.
        if (Enum.TryParse(Value.ValueType, v, out var e))
            Value.Set(e);
        return Notify();
    }

    private Task SetString(string v)
    {
        // Rejects the write when the field is not writable, and skips it when the text equals the
        // current value's ToString output.
        if (!Value.CanWrite || string.Equals(v, Value.Get()?.ToString(), StringComparison.Ordinal))
            return Task.CompletedTask;

        Value.Set(v);
        return Notify();
    }

    private Task Reset()
    {
        // Writes whatever Value.Default() returns and always notifies, because there is no prior
        // comparison.
        Value.Set(Value.Default());
        return Notify();
    }


    /// <summary>
    /// Returns the boxed value unchanged when the type already matches. Otherwise it uses
    /// Convert.ChangeType, which throws for target types that are not IConvertible.
    /// </summary>
    private static object ConvertTo(object value, Type target)
    {
        if (value.GetType() == target) return value;
        return Convert.ChangeType(value, target);
    }

    /// <summary>
    /// The parent callback is awaited first, so the following re-render reads the value after the
    /// parent has reacted to the change.
    /// </summary>
    private async Task Notify()
    {
        await OnChanged.InvokeAsync();
        StateHasChanged();
    }
}
