/*
 * Lets the user choose the umu-run executable on Linux and keeps that path in the config. On start
 * it loads the stored path and, if that is blank, detects a path and stores it at once. Choosing a
 * file in the window's dialog sets NewValue and calls Save. Save shows an error snackbar for a
 * path ConfigHelper rejects, and otherwise writes the path and re-renders.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using MudBlazor.Utilities;
using CydeLia.Core.Configuration;
using CydeLia.Core.Helpers;

namespace CydeLia.Launcher.Components.Settings;

public partial class SettingLinuxUmuComponent : ComponentBase
{
    [Parameter] public bool Disabled { get; set; } = false;
    [Parameter] public bool AddDiv { get; set; } = false;

    private string NewValue { get; set; } = "";
    /// <summary>
    /// Both are computed on every read, so they follow the current NewValue and config.
    /// </summary>
    private bool HasError => !ConfigHelper.IsUmuPathValid(NewValue);
    private bool IsSaved => NewValue == ConfigHelper.GetConfig().LinuxSettings.UmuPath;

    [Inject] private ISnackbar Snackbar { get; set; }
    [Inject] private LocaleHelper LocaleHelper { get; set; }
    [Inject] private ConfigHelper ConfigHelper { get; set; }

    protected override void OnInitialized()
    {
        NewValue = ConfigHelper.GetConfig().LinuxSettings.UmuPath;

        if (string.IsNullOrWhiteSpace(NewValue))
        {
            // The detected path is stored without the HasError check that Save applies.
            NewValue = ConfigHelper.TryDetectUmuPath();
            ConfigHelper.SetLinuxUmuPath(NewValue);
        }

        base.OnInitialized();
    }

    private string GetLinkClasses()
    {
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

    private async Task SetUmuPath()
    {
        var path = await Launcher.App.MainWindow.ShowOpenFileAsync("Choose umu-run",
            FilePickerHelper.StartDirectory(NewValue)
        );

        // An empty result leaves both NewValue and the config unchanged.
        if (!path.Any())
        {
            return;
        }

        NewValue = path.FirstOrDefault();
        Save();
    }

    private void Save()
    {
        // An invalid path stays in NewValue but is not saved.
        if (HasError)
        {
            Snackbar.Add(LocaleHelper.Get("setting_save_path_error_1"), Severity.Error);
            return;
        }

        ConfigHelper.SetLinuxUmuPath(NewValue);
        StateHasChanged();
    }
}
