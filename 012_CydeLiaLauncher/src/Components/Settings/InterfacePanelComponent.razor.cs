/*
 * Builds the interface settings section: a background-image switch wrapped in a tooltip, and the
 * language picker. OnInitialized reads UseBackground from the config and the available locales
 * from LocaleHelper. The locales go to SettingLocaleComponent as Options, and that component
 * handles the selection itself. Toggling the background flips the local flag, writes it to the
 * config and calls StateHelper.SetBackground.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;
using CydeLia.Core.Configuration;
using CydeLia.Core.Helpers;

namespace CydeLia.Launcher.Components.Settings;

public class InterfacePanelComponent : ComponentBase
{
    [Inject] private LocaleHelper LocaleHelper { get; set; }
    [Inject] private StateHelper StateHelper { get; set; }
    [Inject] private ConfigHelper ConfigHelper { get; set; }
    private bool ShowBackgroundSwitch { get; set; }

    /// <summary>
    /// Locale key to display text, passed unchanged as Options to the language picker.
    /// </summary>
    private Dictionary<string, string> LocaleOptions { get; set; } = new();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SettingsSectionComponent>(0);
        builder.AddComponentParameter(1, "Title", LocaleHelper.Get("setting_section_interface"));
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(sectionBuilder =>
        {
            sectionBuilder.OpenComponent<MudTooltip>(3);
            sectionBuilder.AddComponentParameter(4, "Color", Color.Dark);
            sectionBuilder.AddComponentParameter(5, "Arrow", false);
            sectionBuilder.AddComponentParameter(6, "Placement", Placement.End);
            // This tooltip text is a fixed English string, not read from LocaleHelper, so it does
            // not change with the language setting.
            sectionBuilder.AddComponentParameter(7, "Text", "Image cannot be changed for now");
            sectionBuilder.AddAttribute(8, "ChildContent", (RenderFragment)(tooltipBuilder =>
            {
                tooltipBuilder.OpenComponent<SettingSwitchComponent>(9);
                tooltipBuilder.AddComponentParameter(10, "Switch", ShowBackgroundSwitch);
                tooltipBuilder.AddComponentParameter(11, "OptionName", LocaleHelper.Get("setting_option_background"));
                tooltipBuilder.AddComponentParameter(12, "SwitchFunc", (Func<Task>)SetBackgroundUsage);
                tooltipBuilder.CloseComponent();
            }));
            sectionBuilder.CloseComponent();

            sectionBuilder.OpenComponent<SettingLocaleComponent>(14);
            sectionBuilder.AddComponentParameter(15, "Options", LocaleOptions);
            sectionBuilder.AddComponentParameter(16, "OptionName", LocaleHelper.Get("setting_option_language"));
            sectionBuilder.CloseComponent();
        }));
        builder.CloseComponent();
    }

    protected override void OnInitialized()
    {
        ShowBackgroundSwitch = ConfigHelper.GetConfig().UseBackground;
        // Read once at start-up; the option list is not refreshed while the component is alive.
        LocaleOptions = LocaleHelper.GetAvailableLocales();
        base.OnInitialized();
    }

    private Task SetBackgroundUsage()
    {
        // SetBackground is called only after the new value has been written to the config.
        ShowBackgroundSwitch = !ShowBackgroundSwitch;
        ConfigHelper.SetUseBackground(ShowBackgroundSwitch);
        StateHelper.SetBackground();
        return Task.CompletedTask;
    }
}
