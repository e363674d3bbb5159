/*
 * Backs a settings row for picking the Proton version. Initialization reads the stored version and
 * a localized label, then awaits LinuxHelper for the list of available versions. OnValueChanged
 * saves each selection to the config immediately.
 */
using Microsoft.AspNetCore.Components;
using CydeLia.Core.Configuration;
using CydeLia.Core.Helpers;

namespace CydeLia.Launcher.Components.Settings;

public partial class SettingLinuxProtonComponent : ComponentBase
{
    [Parameter] public bool Disabled { get; set; } = false;

    [Parameter] public bool AddDiv { get; set; } = false;

    private List<string> Options { get; set; } = new List<string>();

    private string OptionName { get; set; } = "";

    private string _selectedOption = "";

    [Inject]
    private LinuxHelper LinuxHelper { get; set; } = null!;

    [Inject]
    private ConfigHelper ConfigHelper { get; set; } = null!;

    [Inject]
    private LocaleHelper LocaleHelper { get; set; } = null!;

    protected override async Task OnInitializedAsync()
    {
        _selectedOption = ConfigHelper.GetConfig().LinuxSettings.ProtonVersion;

        OptionName = LocaleHelper.Get("linux_proton_version");
        Options = await LinuxHelper.GetProtonVersions();
        await base.OnInitializedAsync();
    }


    /// <summary>
    /// There is no separate save step. The config is written on every change, and StateHasChanged
    /// re-renders with the new selection.
    /// </summary>
    private void OnValueChanged(string value)
    {
        _selectedOption = value;
        ConfigHelper.SetLinuxProtonVersion(value);
        StateHasChanged();
    }
}
