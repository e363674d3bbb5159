/*
 * Renders one settings row with a text field for extra Linux launch settings and a button that
 * writes them to the config. The field edits NewValue on every keystroke, while OldValue holds the
 * last saved text. The button is enabled and colored only while the two differ. OnInitializedAsync
 * loads both from the config before the first render. OnTextSaved makes the edit the new baseline
 * and then persists it through ConfigHelper. A divider follows the row when AddDiv is set.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using CydeLia.Core.Configuration;
using CydeLia.Core.Helpers;

namespace CydeLia.Launcher.Components.Settings;

public class SettingLinuxLaunchComponent : ComponentBase
{
    /// <summary>
    /// Last value known to be stored in the config; the save button compares it with NewValue to
    /// decide whether there is anything to save.
    /// </summary>
    private string OldValue { get; set; } = "";
    /// <summary>
    /// Text currently in the field, bound two-way through the Value and ValueChanged parameters
    /// below.
    /// </summary>
    private string NewValue { get; set; } = "";

    [Inject]
    private LocaleHelper LocaleHelper { get; set; } = null!;

    [Inject]
    private ConfigHelper ConfigHelper { get; set; } = null!;

    [Parameter]
    public bool Disabled { get; set; }

    [Parameter]
    public bool AddDiv { get; set; }

    /// <summary>
    /// Hand-written render tree. The integer sequence numbers are fixed per source position so
    /// Blazor can diff successive renders, so keep them unique and unchanged when editing, and add
    /// new numbers rather than renumbering.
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
                // Immediate makes ValueChanged fire on each input rather than on blur, so the save
                // button's color and enabled state follow the text while typing.
                linkBuilder.AddComponentParameter(12, "Immediate", true);
                linkBuilder.AddComponentParameter(13, "Margin", Margin.Dense);
                linkBuilder.AddComponentParameter(14, "Placeholder", "MANGOHUD=1");
                linkBuilder.AddComponentParameter(15, "Value", NewValue);
                linkBuilder.AddComponentParameter(16, "ValueChanged",
                    EventCallback.Factory.Create<string>(this, value => { NewValue = value; }));
                linkBuilder.CloseComponent();
                linkBuilder.AddMarkupContent(17, "\n        ");
                linkBuilder.OpenComponent<MudIconButton>(18);
                // Example: loaded "A", typed "AB": the values differ, so the button is
                // success-colored and enabled; saving sets OldValue to "AB" and it returns to
                // default and disabled.
                linkBuilder.AddComponentParameter(19, "Color", NewValue == OldValue ? Color.Default : Color.Success);
                linkBuilder.AddComponentParameter(20, "Icon",
                    "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17 3H5c-1.11 0-2 .9-2 2v14c0 1.1.89 2 2 2h14c1.1 0 2-.9 2-2V7l-4-4zm-5 16c-1.66 0-3-1.34-3-3s1.34-3 3-3 3 1.34 3 3-1.34 3-3 3zm3-10H5V5h10v4z\"/>");
                linkBuilder.AddComponentParameter(21, "Disabled", NewValue == OldValue);
                linkBuilder.AddComponentParameter(22, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, OnTextSaved));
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
        OldValue = ConfigHelper.GetConfig().LinuxSettings.LaunchSettings;
        // The ?? keeps the text field bound to a non-null string when the config holds no value.
        NewValue = OldValue ?? "";
        return base.OnInitializedAsync();
    }

    /// <summary>
    /// The pointer and hover classes are left out while Disabled, so a disabled row does not look
    /// clickable.
    /// </summary>
    private string GetLinkClasses()
    {
        return new MudBlazor.Utilities.CssBuilder()
            .AddClass("d-flex")
            .AddClass("justify-center")
            .AddClass("align-center")
            .AddClass("py-2")
            .AddClass("pl-5")
            .AddClass("cursor-pointer", !Disabled)
            .AddClass("setting-on-hover", !Disabled)
            .Build();
    }

    /// <summary>
    /// OldValue is updated before the write so the next render already shows the button as
    /// disabled; StateHasChanged requests that render.
    /// </summary>
    private void OnTextSaved()
    {
        OldValue = NewValue;
        ConfigHelper.SetLinuxLaunchSettings(NewValue);
        StateHasChanged();
    }
}
