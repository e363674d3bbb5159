/*
 * Renders one on/off setting row whose state and action come from its parent. Switch is the value
 * shown and SwitchFunc is the parent's handler, a no-op by default. The parent must update its own
 * state and pass Switch back in.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor.Utilities;

namespace CydeLia.Launcher.Components.Settings;

public partial class SettingSwitchComponent : ComponentBase
{
    [Parameter] public bool Disabled { get; set; } = false;
    [Parameter] public bool AddDiv { get; set; } = false;
    [Parameter] public bool Switch { get; set; } = false;
    [Parameter] public string OptionName { get; set; } = "";
    [Parameter] public Func<Task> SwitchFunc { get; set; } = () => Task.CompletedTask;

    /// <summary>
    /// When Disabled is set, the pointer cursor and hover highlight are left off so the row does
    /// not look clickable, and GetTextClasses adds disabled-switch to the label.
    /// </summary>
    private string GetLinkClasses()
    {
        return new CssBuilder()
            .AddClass("d-flex")
            .AddClass("justify-center")
            .AddClass("align-center")
            .AddClass("py-2")
            .AddClass("pl-5")
            .AddClass("pr-2")
            .AddClass("cursor-pointer", !Disabled)
            .AddClass("setting-on-hover", !Disabled)
            .Build();
    }

    private string GetTextClasses()
    {
        return new CssBuilder()
            .AddClass("no-select")
            .AddClass("disabled-switch", Disabled)
            .Build();
    }
}
