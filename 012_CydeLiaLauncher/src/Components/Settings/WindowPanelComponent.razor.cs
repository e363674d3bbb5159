/*
 * Renders a window-settings section holding three toggle switches, whose states are read from the
 * stored configuration in OnInitialized before the first render. Each switch's callback flips its
 * local flag and writes the new value back through ConfigHelper, and the always-on-top callback
 * also applies it to the main window. The close-to-tray and always-on-top switches are disabled
 * when not running on Windows, and SetAlwaysOnTop also ignores calls there.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using CydeLia.Core.Configuration;
using CydeLia.Core.Helpers;

namespace CydeLia.Launcher.Components.Settings;

public class WindowPanelComponent : ComponentBase
{
    [Inject] private LocaleHelper LocaleHelper { get; set; } = null!;

    [Inject] private ConfigHelper ConfigHelper { get; set; } = null!;

    private bool CloseToTraySwitch { get; set; }

    private bool MinimizeOnLaunchSwitch { get; set; }

    private bool AlwaysOnTopSwitch { get; set; }

    private bool IsWindows => OperatingSystem.IsWindows();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SettingsSectionComponent>(0);
        builder.AddComponentParameter(1, "Title", LocaleHelper.Get("setting_section_window"));
        // The sequence numbers stay fixed so each render's tree lines up with the previous one
        // when the framework diffs it.
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<SettingSwitchComponent>(3);
            content.AddComponentParameter(4, "Switch", CloseToTraySwitch);
            content.AddComponentParameter(5, "OptionName", LocaleHelper.Get("setting_close"));
            content.AddComponentParameter(6, "SwitchFunc", (Func<Task>)SetCloseToTray);
            // On a non-Windows system IsWindows is false, so Disabled becomes true and this switch
            // is shown but cannot be used.
            content.AddComponentParameter(7, "Disabled", !IsWindows);
            content.CloseComponent();
            content.AddMarkupContent(8, "\n    ");
            content.OpenComponent<SettingSwitchComponent>(9);
            content.AddComponentParameter(10, "Switch", MinimizeOnLaunchSwitch);
            content.AddComponentParameter(11, "OptionName", LocaleHelper.Get("setting_minimize"));
            content.AddComponentParameter(12, "SwitchFunc", (Func<Task>)SetMinimizeOnLaunch);
            content.CloseComponent();
            content.AddMarkupContent(13, "\n    ");
            content.OpenComponent<SettingSwitchComponent>(14);
            content.AddComponentParameter(15, "Switch", AlwaysOnTopSwitch);
            content.AddComponentParameter(16, "OptionName", LocaleHelper.Get("setting_always_top"));
            content.AddComponentParameter(17, "SwitchFunc", (Func<Task>)SetAlwaysOnTop);
            content.AddComponentParameter(18, "Disabled", !IsWindows);
            content.CloseComponent();
        }));
        builder.CloseComponent();
    }

    protected override void OnInitialized()
	{
        var config = ConfigHelper.GetConfig();
        CloseToTraySwitch = config.CloseToTray;
        MinimizeOnLaunchSwitch = config.MinimizeOnLaunch;
        AlwaysOnTopSwitch = config.AlwaysTop;

        base.OnInitialized();
	}

    private Task SetCloseToTray()
	{
        // The flag is flipped before saving, so the stored value is the new state: a switch that
        // was false is saved as true.
        CloseToTraySwitch = !CloseToTraySwitch;
        ConfigHelper.SetCloseToTray(CloseToTraySwitch);
        return Task.CompletedTask;
    }

    private Task SetMinimizeOnLaunch()
    {
        MinimizeOnLaunchSwitch = !MinimizeOnLaunchSwitch;
        ConfigHelper.SetMinimizeOnLaunch(MinimizeOnLaunchSwitch);
        return Task.CompletedTask;
    }

    private Task SetAlwaysOnTop()
    {
        // Off Windows this returns early, so the flag, the window and the configuration all stay
        // as they were.
        if (!IsWindows)
        {
            return Task.CompletedTask;
        }

        AlwaysOnTopSwitch = !AlwaysOnTopSwitch;
        // The window is changed first and the choice is saved after.
        Launcher.App.MainWindow.SetTopMost(AlwaysOnTopSwitch);
        ConfigHelper.SetAlwaysOnTop(AlwaysOnTopSwitch);
        return Task.CompletedTask;
    }
}
