/*
 * Holds the state and handlers for the Linux launch settings row. OnInitializedAsync seeds
 * OldValue and NewValue from the config. OnTextSaved persists NewValue and syncs OldValue so the
 * two compare equal again.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using MudBlazor.Utilities;
using CydeLia.Core.Configuration;
using CydeLia.Core.Helpers;

namespace CydeLia.Launcher.Components.Settings;

public partial class SettingLinuxLaunchComponent : ComponentBase
{
    [Parameter] public bool Disabled { get; set; } = false;

    [Parameter] public bool AddDiv { get; set; } = false;

    private string OldValue { get; set; } = "";

    private string NewValue { get; set; } = "";

    [Inject]
    private LocaleHelper LocaleHelper { get; set; } = null!;

    [Inject]
    private ConfigHelper ConfigHelper { get; set; } = null!;

    protected override async Task OnInitializedAsync()
    {
        OldValue = ConfigHelper.GetConfig().LinuxSettings.LaunchSettings;
        // The ?? keeps NewValue non-null for the text input even when the stored value is null.
        NewValue = OldValue ?? "";
        await base.OnInitializedAsync();
    }

    private string GetLinkClasses()
    {
        // AddClass with only a name always adds that class. Only the pointer and hover classes
        // depend on Disabled.
        return new CssBuilder()
            .AddClass("d-flex")
            .AddClass("justify-center")
            .AddClass("align-center")
            .AddClass("py-2")
            .AddClass("pl-5")
            .AddClass("cursor-pointer", !Disabled)
            .AddClass("setting-on-hover", !Disabled)
            .Build();
    }

    private void OnTextSaved()
    {
        OldValue = NewValue;
        ConfigHelper.SetLinuxLaunchSettings(NewValue);
        StateHasChanged();
    }
}
