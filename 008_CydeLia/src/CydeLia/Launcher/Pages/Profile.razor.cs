/*
 * Blazor page that shows the profile held in StateHelper and runs the game launch sequence for it;
 * without a selected profile it redirects to the server page. StartGameTask locks the buttons and
 * navigation, then runs StartGame's ordered steps: check, optional wipe, optional cache clear,
 * patch, bundle download, launch, then close or monitor. Afterwards it pulls fresh profile data
 * from the game server and unlocks the page. Wipe and refresh requests each use a 10-second
 * timeout and write their results back into StateHelper's shared ProfileList and SelectedProfile.
 * The wipe checkbox can only turn on after the confirmation dialog.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using MudBlazor;
using CydeLia.Core.Configuration;
using CydeLia.Core.Helpers;
using CydeLia.Core.ALDEREL;
using CydeLia.Core.ALDEREL.Bundles;
using CydeLia.Core.ALDEREL.Requests;
using CydeLia.Core.ALDEREL.Responses;
using CydeLia.Launcher.Dialogs.Profile;
using CydeLia.Launcher.Helpers;

namespace CydeLia.Launcher.Pages;

[Route("/Profile")]
public partial class Profile : ComponentBase
{
    /// <summary>
    /// Upper bound StartGame passes to WaitForGameRunning when CloseOnGameStart is set.
    /// </summary>
    private static readonly TimeSpan GameStartTimeout = TimeSpan.FromMinutes(2);

    /// <summary>
    ///     Used for binding the value of the Wipe checkbox and checking if it's active
    /// </summary>
    private bool CheckboxForWipe { get; set; }

    /// <summary>
    ///     Used to disable the buttons while performing actions such as start game
    ///     Prevents duplicate releases
    /// </summary>
    private bool _buttonDisabled;

    /// <summary>
    /// Set just before the launcher is asked to exit, so StartGameTask skips its refresh and unlock
    /// steps.
    /// </summary>
    private bool _exitingAfterStart;

    private MiniProfile? SelectedMiniProfile { get; set; }

    private BundleProgress? BundleProgressState { get; set; }

    /// <summary>
    /// The null-forgiving operator relies on OnInitialized having set SelectedMiniProfile; the
    /// checkbox is hidden when the profile's Wipe flag is already set.
    /// </summary>
    private bool ShowWipeCheckbox => !SelectedMiniProfile!.Wipe;

    /// <summary>
    /// Builds an inline CSS colour rule from the username, so a given username always gets the same
    /// icon colour.
    /// </summary>
    private string ProfileIconStyle => "color: " + ModPageVisual.GetColor(SelectedMiniProfile!.Username) + ";";

    [Inject]
    private IDialogService DialogService { get; set; } = null!;

    [Inject]
    private HttpHelper HttpHelper { get; set; } = null!;

    [Inject]
    private ISnackbar Snackbar { get; set; } = null!;

    [Inject]
    private ConfigHelper ConfigHelper { get; set; } = null!;

    [Inject]
    private LocaleHelper LocaleHelper { get; set; } = null!;

    [Inject]
    private NavigationManager NavigationManager { get; set; } = null!;

    [Inject]
    private ILogger<Profile> Logger { get; set; } = null!;

    [Inject]
    private GameHelper GameHelper { get; set; } = null!;

    [Inject]
    private StateHelper StateHelper { get; set; } = null!;

    protected override void OnInitialized()
    {
        // Redirects to the server page when no profile was chosen; the early return also skips
        // base.OnInitialized.
        if (StateHelper.SelectedProfile == null)
        {
            NavigationManager.NavigateTo("/ServerPageWrapper/false", false);
            return;
        }

        SelectedMiniProfile = StateHelper.SelectedProfile;
        Logger.LogDebug("Selected profile: {Username}", SelectedMiniProfile?.Username);

        base.OnInitialized();
    }

    private async Task OnWipeCheckboxChanged(bool value)
    {
        // Unchecking needs no confirmation, so it applies at once.
        if (value == false)
        {
            CheckboxForWipe = false;
            return;
        }

        DialogParameters parameters = new()
        {
            { "MiniProfile", SelectedMiniProfile }
        };
        DialogResult? result = await (await DialogService.ShowAsync<ProfileWipeDialog>(LocaleHelper.Get("profile_wipe_confirm_title"), parameters,
            ConfigHelper.DialogOptions)).Result;
        // A null result and a cancelled dialog both leave the box unchecked; only a confirmed
        // dialog checks it.
        CheckboxForWipe = result?.Canceled == false;
        StateHasChanged();
    }

    private async Task StartGameTask()
    {
        _buttonDisabled = true;
        // Page navigation stays blocked for the whole launch sequence and is restored at the end,
        // except when the launcher is exiting.
        StateHelper.SetAllowNavigation(false);
        await StartGame();

        // On exit the buttons stay disabled and navigation stays blocked, since the page is going
        // away.
        if (_exitingAfterStart)
        {
            return;
        }

        await RefreshProfiles();
        CheckboxForWipe = false;
        _buttonDisabled = false;

        if (ConfigHelper.GetConfig().MinimizeOnLaunch)
        {
            // Restores the window that StartGame minimised on launch.
            Launcher.App!.MainWindow.SetMinimized(false);
        }

        StateHelper.SetAllowNavigation(true);
    }

    private async Task RefreshProfiles()
    {
        Snackbar.Add(LocaleHelper.Get("profile_update_request"), Severity.Normal);

        // The full list refresh is tried first; the single-profile request runs only when the list
        // is empty, lacks the selected profile, or the call failed.
        if (await GetUpdatedProfiles())
        {
            StateHasChanged();
            return;
        }

        if (await GetUpdatedProfile())
        {
            StateHasChanged();
        }
    }

    private async Task<bool> GetUpdatedProfile()
    {
        using CancellationTokenSource token = new(TimeSpan.FromSeconds(10));
        try
        {
            ALDERELLoginRequest request = new()
            {
                Username = SelectedMiniProfile!.Username
            };
            // A PUT carrying only the username; a null reply or a null Response field counts as
            // failure and leaves the current profile unchanged.
            MiniProfile? profile = (await HttpHelper.GameServerPut<ALDERELProfileResponse>("/launcher/v2/profile", request, token.Token))?.Response;
            if (profile == null)
            {
                return false;
            }

            StateHelper.SelectedProfile = profile;
            SelectedMiniProfile = StateHelper.SelectedProfile;

            token.Dispose();
            return true;
        }
        catch (Exception e)
        {
            Logger.LogError("Exception occured in updating profile: {e}", e);
            await token.CancelAsync();
            return false;
        }
    }

    private async Task<bool> GetUpdatedProfiles()
    {
        using CancellationTokenSource token = new(TimeSpan.FromSeconds(10));
        try
        {
            ALDERELProfilesResponse? response = await HttpHelper.GameServerGet<ALDERELProfilesResponse>("/launcher/v2/profiles", token.Token);
            // The shared list is overwritten before the checks below, so a null or empty reply
            // also clears StateHelper.ProfileList.
            StateHelper.ProfileList = response?.Response;

            List<MiniProfile>? profileList = response?.Response;
            if (profileList == null || !profileList.Any())
            {
                return false;
            }

            // The profile is matched by ProfileId, so a changed username on the server still finds
            // it.
            MiniProfile? profile = StateHelper.ProfileList?.FirstOrDefault(x => x.ProfileId == SelectedMiniProfile!.ProfileId);
            if (profile == null)
            {
                return false;
            }

            StateHelper.SelectedProfile = profile;
            SelectedMiniProfile = profile;

            token.Dispose();
            return true;
        }
        catch (Exception e)
        {
            Logger.LogError("Exception occured in updating profiles: {e}", e);
            await token.CancelAsync();
            return false;
        }
    }

    private async Task StartGame()
    {
        Snackbar.Add(LocaleHelper.Get("profile_page_task_1"), Severity.Normal);

        // Each failed step shows an error snackbar and returns, so none of the later steps run.
        if (await GameHelper.CheckGame() == false)
        {
            Snackbar.Add($"{LocaleHelper.Get("profile_page_task_1_fail")}: {GameHelper.ErrorMessage}", Severity.Error);
            return;
        }

        // Because of short-circuit evaluation, the wipe request is sent only when the checkbox is
        // checked.
        if (CheckboxForWipe && !await WipeProfile())
        {
            Snackbar.Add(LocaleHelper.Get("profile_unable_wipe"), Severity.Error);
            return;
        }

        // ClearCache always returns true, so with ClearCacheOnLaunch set this branch is never
        // taken.
        if (ConfigHelper.GetConfig().ClearCacheOnLaunch && !await ClearCache())
        {
            Snackbar.Add($"{LocaleHelper.Get("profile_unable_clear")}: {GameHelper.ErrorMessage}", Severity.Error);
            return;
        }

        Snackbar.Add(LocaleHelper.Get("profile_page_task_2"), Severity.Normal);
        if (!await GameHelper.PatchGame())
        {
            Snackbar.Add($"{LocaleHelper.Get("profile_page_task_2_fail")}: {GameHelper.ErrorMessage}", Severity.Error);
            return;
        }

        Snackbar.Add(LocaleHelper.Get("profile_page_task_4"), Severity.Normal);
        // A non-null state shows the progress card; the callback below also uses it to tell
        // whether the download is still running.
        BundleProgressState = new BundleProgress();

        Progress<BundleProgress> progress = new(state =>
        {
            // A report that arrives after the download ended (and the card was cleared) is dropped.
            if (BundleProgressState == null) return;
            BundleProgressState = state;
            // InvokeAsync moves the re-render onto the component's dispatcher, whatever thread the
            // report arrives on.
            InvokeAsync(StateHasChanged);
        });

        bool success = await GameHelper.AcquireBundles(progress);
        // Clearing the state hides the card and makes the guard drop any late progress reports.
        BundleProgressState = null;
        StateHasChanged();

        if (!success)
        {
            Snackbar.Add($"{LocaleHelper.Get("profile_page_task_4_fail")}: {GameHelper.ErrorMessage}", Severity.Error);
            return;
        }

        Snackbar.Add(LocaleHelper.Get("profile_page_task_3"), Severity.Normal);

        // On any other OS no launch is tried, yet the steps below still run.
        if (OperatingSystem.IsWindows())
        {
            if (!GameHelper.LaunchGame())
            {
                Snackbar.Add($"{LocaleHelper.Get("profile_page_task_3_fail")}: {GameHelper.ErrorMessage}", Severity.Error);
                return;
            }
        }
        else if (OperatingSystem.IsLinux())
        {
            if (!GameHelper.LaunchGameLinux())
            {
                Snackbar.Add($"{LocaleHelper.Get("profile_page_task_3_fail")}: {GameHelper.ErrorMessage}", Severity.Error);
                return;
            }
        }

        // The server and profile pair is saved only when both are selected, so the next start can
        // reconnect to this profile.
        if (ConfigHelper.GetConfig().AutoConnectLastProfile && StateHelper.SelectedServer != null && StateHelper.SelectedProfile != null)
        {
            ConfigHelper.SetPreferredProfile(StateHelper.SelectedServer.ServerId, StateHelper.SelectedProfile.ProfileId);
        }

        if (ConfigHelper.GetConfig().CloseOnGameStart)
        {
            // If the game is detected as running within two minutes, the launcher exits. Otherwise
            // a warning is shown and the page falls through to minimise and monitor as usual.
            if (await GameHelper.WaitForGameRunning(GameStartTimeout))
            {
                _exitingAfterStart = true;
                Launcher.RequestExit();
                return;
            }

            Snackbar.Add(LocaleHelper.Get("profile_page_close_on_start_fail"), Severity.Warning);
        }

        if (ConfigHelper.GetConfig().MinimizeOnLaunch)
        {
            Launcher.App!.MainWindow.SetMinimized(true);
        }

        // A false result from MonitorGame is reported with the game-closed message.
        if (!await GameHelper.MonitorGame())
        {
            Snackbar.Add(LocaleHelper.Get("profile_page_game_closed"), Severity.Info);
        }
    }

    private void ReturnToProfiles()
    {
        // Clears the shared selection before navigating, so the server page starts with no profile
        // chosen.
        StateHelper.SetSelectedProfile(null);
        NavigationManager.NavigateTo("/ServerPageWrapper/false", false);
    }

    private async Task<bool> WipeProfile()
    {
        Snackbar.Add(LocaleHelper.Get("profile_wipe"), Severity.Normal);

        using CancellationTokenSource token = new(TimeSpan.FromSeconds(10));
        try
        {
            // The wipe request sends the current edition and username, so the profile keeps its
            // edition.
            ALDERELRegisterRequest request = new()
            {
                Edition = SelectedMiniProfile!.Edition,
                Username = SelectedMiniProfile.Username
            };

            ALDERELWipeResponse? response = await HttpHelper.GameServerPut<ALDERELWipeResponse>("/launcher/v2/wipe", request, token.Token);
            if (response == null)
            {
                return false;
            }

            // The profile list from the reply is stored even when the wipe itself was refused.
            StateHelper.ProfileList = response.Profiles;
            if (!response.Response)
            {
                return false;
            }

            token.Dispose();
            return true;
        }
        catch (Exception e)
        {
            Logger.LogError("Exception occured in wiping profile: {e}", e);
            await token.CancelAsync();
            return false;
        }
    }

    private async Task<bool> ClearCache()
    {
        Snackbar.Add(LocaleHelper.Get("profile_clear"), Severity.Normal);
        // A missing folder counts as nothing to clear. A failed delete is logged, and the launch
        // still continues.
        if (Directory.Exists(Paths.AlderelAppDataFolder))
        {
            try
            {
                Directory.Delete(Paths.AlderelAppDataFolder, true);
            }
            catch (Exception e)
            {
                Logger.LogError("exception occured in clearing game cache: {e}", e);
            }
        }

        return true;
    }
}
