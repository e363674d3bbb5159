/*
 * Builds the Linux settings card: four Linux settings rows plus a GameMode switch, all inside a
 * SettingsSectionComponent. On initialization it loads the saved GameMode flag and then checks
 * that `gamemoded -version` starts and exits with code 0. If that check fails, the switch is
 * rendered disabled and the stored setting is forced off. Toggling the switch flips the local flag
 * and writes it straight to the config.
 */
using System.Diagnostics;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using CydeLia.Core.Configuration;
using CydeLia.Core.Helpers;

namespace CydeLia.Launcher.Components.Settings;

public class LinuxPanelComponent : ComponentBase
{
    [Inject]
    private LocaleHelper LocaleHelper { get; set; }

    [Inject]
    private ConfigHelper ConfigHelper { get; set; }

    private bool GameModeSwitch { get; set; }
    /// <summary>
    /// Set only by CheckForGameMode; it decides whether the GameMode switch can be used.
    /// </summary>
    private bool GameModeIsInstalled { get; set; }

    /// <summary>
    /// The lambda becomes the section's ChildContent, so these rows appear under the section title
    /// and divider.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SettingsSectionComponent>(0);
        builder.AddComponentParameter(1, "Title", LocaleHelper.Get("setting_section_linux"));
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<SettingLinuxPrefixComponent>(3);
            content.AddComponentParameter(4, "Disabled", false);
            content.AddComponentParameter(5, "AddDiv", false);
            content.CloseComponent();

            content.OpenComponent<SettingLinuxUmuComponent>(7);
            content.AddComponentParameter(8, "Disabled", false);
            content.AddComponentParameter(9, "AddDiv", false);
            content.CloseComponent();

            content.OpenComponent<SettingLinuxLaunchComponent>(11);
            content.AddComponentParameter(12, "Disabled", false);
            content.AddComponentParameter(13, "AddDiv", false);
            content.CloseComponent();

            content.OpenComponent<SettingLinuxProtonComponent>(15);
            content.AddComponentParameter(16, "Disabled", false);
            content.AddComponentParameter(17, "AddDiv", false);
            content.CloseComponent();

            content.OpenComponent<SettingSwitchComponent>(19);
            content.AddComponentParameter(20, "AddDiv", false);
            // The switch is disabled whenever the probe found no working daemon, so a user cannot
            // turn on a mode that the probe just forced off.
            content.AddComponentParameter(21, "Disabled", !GameModeIsInstalled);
            content.AddComponentParameter(22, "OptionName", "GameMode");
            content.AddComponentParameter(23, "Switch", GameModeSwitch);
            content.AddComponentParameter(24, "SwitchFunc", new Func<Task>(SetGameMode));
            content.CloseComponent();
        }));
        builder.CloseComponent();
    }

    protected override void OnInitialized()
    {
        // The saved value is read before the probe so that CheckForGameMode can override it with
        // false when GameMode is unavailable.
        GameModeSwitch = ConfigHelper.GetConfig().LinuxSettings.GameMode;
        CheckForGameMode();
        base.OnInitialized();
    }

    #region Logic
    /// <summary>
    /// Used as the switch's SwitchFunc: it inverts the flag, persists it at once, and returns a
    /// completed task because no asynchronous work happens.
    /// </summary>
    private Task SetGameMode()
    {
        GameModeSwitch = !GameModeSwitch;
        ConfigHelper.SetLinuxGameMode(GameModeSwitch);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Runs synchronously during initialization and blocks until the probe process exits, so first
    /// render waits on it.
    /// </summary>
    private void CheckForGameMode()
    {
        ProcessStartInfo startInfo = new("gamemoded", "-version")
        {
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };

        Process? process = null;

        try
        {
            // Process.Start throws when the executable cannot be launched; the catch then clears
            // the process, so that case is handled like a failed run.
            process = Process.Start(startInfo);
            process?.WaitForExit();
        }
        catch (Exception)
        {
            process?.Dispose();
            process = null;
        }

        // A start failure and a nonzero exit code both mean "not installed", and the stored
        // setting is cleared too, so the config never keeps GameMode on when it cannot run.
        if (process is null || process.ExitCode != 0)
        {
            process?.Dispose();
            GameModeIsInstalled = false;
            GameModeSwitch = false;
            ConfigHelper.SetLinuxGameMode(GameModeSwitch);
            return;
        }

        process.Dispose();
        GameModeIsInstalled = true;
    }
    #endregion
}
