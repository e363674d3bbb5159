/*
 * Shows a language choice and applies it. The selection starts from the configured language, and a
 * change updates the active locale, saves it and then navigates to /ServerPageWrapper/true without
 * a full page reload.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using CydeLia.Core.Configuration;
using CydeLia.Core.Helpers;

namespace CydeLia.Launcher.Components.Settings;

public partial class SettingLocaleComponent : ComponentBase
{
    [Parameter] public bool Disabled { get; set; } = false;
    [Parameter] public bool AddDiv { get; set; } = false;
    [Parameter] public Dictionary<string, string> Options { get; set; } = new();
    [Parameter] public string OptionName { get; set; } = "";

    [Inject] private NavigationManager NavigationManager { get; set; }
    [Inject] private ConfigHelper ConfigHelper { get; set; }
    [Inject] private LocaleHelper LocaleHelper { get; set; }

    private string _selectedOption = "";

    protected override void OnInitialized()
    {
        _selectedOption = ConfigHelper.GetConfig().Language;
        base.OnInitialized();
    }

    /// <summary>
    /// The locale is set before navigation, so the target page is built after the new locale is
    /// active.
    /// </summary>
    private void OnLocaleChange(string locale)
    {
        _selectedOption = locale;
        LocaleHelper.SetLocale(_selectedOption);
        ConfigHelper.SetLocale(_selectedOption);
        NavigationManager.NavigateTo("/ServerPageWrapper/true", forceLoad: false);
    }
}
