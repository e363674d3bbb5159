/*
 * Renders the troubleshooting section: a debug-logging switch and a row of buttons that act on
 * settings, temporary data and logs. OnInitialized loads the switch state from ConfigHelper, and
 * each toggle writes it back. The button handlers copy the live settings tree into the folder at
 * Paths.AlderelSettingsFolder, empty that folder, delete the app data folder, and put existing log
 * and profile files on the clipboard. Each handler logs its outcome and tells the user through a
 * snackbar. It returns early after an error, so only one message is shown per click.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using MudBlazor;
using CydeLia.Core.Configuration;
using CydeLia.Core.Helpers;
using CydeLia.Core.ALDEREL;
using System.Runtime.Versioning;

namespace CydeLia.Launcher.Components.Settings;

public class TroubleshootingPanelComponent : ComponentBase
{
    /// <summary>
    /// Shared by all four buttons so they look the same.
    /// </summary>
    private const string ButtonClass = "mud-button-border-copy border-2 border-solid mud-button-inner-text-copy";

    [Inject]
    private WindowsClipboard Clipboard { get; set; }

    [Inject]
    private LocaleHelper LocaleHelper { get; set; }

    [Inject]
    private ISnackbar Snackbar { get; set; }

    [Inject]
    private StateHelper StateHelper { get; set; }

    [Inject]
    private ConfigHelper ConfigHelper { get; set; }

    [Inject]
    private ILogger<TroubleshootingPanelComponent> Logger { get; set; }

    /// <summary>
    /// Local copy of the config flag, loaded in OnInitialized and flipped by SetDebugLogging; it
    /// feeds the switch on each render.
    /// </summary>
    private bool DebugLogging { get; set; }

    /// <summary>
    /// Used when rendering to disable the copy-logs button, and checked again in
    /// CopyFilePathsToClipboard before the clipboard is touched.
    /// </summary>
    private bool IsWindows => OperatingSystem.IsWindows();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SettingsSectionComponent>(0);
        builder.AddComponentParameter(1, "Title", LocaleHelper.Get("setting_section_troubleshooting"));
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(sectionContent =>
        {
            sectionContent.OpenComponent<SettingSwitchComponent>(3);
            sectionContent.AddComponentParameter(4, "Switch", DebugLogging);
            sectionContent.AddComponentParameter(5, "OptionName", LocaleHelper.Get("setting_debug_logging"));
            sectionContent.AddComponentParameter(6, "SwitchFunc", (Func<Task>)SetDebugLogging);
            sectionContent.CloseComponent();
            sectionContent.AddMarkupContent(7, "\n    ");
            sectionContent.OpenComponent<MudDivider>(8);
            sectionContent.AddComponentParameter(9, "Class", "ma-0 flex-grow-0");
            sectionContent.CloseComponent();
            sectionContent.AddMarkupContent(10, "\n    ");
            sectionContent.OpenComponent<MudContainer>(11);
            sectionContent.AddComponentParameter(12, "Class", "pa-0 d-flex flex-wrap justify-start gap-2");
            sectionContent.AddAttribute(13, "ChildContent", (RenderFragment)(buttons =>
            {
                buttons.OpenComponent<MudButton>(14);
                buttons.AddComponentParameter(15, "Disabled", true);
                buttons.AddComponentParameter(16, "Class", ButtonClass);
                buttons.AddComponentParameter(17, "Color", Color.Dark);
                buttons.AddComponentParameter(18, "Size", Size.Medium);
                buttons.AddComponentParameter(19, "Variant", Variant.Filled);
                buttons.AddComponentParameter(20, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadLiveSettings));
                buttons.AddAttribute(21, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(22, LocaleHelper.Get("setting_load_live"));
                }));
                buttons.CloseComponent();
                buttons.AddMarkupContent(23, "\n        ");

                buttons.OpenComponent<MudButton>(24);
                buttons.AddComponentParameter(25, "Class", ButtonClass);
                buttons.AddComponentParameter(26, "Color", Color.Dark);
                buttons.AddComponentParameter(27, "Size", Size.Medium);
                buttons.AddComponentParameter(28, "Variant", Variant.Filled);
                buttons.AddComponentParameter(29, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearGameSettings));
                buttons.AddAttribute(30, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(31, LocaleHelper.Get("setting_clear_game"));
                }));
                buttons.CloseComponent();
                buttons.AddMarkupContent(32, "\n        ");

                buttons.OpenComponent<MudButton>(33);
                buttons.AddComponentParameter(34, "Class", ButtonClass);
                buttons.AddComponentParameter(35, "Color", Color.Dark);
                buttons.AddComponentParameter(36, "Size", Size.Medium);
                buttons.AddComponentParameter(37, "Variant", Variant.Filled);
                buttons.AddComponentParameter(38, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CleanTempFiles));
                buttons.AddAttribute(39, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(40, LocaleHelper.Get("setting_clean_temp"));
                }));
                buttons.CloseComponent();
                buttons.AddMarkupContent(41, "\n        ");

                buttons.OpenComponent<MudButton>(42);
                buttons.AddComponentParameter(43, "Class", ButtonClass);
                // Enabled only on Windows, which matches the check in CopyFilePathsToClipboard.
                buttons.AddComponentParameter(44, "Disabled", !IsWindows);
                buttons.AddComponentParameter(45, "Color", Color.Dark);
                buttons.AddComponentParameter(46, "Size", Size.Medium);
                buttons.AddComponentParameter(47, "Variant", Variant.Filled);
                buttons.AddComponentParameter(48, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyLogs));
                buttons.AddAttribute(49, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(50, LocaleHelper.Get("setting_copy_logs"));
                }));
                buttons.CloseComponent();
            }));
            sectionContent.CloseComponent();
        }));
        builder.CloseComponent();
    }

    protected override void OnInitialized()
    {
        DebugLogging = ConfigHelper.GetConfig().DebugLogging;
        base.OnInitialized();
    }

    /// <summary>
    /// Flips the local flag and saves it at once; it returns a completed task because the switch
    /// takes a Func&lt;Task&gt;.
    /// </summary>
    private Task SetDebugLogging()
    {
        DebugLogging = !DebugLogging;
        ConfigHelper.SetDebugLogging(DebugLogging);

        return Task.CompletedTask;
    }

    private void LoadLiveSettings()
    {
        Logger.LogInformation("Loading Live Settings");

        string targetFolder = Paths.AlderelSettingsFolder;

        // The source folder must exist; otherwise nothing is created in the target and an error
        // snackbar is shown.
        if (Directory.Exists(Paths.EftSettingsFolder) == false)
        {
            Logger.LogWarning("Settings can not be loaded from live, path given: {EftSettingsFolder}", Paths.EftSettingsFolder);
            Snackbar.Add(LocaleHelper.Get("setting_load_live_error_1"), Severity.Error);
            return;
        }

        try
        {
            //Create target folder and sub-directories
            Directory.CreateDirectory(targetFolder);
            // Every nested folder, at any depth, is created before any file is copied, because
            // File.Copy does not create missing destination folders.
            foreach (string dirPath in Directory.GetDirectories(Paths.EftSettingsFolder, "*", SearchOption.AllDirectories))
            {
                // Each path is mapped by textual replacement of the source root. For example,
                // source root + "\Sub" becomes targetFolder + "\Sub". Replace changes every
                // occurrence of the root string, not only the prefix.
                Directory.CreateDirectory(dirPath.Replace(Paths.EftSettingsFolder, targetFolder));
            }

            //Copy files
            foreach (string sourceFile in Directory.GetFiles(Paths.EftSettingsFolder, "*.*", SearchOption.AllDirectories))
            {
                // Overwrite is true, so files already in the target are replaced; target files
                // with no match in the source are kept.
                File.Copy(sourceFile, sourceFile.Replace(Paths.EftSettingsFolder, targetFolder), true);
            }
        }
        catch (Exception ex)
        {
            // A failure stops the copy part-way, and the folders and files copied before it stay
            // in place.
            Logger.LogWarning("Unable to load live settings {Exception}", ex);
            Snackbar.Add(LocaleHelper.Get("setting_load_live_error_2"), Severity.Error);
            return;
        }

        Logger.LogInformation("Loaded live settings to SPTsettings folder");
        Snackbar.Add(LocaleHelper.Get("setting_load_live_success"), Severity.Success);
    }

    private void ClearGameSettings()
    {
        DirectoryInfo di = new DirectoryInfo(Paths.AlderelSettingsFolder);
        try
        {
            // Deleting and then recreating leaves an empty settings folder in place. If the folder
            // is missing, Delete throws DirectoryNotFoundException, which is an IOException, so
            // the first handler reports it and no folder is created.
            di.Delete(recursive: true);
            Directory.CreateDirectory(di.FullName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Logger.LogError("Unable to clean game settings, UnauthorizedAccessException or IOException: {Exception}", ex);
            Snackbar.Add(LocaleHelper.Get("setting_clear_game_error_1"), Severity.Error);
            return;
        }
        catch (Exception ex)
        {
            Logger.LogError("Clearing game settings failed: {Exception}", ex);
            Snackbar.Add(LocaleHelper.Get("setting_clear_game_error_2"), Severity.Error);
            return;
        }

        Logger.LogInformation("Cleared game settings");
        Snackbar.Add(LocaleHelper.Get("setting_clear_game_success"), Severity.Success);
    }

    private void CleanTempFiles()
    {
        try
        {
            // Unlike ClearGameSettings, this does not recreate the folder after deleting it. A
            // missing folder raises DirectoryNotFoundException, which the first handler reports
            // with Warning severity rather than Error.
            DirectoryInfo di = new DirectoryInfo(Paths.AlderelAppDataFolder);
            di.Delete(recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Logger.LogError("Unable to clean temp files, UnauthorizedAccessException or IOException: {Exception}", ex);
            Snackbar.Add(LocaleHelper.Get("setting_clean_temp_error_1"), Severity.Warning);
            return;
        }
        catch (Exception ex)
        {
            Logger.LogError("Unable to clean temp files: {Exception}", ex);
            Snackbar.Add(LocaleHelper.Get("setting_clean_temp_error_2"), Severity.Error);
            return;
        }

        Logger.LogInformation("Cleaned temp files");
        Snackbar.Add(LocaleHelper.Get("setting_clean_temp_success"), Severity.Success);
    }

    /// <summary>
    /// Gathers up to five paths: the selected profile, the BepInEx log, today's server log, the
    /// launcher log and one trace file. Each is added only if it exists, and the list is then put
    /// on the clipboard as files.
    /// </summary>
    private void CopyLogs()
    {
        var filesToCopy = new List<string>();

        string gameDir = ConfigHelper.GetGamePath();
        string bepInExLog = Path.Join(gameDir, "BepInEx", "LogOutput.log");
        // The server log name uses today's local date in the form alderel + yyyy-MM-dd + .log, so logs
        // from earlier days are not picked up.
        string serverLog = Path.Join(Paths.LogsFolder, $"alderel{DateTime.Now:yyyy-MM-dd}.log");
        string launcherLog = Paths.LauncherLog;
        string tracesFolder = Path.Join(gameDir, "Logs");

        // The profile file is the selected profile's ProfileId plus .json in the profiles folder;
        // with no selected profile, this step is skipped.
        if (StateHelper.SelectedProfile is not null)
        {
            string profileJsonPath = Path.Join(
                Paths.ProfilesFolder,
                StateHelper.SelectedProfile.ProfileId + ".json");

            if (File.Exists(profileJsonPath))
            {
                filesToCopy.Add(profileJsonPath);
            }
        }

        if (File.Exists(bepInExLog))
        {
            filesToCopy.Add(bepInExLog);
        }
        if (File.Exists(serverLog))
        {
            filesToCopy.Add(serverLog);
        }
        if (File.Exists(launcherLog))
        {
            filesToCopy.Add(launcherLog);
        }
        if (Directory.Exists(tracesFolder))
        {
            //Dates are Year, month, day, NOT day, month, year for files
            var traceFiles = Directory.GetFiles(tracesFolder, $"{DateTime.Now:yyyy.MM.dd}_* traces.log", SearchOption.AllDirectories);
            // Only the first file returned is used; an empty array gives "", which the whitespace
            // check below then skips.
            var fileToPush = traceFiles.Length > 0 ? traceFiles.FirstOrDefault() : "";

            if (!string.IsNullOrWhiteSpace(fileToPush))
            {
                filesToCopy.Add(fileToPush);
            }
        }

        //Copy logs to clipboard
        try
        {
            // Any exception from the clipboard is caught and reported, and the success message
            // below runs only when none is thrown.
            CopyFilePathsToClipboard(filesToCopy);
        }
        catch (Exception ex)
        {
            Logger.LogError("Unable to set clipboard with logs: {Exception}", ex);
            Snackbar.Add(LocaleHelper.Get("setting_copy_logs_error_1"), Severity.Error);
            return;
        }

        // The count includes the profile file when it was added, and it is zero when none of the
        // files exist.
        Logger.LogInformation("Copied {Count} log/s to clipboard", filesToCopy.Count);
        Snackbar.Add(LocaleHelper.Get("setting_copy_logs_success"), Severity.Success);
    }

    /// <summary>
    /// Passes the paths as an array to the injected clipboard. On other platforms it only logs a
    /// warning and returns, so the caller still reports success.
    /// </summary>
    private void CopyFilePathsToClipboard(List<string> filePaths)
    {
        //Do not copy clipboard on non-Windows platforms
        if (!IsWindows)
        {
            Logger.LogWarning("Clipboard.CopyFiles is not supported on this platform");
            return;
        }

        Clipboard.CopyFiles(filePaths.ToArray());
    }
}
