/*
 * Backs a settings row for choosing the Linux prefix folder. OnInitialized loads the stored path
 * into NewValue. SetPrefixPath opens a folder picker on the main window, starting from the current
 * value, and passes any chosen folder to Save. Save stores the path through ConfigHelper only when
 * the directory exists; otherwise it sets HasError and shows an error snackbar. IsSaved re-reads
 * the config on each access, so it reflects what was last persisted.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using MudBlazor.Utilities;
using CydeLia.Core.Configuration;
using CydeLia.Core.Helpers;

namespace CydeLia.Launcher.Components.Settings;

public partial class SettingLinuxPrefixComponent : ComponentBase
{
    [Parameter] public  bool   Disabled { get; set; } = false;

    [Parameter] public bool AddDiv { get; set; } = false;

    [Inject]
    private ISnackbar Snackbar { get; set; } = null!;

    [Inject]
    private LocaleHelper LocaleHelper { get; set; } = null!;

    [Inject]
    private ConfigHelper ConfigHelper { get; set; } = null!;

    private string NewValue { get; set; } = "";

    /// <summary>
    /// Set when Save rejects a path that is not an existing directory. It is cleared on the next
    /// pick or on a successful save.
    /// </summary>
    private bool HasError = false;

    private bool IsSaved
    {
        get => NewValue == ConfigHelper.GetConfig().LinuxSettings.PrefixPath;
    }

    protected override void OnInitialized()
    {
        NewValue = ConfigHelper.GetConfig().LinuxSettings.PrefixPath;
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

    private async Task SetPrefixPath()
    {
        var folderPaths =
            await Launcher.App.MainWindow.ShowOpenFolderAsync("Choose Folder", FilePickerHelper.StartDirectory(NewValue));

        // An empty picker result leaves NewValue and HasError untouched.
        if (!folderPaths.Any())
        {
            return;
        }

        NewValue = folderPaths.FirstOrDefault()!;
        HasError = false;
        Save();
    }

    private void Save()
    {
        // On failure NewValue keeps the rejected path, so IsSaved stays false until a valid folder
        // is saved.
        if (!Directory.Exists(NewValue))
        {
            HasError = true;
            Snackbar.Add(LocaleHelper.Get("setting_save_path_error_2"), Severity.Error);
            return;
        }

        HasError = false;
        ConfigHelper.SetLinuxPrefixPath(NewValue);
        StateHasChanged();
    }
}
