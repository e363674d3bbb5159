/*
 * Backs a settings panel with two launch toggles, auto-connecting to the last profile and clearing
 * the cache on launch, whose values are read from the config once in OnInitialized.
 */
using Microsoft.AspNetCore.Components;
using CydeLia.Core.Configuration;
using CydeLia.Core.Helpers;

namespace CydeLia.Launcher.Components.Settings;

public partial class GamePanelComponent : ComponentBase
{
    [Inject] private LocaleHelper LocaleHelper { get; set; }
    [Inject] private ConfigHelper ConfigHelper { get; set; }

    private bool AutoConnectSwitch { get; set; } = false;
    private bool ClearCacheOnLaunchSwitch { get; set; } = false;

    protected override void OnInitialized()
    {
        var config = ConfigHelper.GetConfig();
        AutoConnectSwitch = config.AutoConnectLastProfile;
        ClearCacheOnLaunchSwitch = config.ClearCacheOnLaunch;

        base.OnInitialized();
    }

    /// <summary>
    /// Flips the local flag first and then saves it, so the stored value is the new state;
    /// returning a completed Task matches the Func&lt;Task&gt; shape of
    /// SettingSwitchComponent.SwitchFunc.
    /// </summary>
    private Task SetAutoConnect()
    {
        AutoConnectSwitch = !AutoConnectSwitch;
        ConfigHelper.SetAutoConnectLastProfile(AutoConnectSwitch);

        return Task.CompletedTask;
    }

    private Task SetClearCacheOnLaunch()
    {
        ClearCacheOnLaunchSwitch = !ClearCacheOnLaunchSwitch;
        ConfigHelper.SetClearCacheOnLaunch(ClearCacheOnLaunchSwitch);

        return Task.CompletedTask;
    }
}
