/*
 * Drives the Settings page and checks what it persisted. Saved reads the config file back from
 * disk with System.Text.Json rather than through ConfigHelper, so each assertion covers the write
 * itself. Row finds a link whose trimmed text starts with the localized label; each click is
 * expected to flip the setting that label names.
 */
using System.Text.Json;
using AngleSharp.Dom;
using CydeLia.Core.ALDEREL;
using CydeLia.Core.Configuration;
using CydeLia.Launcher.Pages;

namespace LauncherTests;

public class SettingsTests : LauncherTest
{
    private static LauncherSettings Saved() =>
        JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(Paths.ConfigFile))!;

    private IElement Row(IRenderedComponent<Settings> page, string key) =>
        page.FindAll("a").First(a => a.TextContent.Trim().StartsWith(Text(key)));

    [Fact]
    public void Each_settings_row_saves_its_setting_and_the_windows_only_ones_stay_off_here()
    {
        Hosts();
        var page = Render<Settings>();

        // Each of these rows is clicked once. The assertions below give the value each one must
        // end at, so reordering the list does not matter.
        foreach (string key in new[] { "setting_auto_connect", "setting_option_clear_cache", "setting_minimize", "setting_option_background", "setting_debug_logging" })
        {
            Act(() => Row(page, key).Click());
        }

        // These two rows are clicked as well, yet the saved values must stay false on this
        // platform.
        Act(() => Row(page, "setting_close").Click());
        Act(() => Row(page, "setting_always_top").Click());
        // The first number input is the background rotation, and it is expected to be saved as 45
        // seconds.
        Act(() => page.FindAll("input").First(i => i.GetAttribute("type") == "number").Change(45));

        LauncherSettings saved = Saved();
        Assert.True(saved.AutoConnectLastProfile);
        Assert.True(saved.ClearCacheOnLaunch);
        Assert.False(saved.MinimizeOnLaunch);
        Assert.False(saved.UseBackground);
        Assert.True(saved.DebugLogging);
        Assert.Equal(45, saved.BackgroundRotationSeconds);
        Assert.False(saved.CloseToTray);
        Assert.False(saved.AlwaysTop);
    }

    // The save button of the game folder row: the first one drawing the save icon.
    private static IElement SaveButton(IRenderedComponent<Settings> page) =>
        page.FindAll("button").First(b => b.InnerHtml.Contains("M17 3H5"));

    [Fact]
    public void The_game_folder_is_saved_only_when_it_exists()
    {
        Hosts();
        var page = Render<Settings>();
        Act(() => Row(page, "setting_set_game_path").Click());
        // Enabling the row is saved at once, before any path is entered.
        Assert.True(Saved().EnableGamePath);

        string missing = Path.Join(Temp.Folder("games"), "missing");
        Act(() => page.FindAll("input").First(i => i.GetAttribute("type") == "text").Input(missing));
        Act(() => SaveButton(page).Click());
        // A folder that does not exist triggers an error snackbar, and the saved GamePath stays
        // empty. The folder that Temp.Folder created is then saved exactly as typed.
        Assert.True(SnackbarShows(Text("setting_save_path_error_2")));
        Assert.Equal("", Saved().GamePath);

        string folder = Temp.Folder("games");
        Act(() => page.FindAll("input").First(i => i.GetAttribute("type") == "text").Input(folder));
        Act(() => SaveButton(page).Click());
        Assert.Equal(folder, Saved().GamePath);
    }

    [Fact]
    public void On_a_first_linux_start_the_linux_dialog_opens_and_closes_only_with_valid_settings()
    {
        // On any other operating system the test returns early and so passes without checking
        // anything.
        if (!OperatingSystem.IsLinux())
        {
            return;
        }

        Config.SetFirstRun(true);
        var dialogs = Hosts();
        var home = Render<Home>();
        dialogs.WaitForAssertion(() => Assert.Contains(Text("linux_add_warning"), dialogs.Markup));

        Act(() => Button(dialogs, "linux_add_confirm").Click());
        // With no game settings filled, the confirm fails with an error and the dialog stays open.
        // After StandInGame.Install fills them, the same click closes it with a success message.
        Assert.True(SnackbarShows(Text("setting_confirm_error_1")));
        Assert.Contains(Text("linux_add_warning"), dialogs.Markup);

        // The dialog's rows edit the live settings; here they are filled as a user would pick them.
        StandInGame.Install(Config);
        Act(() => Button(dialogs, "linux_add_confirm").Click());
        dialogs.WaitForAssertion(() => Assert.DoesNotContain(Text("linux_add_warning"), dialogs.Markup));
        Assert.True(SnackbarShows(Text("linux_add_success")));
    }
}
