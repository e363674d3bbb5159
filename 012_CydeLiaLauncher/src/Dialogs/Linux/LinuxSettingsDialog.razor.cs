/*
 * Code-behind for a dialog that edits Linux launch settings: the umu-run path, the prefix folder
 * and the Proton version. When parameters are set, it loads the installed Proton versions and
 * settles on one; the pickers set the paths and re-run form validation. Submit checks both paths
 * against the file system, saves through ConfigHelper and closes the dialog with an Ok result.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using CydeLia.Core.Configuration;
using CydeLia.Core.Helpers;

namespace CydeLia.Launcher.Dialogs.Linux;

public partial class LinuxSettingsDialog
{
    [CascadingParameter] private IMudDialogInstance? MudDialog { get; set; }
    /// <summary>
    /// Needs an existing file named exactly "umu-run", compared case-sensitively:
    /// "/usr/bin/umu-run" passes, "/usr/bin/umu-run.sh" fails.
    /// </summary>
    private bool UmuError =>
            string.IsNullOrEmpty(LinuxSettings.UmuPath)
            || !File.Exists(LinuxSettings.UmuPath)
            || Path.GetFileName(LinuxSettings.UmuPath) != "umu-run";

    private bool PrefixError => string.IsNullOrEmpty(LinuxSettings.PrefixPath) || !Directory.Exists(LinuxSettings.PrefixPath);

    /// <summary>
    /// Re-evaluated on every read, so a path deleted after picking still blocks Submit.
    /// </summary>
    private bool PathsAreValid => !UmuError && !PrefixError;

    [Inject] private LinuxHelper LinuxHelper { get; set; } = null!;
    [Inject] private ConfigHelper ConfigHelper { get; set; } = null!;
    [Inject] private LocaleHelper LocaleHelper { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;

    private MudForm _form = null!;
    private bool _formValid;
    private List<string> ProtonList { get; set; } = [];
    public LinuxSettings LinuxSettings { get; set; } = new();

    protected override async Task OnParametersSetAsync()
    {
        ProtonList = await LinuxHelper.GetProtonVersions();
        // Keeps an installed previous choice; otherwise the first listed version, and
        // "GE-Proton11-1" only when no versions are found.
        if (!ProtonList.Contains(LinuxSettings.ProtonVersion))
            LinuxSettings.ProtonVersion = ProtonList.FirstOrDefault("GE-Proton11-1");
        await base.OnParametersSetAsync();
    }

    private void Submit()
    {
        // On failure the dialog stays open and nothing is saved.
        if (!PathsAreValid)
        {
            Snackbar.Add(LocaleHelper.Get("setting_set_path_error_2"), Severity.Error);
            return;
        }

        ConfigHelper.SetLinuxSettings(LinuxSettings);
        Snackbar.Add(LocaleHelper.Get("linux_add_success"), Severity.Success);
        // Requires the component to be hosted in a MudBlazor dialog that cascades this instance.
        MudDialog!.Close(DialogResult.Ok(true));
    }

    private async Task SetUmuPath()
    {
        string[] paths = await Launcher.App.MainWindow.ShowOpenFileAsync("Choose umu-run", FilePickerHelper.StartDirectory(LinuxSettings.UmuPath));
        // A cancelled picker yields an empty array and keeps the old path.
        if (!paths.Any()) return;
        LinuxSettings.UmuPath = paths.FirstOrDefault()!;
        // Re-validates so the form's error state matches the new path.
        await _form.Validate();
    }
    private async Task SetPrefixPath()
    {
        string[] paths = await Launcher.App.MainWindow.ShowOpenFolderAsync("Choose Folder", FilePickerHelper.StartDirectory(LinuxSettings.PrefixPath));
        if (!paths.Any()) return;
        LinuxSettings.PrefixPath = paths.FirstOrDefault()!;
        // Same re-validation for the prefix folder.
        await _form.Validate();
    }
}
