/*
 * Renders a settings row where the user edits the Linux launch settings string from the config and
 * saves it with a button. OnInitializedAsync copies the stored value into OldValue and NewValue.
 * The text field's ValueChanged updates NewValue on every keystroke, and each render compares
 * NewValue with OldValue to choose the button's color and whether it is enabled. OnTextSaved
 * writes NewValue through ConfigHelper and makes it the new OldValue, which disables the button
 * again.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using MudBlazor.Utilities;
using CydeLia.Core.Configuration;
using CydeLia.Core.Helpers;

namespace CydeLia.Launcher.Components.Settings;

public class SettingLinuxLaunchComponent : ComponentBase
{
    /// <summary>
    /// Last value known to be in the config. If the stored value is null, OldValue stays null while
    /// NewValue becomes empty, so the two differ and the save button renders enabled.
    /// </summary>
    private string OldValue { get; set; } = "";

    /// <summary>
    /// Current text in the field. It differs from OldValue whenever there are unsaved edits.
    /// </summary>
    private string NewValue { get; set; } = "";

    /// <summary>
    /// Disables the link and drops the pointer and hover classes. It is not passed to the text
    /// field itself.
    /// </summary>
    [Parameter]
    public bool Disabled { get; set; }

    /// <summary>
    /// When true, a middle divider is rendered after the row.
    /// </summary>
    [Parameter]
    public bool AddDiv { get; set; }

    [Inject]
    private LocaleHelper LocaleHelper { get; set; }

    [Inject]
    private ConfigHelper ConfigHelper { get; set; }

    /// <summary>
    /// Each call site uses a constant sequence number so the renderer can match frames between
    /// renders. The numbers only need to increase, so skipping 17 is allowed.
    /// </summary>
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
            containerBuilder.AddAttribute(8, "ChildContent", (RenderFragment)(linkBuilder =>
            {
                linkBuilder.OpenComponent<MudTextField<string>>(9);
                linkBuilder.AddComponentParameter(10, "Label", LocaleHelper.Get("linux_launch_settings"));
                linkBuilder.AddComponentParameter(11, "Variant", Variant.Outlined);
                linkBuilder.AddComponentParameter(12, "Immediate", true);
                linkBuilder.AddComponentParameter(13, "Margin", Margin.Dense);
                linkBuilder.AddComponentParameter(14, "Placeholder", "MANGOHUD=1");
                linkBuilder.AddComponentParameter(15, "Value", NewValue);
                // An EventCallback created with this component as receiver re-renders the
                // component after each change, which re-evaluates the button's color and Disabled
                // below.
                linkBuilder.AddComponentParameter(16, "ValueChanged",
                    EventCallback.Factory.Create<string>(this, (string value) => { NewValue = value; }));
                linkBuilder.CloseComponent();

                linkBuilder.OpenComponent<MudIconButton>(18);
                // Example: with a stored value of "MANGOHUD=1" and an untouched field, the button
                // is Default and disabled. Typing one character makes the values differ, so the
                // button turns Success and becomes clickable.
                linkBuilder.AddComponentParameter(19, "Color", NewValue == OldValue ? Color.Default : Color.Success);
                linkBuilder.AddComponentParameter(20, "Icon",
                    "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17 3H5c-1.11 0-2 .9-2 2v14c0 1.1.89 2 2 2h14c1.1 0 2-.9 2-2V7l-4-4zm-5 16c-1.66 0-3-1.34-3-3s1.34-3 3-3 3 1.34 3 3-1.34 3-3 3zm3-10H5V5h10v4z\"/>");
                linkBuilder.AddComponentParameter(21, "Disabled", NewValue == OldValue);
                linkBuilder.AddComponentParameter(22, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnTextSaved));
                linkBuilder.CloseComponent();
            }));
            containerBuilder.CloseComponent();
        }));
        builder.CloseComponent();

        if (AddDiv)
        {
            builder.OpenComponent<MudDivider>(23);
            builder.AddComponentParameter(24, "DividerType", DividerType.Middle);
            builder.AddComponentParameter(25, "Class", "ma-0");
            builder.CloseComponent();
        }
    }

    protected override Task OnInitializedAsync()
    {
        // LinuxSettings must be non-null here, or initialization throws.
        OldValue = ConfigHelper.GetConfig().LinuxSettings.LaunchSettings;
        NewValue = OldValue ?? "";

        return base.OnInitializedAsync();
    }

    /// <summary>
    /// CssBuilder joins the classes whose condition is true. With Disabled set, only the layout and
    /// padding classes remain.
    /// </summary>
    private string GetLinkClasses()
    {
        return new CssBuilder()
            .AddClass("d-flex", true)
            .AddClass("justify-center", true)
            .AddClass("align-center", true)
            .AddClass("py-2", true)
            .AddClass("pl-5", true)
            .AddClass("cursor-pointer", !Disabled)
            .AddClass("setting-on-hover", !Disabled)
            .Build();
    }

    /// <summary>
    /// Assigning OldValue first makes NewValue equal OldValue on the render that StateHasChanged
    /// requests, so the save button returns to disabled.
    /// </summary>
    private void OnTextSaved()
    {
        OldValue = NewValue;
        ConfigHelper.SetLinuxLaunchSettings(NewValue);
        StateHasChanged();
    }
}
