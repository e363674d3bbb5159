/*
 * Backs the interface settings panel: the background display, its rotation interval and the
 * language list. OnInitialized reads the starting values, and each handler writes its change
 * straight back through ConfigHelper.
 */
using Microsoft.AspNetCore.Components;
using CydeLia.Core.Configuration;
using CydeLia.Core.Helpers;

namespace CydeLia.Launcher.Components.Settings;

public partial class InterfacePanelComponent : ComponentBase
{
    [Inject] private LocaleHelper LocaleHelper { get; set; }
    [Inject] private StateHelper StateHelper { get; set; }
    [Inject] private ConfigHelper ConfigHelper { get; set; }

    private bool ShowBackgroundSwitch { get; set; } = false;
    private int RotationSeconds { get; set; }
    private Dictionary<string, string> LocaleOptions { get; set; } = new();

    /// <summary>
    /// Built from the shared backgrounds path on each read, so the hint follows that path.
    /// </summary>
    private static string BackgroundFolderHint => $"Drop your own images in {CydeLia.Core.ALDEREL.Paths.BackgroundsPath} to rotate through them";

    protected override void OnInitialized()
    {
        ShowBackgroundSwitch = ConfigHelper.GetConfig().UseBackground;
        RotationSeconds = ConfigHelper.GetConfig().BackgroundRotationSeconds;
        LocaleOptions = LocaleHelper.GetAvailableLocales();

        base.OnInitialized();
    }

    /// <summary>
    /// No range check is done here, so the value is saved exactly as given.
    /// </summary>
    private void SetRotationSeconds(int seconds)
    {
        RotationSeconds = seconds;
        ConfigHelper.SetBackgroundRotationSeconds(seconds);
    }

    /// <summary>
    /// The config is written before StateHelper.SetBackground is called, so the refresh runs only
    /// after the new UseBackground value is stored.
    /// </summary>
    private Task SetBackgroundUsage()
    {
        ShowBackgroundSwitch = !ShowBackgroundSwitch;
        ConfigHelper.SetUseBackground(ShowBackgroundSwitch);
        StateHelper.SetBackground();

        return Task.CompletedTask;
    }
}
