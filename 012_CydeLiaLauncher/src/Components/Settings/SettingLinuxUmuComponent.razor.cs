using Microsoft.AspNetCore.Components;
using MudBlazor;
using MudBlazor.Utilities;
using CydeLia.Core.Configuration;
using CydeLia.Core.Helpers;

namespace CydeLia.Launcher.Components.Settings;

public partial class SettingLinuxUmuComponent : ComponentBase
{
    [Parameter] public bool Disabled { get; set; } = false;
 
    [Parameter] public bool AddDiv { get; set; } = false;

    [Inject]
    private ISnackbar Snackbar { get; set; } = null!;

    [Inject]
    private LocaleHelper LocaleHelper { get; set; } = null!;

    [Inject]
    private ConfigHelper ConfigHelper { get; set; } = null!;

    private string NewValue { get; set; } = "";

    private bool HasError = false;

    /// <summary>
    /// Compares with the stored path each render, so the save button follows the configuration
    /// rather than a cached value.
    /// </summary>
    private bool IsSaved
    {
        get => NewValue == ConfigHelper.GetConfig().LinuxSettings.UmuPath;
    }

    protected override void OnInitialized()
    {
        NewValue = ConfigHelper.GetConfig().LinuxSettings.UmuPath;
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

    /// <summary>
    /// An empty picker result means the dialog was cancelled, so nothing changes.
    /// </summary>
    private async Task SetUmuPath()
    {
        var filePath = await Launcher.App.MainWindow.ShowOpenFileAsync("Choose umu-run",
            FilePickerHelper.StartDirectory(NewValue));

        if (!filePath.Any())
        {
            return;
        }
        
        // A picked file is saved immediately, so choosing a wrong file shows the error right away.
        NewValue = filePath.FirstOrDefault()!;
        HasError = false;
        Save();
    }

    private void Save()
    {
        // The file must exist and be named exactly "umu-run"; the name check is case-sensitive, so
        // a renamed or differently cased runner is rejected.
        if (!File.Exists(NewValue) || Path.GetFileName(NewValue) != "umu-run")
        {
            HasError = true;
            Snackbar.Add(LocaleHelper.Get("setting_save_path_error_2"), Severity.Error);
            return;
        }

        HasError = false;
        ConfigHelper.SetLinuxUmuPath(NewValue);
        StateHasChanged();
    }
}
