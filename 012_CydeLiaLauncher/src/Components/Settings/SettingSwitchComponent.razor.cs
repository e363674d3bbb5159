/*
 * Renders one settings row that shows a label and a switch for a boolean option. A click anywhere
 * on the link row runs SwitchFunc. The switch itself is read-only and has pointer events turned
 * off, so it only mirrors the Switch parameter. The parent owns the state: it flips its own value
 * inside SwitchFunc and passes the result back in as Switch.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using MudBlazor.Utilities;

namespace CydeLia.Launcher.Components.Settings;

public class SettingSwitchComponent : ComponentBase
{
    [Parameter] public bool Disabled { get; set; } = false;
    [Parameter] public bool AddDiv { get; set; } = false;
    [Parameter] public bool Switch { get; set; } = false;
    [Parameter] public string OptionName { get; set; } = "";
    /// <summary>
    /// The default does nothing, so a row with no callback ignores clicks.
    /// </summary>
    [Parameter] public Func<Task> SwitchFunc { get; set; } = () => Task.CompletedTask;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudContainer>(0);
        builder.AddComponentParameter(1, "Class", "pa-0");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(containerBuilder =>
        {
            containerBuilder.OpenComponent<MudLink>(3);
            containerBuilder.AddComponentParameter(4, "Color", Color.Default);
            containerBuilder.AddComponentParameter(5, "Underline", Underline.None);
            containerBuilder.AddComponentParameter(6, "Disabled", Disabled);
            containerBuilder.AddComponentParameter(7, "Class", GetLinkClasses());
            // The callback's receiver is this component, so this row re-renders once SwitchFunc
            // completes.
            containerBuilder.AddComponentParameter(8, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SwitchFunc));
            containerBuilder.AddAttribute(9, "ChildContent", (RenderFragment)(linkBuilder =>
            {
                linkBuilder.OpenComponent<MudText>(10);
                linkBuilder.AddComponentParameter(11, "Class", GetTextClasses());
                linkBuilder.AddAttribute(12, "ChildContent", (RenderFragment)(textBuilder =>
                {
                    textBuilder.AddContent(13, OptionName);
                }));
                linkBuilder.CloseComponent();

                linkBuilder.OpenComponent<MudSpacer>(15);
                linkBuilder.CloseComponent();

                linkBuilder.OpenComponent<MudSwitch<bool>>(17);
                // ReadOnly together with pointer-events none keeps the switch from handling the
                // click itself, so only the row's click runs the toggle.
                linkBuilder.AddComponentParameter(18, "ReadOnly", true);
                linkBuilder.AddComponentParameter(19, "Disabled", Disabled);
                linkBuilder.AddComponentParameter(20, "Color", Color.Tertiary);
                linkBuilder.AddComponentParameter(21, "Style", "pointer-events: none");
                linkBuilder.AddComponentParameter(22, "Value", Switch);
                // Writes only this component's copy; the next render from the parent overwrites it
                // with the parent's value.
                linkBuilder.AddComponentParameter(23, "ValueChanged", EventCallback.Factory.Create<bool>(this, (bool value) =>
                {
                    Switch = value;
                }));
                linkBuilder.CloseComponent();
            }));
            containerBuilder.CloseComponent();
        }));
        builder.CloseComponent();

        if (AddDiv)
        {
            builder.OpenComponent<MudDivider>(24);
            builder.AddComponentParameter(25, "DividerType", DividerType.Middle);
            builder.AddComponentParameter(26, "Class", "ma-0");
            builder.CloseComponent();
        }
    }

    private string GetLinkClasses()
    {
        var cssBuilder = new CssBuilder()
            .AddClass("d-flex")
            .AddClass("justify-center")
            .AddClass("align-center")
            .AddClass("py-2")
            .AddClass("pl-5")
            .AddClass("pr-2");
        // Pointer and hover classes are added only when the row is enabled.
        if (!Disabled)
        {
            cssBuilder.AddClass("cursor-pointer")
                .AddClass("setting-on-hover");
        }

        return cssBuilder.Build();
    }

    private string GetTextClasses()
    {
        var cssBuilder = new CssBuilder()
            .AddClass("no-select");
        // The disabled-switch class is applied to the label only while Disabled is set.
        if (Disabled)
        {
            cssBuilder.AddClass("disabled-switch");
        }

        return cssBuilder.Build();
    }
}
