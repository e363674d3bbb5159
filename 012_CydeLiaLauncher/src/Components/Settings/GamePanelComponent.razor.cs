/*
 * Builds the game settings section: two switch rows, for auto-connect to the last profile and for
 * clearing the cache on launch, followed by the SettingGamePath row. Switch states are read once
 * from the config in OnInitialized and passed to each SettingSwitchComponent. A row click calls
 * SetAutoConnect or SetClearCacheOnLaunch, which flips the local flag and writes it straight to
 * the config.
 */
using CydeLia.Core.Configuration;
using CydeLia.Core.Helpers;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace CydeLia.Launcher.Components.Settings;

public class GamePanelComponent : ComponentBase
{
    [Inject] private LocaleHelper LocaleHelper { get; set; }
    [Inject] private ConfigHelper ConfigHelper { get; set; }
    /// <summary>
    /// These local copies feed the Switch parameters and stay in step with the config only through
    /// the two toggle methods.
    /// </summary>
    private bool AutoConnectSwitch { get; set; }
    private bool ClearCacheOnLaunchSwitch { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SettingsSectionComponent>(0);
        builder.AddComponentParameter(1, "Title", LocaleHelper.Get("setting_section_game"));
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(sectionBuilder =>
        {
            sectionBuilder.OpenComponent<SettingSwitchComponent>(3);
            sectionBuilder.AddComponentParameter(4, "Switch", AutoConnectSwitch);
            sectionBuilder.AddComponentParameter(5, "OptionName", LocaleHelper.Get("setting_auto_connect"));
            // The cast turns the method group into the Func<Task> type that the SwitchFunc
            // parameter expects.
            sectionBuilder.AddComponentParameter(6, "SwitchFunc", (Func<Task>)SetAutoConnect);
            sectionBuilder.CloseComponent();

            sectionBuilder.OpenComponent<SettingSwitchComponent>(8);
            sectionBuilder.AddComponentParameter(9, "Switch", ClearCacheOnLaunchSwitch);
            sectionBuilder.AddComponentParameter(10, "OptionName", LocaleHelper.Get("setting_option_clear_cache"));
            sectionBuilder.AddComponentParameter(11, "SwitchFunc", (Func<Task>)SetClearCacheOnLaunch);
            sectionBuilder.CloseComponent();

            sectionBuilder.OpenComponent<SettingGamePath>(13);
            sectionBuilder.CloseComponent();
        }));
        builder.CloseComponent();
    }

    protected override void OnInitialized()
    {
        var config = ConfigHelper.GetConfig();
        AutoConnectSwitch = config.AutoConnectLastProfile;
        ClearCacheOnLaunchSwitch = config.ClearCacheOnLaunch;
        base.OnInitialized();
    }

    private Task SetAutoConnect()
    {
        // Flip first, then persist the new value. The work is synchronous, so a completed task is
        // returned to fit Func<Task>.
        AutoConnectSwitch = !AutoConnectSwitch;
        ConfigHelper.SetAutoConnectLastProfile(AutoConnectSwitch);
        return Task.CompletedTask;
    }

    private Task SetClearCacheOnLaunch()
    {
        // Same flip-then-persist pattern as SetAutoConnect, applied to the clear-cache option.
        ClearCacheOnLaunchSwitch = !ClearCacheOnLaunchSwitch;
        ConfigHelper.SetClearCacheOnLaunch(ClearCacheOnLaunchSwitch);
        return Task.CompletedTask;
    }
}
