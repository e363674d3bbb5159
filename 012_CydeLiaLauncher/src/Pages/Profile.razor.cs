/*
 * Shows the page for one selected game profile and runs the game launch from it. On initialization
 * it copies StateHelper.SelectedProfile into SelectedMiniProfile, or navigates to the server page
 * when none is set. Every render reads that field for the header, the profile card and stats, the
 * currencies and the level bar. The start button runs StartGameTask, which disables the controls,
 * blocks navigation and awaits StartGame: check, optional wipe, optional cache clear, patch,
 * launch, then monitor. It then refreshes the profile from the game server and re-enables
 * everything. The wipe checkbox becomes true only after a confirmation dialog, and StartGame reads
 * it to decide whether to wipe first.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using MudBlazor;
using CydeLia.Core.Configuration;
using CydeLia.Core.Helpers;
using CydeLia.Core.ALDEREL;
using CydeLia.Core.ALDEREL.Requests;
using CydeLia.Core.ALDEREL.Responses;
using CydeLia.Launcher.Components.Profiles;
using CydeLia.Launcher.Components.Profiles.Profile;
using CydeLia.Launcher.Dialogs.Profile;
using CydeLia.Launcher.Helpers;

namespace CydeLia.Launcher.Pages;

[Route("/Profile")]
public class Profile : ComponentBase
{
    /// <summary>
    /// Inline SVG path markup passed directly as MudBlazor icon parameters.
    /// </summary>
    private const string BackIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 11H7.83l5.59-5.59L12 4l-8 8 8 8 1.41-1.41L7.83 13H20v-2z\"/>";
    private const string PersonIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 12c2.21 0 4-1.79 4-4s-1.79-4-4-4-4 1.79-4 4 1.79 4 4 4zm0 2c-2.67 0-8 1.34-8 4v2h16v-2c0-2.66-5.33-4-8-4z\"/>";
    private const string ForwardIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 4l-1.41 1.41L16.17 11H4v2h12.17l-5.58 5.59L12 20l8-8z\"/>";
    /// <summary>
    /// Class list shared by both header buttons; the start button appends danger-button while a
    /// wipe is armed.
    /// </summary>
    private const string ButtonClass = "mud-button-border-copy border-2 border-solid mud-button-inner-text-copy";

    [Inject] private IDialogService DialogService { get; set; }
    [Inject] private HttpHelper HttpHelper { get; set; }
    [Inject] private ISnackbar Snackbar { get; set; }
    [Inject] private ConfigHelper ConfigHelper { get; set; }
    [Inject] private LocaleHelper LocaleHelper { get; set; }
    [Inject] private NavigationManager NavigationManager { get; set; }
    [Inject] private ILogger<Profile> Logger { get; set; }
    [Inject] private GameHelper GameHelper { get; set; }
    [Inject] private StateHelper StateHelper { get; set; }

    /// <summary>
    /// True for the whole of StartGameTask. It feeds the Disabled parameter of both header buttons
    /// and the wipe checkbox, so a second launch or a checkbox toggle cannot begin while one is
    /// running.
    /// </summary>
    private bool _buttonDisabled;

    /// <summary>
    /// Becomes true only after the wipe dialog is confirmed, and is reset to false after every
    /// launch attempt in StartGameTask.
    /// </summary>
    private bool CheckboxForWipe { get; set; } = false;

    /// <summary>
    /// Kept in step with StateHelper.SelectedProfile: every successful refresh assigns the same
    /// object to both.
    /// </summary>
    private MiniProfile SelectedMiniProfile { get; set; }

    /// <summary>
    /// The wipe option is offered only while the profile's Wipe flag is false.
    /// </summary>
    private bool ShowWipeCheckbox => !SelectedMiniProfile.Wipe;

    private string ProfileIconStyle => $"color: {ModPageVisual.GetColor(SelectedMiniProfile.Username)};";

    /// <summary>
    /// Builds the render tree by hand as one outer container. In order it holds the header row, the
    /// profile card with its stats, the currencies panel and the level bar. Sequence numbers are
    /// fixed literals that Blazor's diff uses to match frames between renders. They run 0 to 102
    /// across this method, BuildHeader and BuildCurrencies, so any new frame needs a number not
    /// already taken.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudContainer>(0);
        builder.AddComponentParameter(1, "Class", "px-4 my-2");
        builder.AddComponentParameter(2, "MaxWidth", MaxWidth.Large);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudContainer>(4);
            content.AddComponentParameter(5, "Class", "pa-0 mb-4 d-flex flex-row justify-space-between relative");
            content.AddAttribute(6, "ChildContent", (RenderFragment)BuildHeader);
            content.CloseComponent();
            content.AddMarkupContent(54, "\n    ");

            content.OpenComponent<MudContainer>(55);
            content.AddComponentParameter(56, "Class", "pa-0 mb-4 d-flex flex-row gap-4 justify-center");
            content.AddAttribute(57, "ChildContent", (RenderFragment)(cards =>
            {
                cards.OpenComponent<ProfileCardComponent>(58);
                cards.AddComponentParameter(59, "MiniProfile", SelectedMiniProfile);
                // The card on this page never shows its delete button.
                cards.AddComponentParameter(60, "HideDeleteButton", true);
                cards.CloseComponent();
                cards.AddMarkupContent(61, "\n        ");
                cards.OpenComponent<ProfileStatsComponent>(62);
                cards.AddComponentParameter(63, "MiniProfile", SelectedMiniProfile);
                cards.CloseComponent();
            }));
            content.CloseComponent();
            content.AddMarkupContent(64, "\n    ");

            content.OpenComponent<MudContainer>(65);
            content.AddComponentParameter(66, "Class", "pa-0 mb-4");
            content.AddAttribute(67, "ChildContent", (RenderFragment)BuildCurrencies);
            content.CloseComponent();
            content.AddMarkupContent(95, "\n    ");

            content.OpenComponent<MudContainer>(96);
            content.AddComponentParameter(97, "Class", "pa-0 mb-4 d-flex flex-row gap-4 justify-center");
            content.AddAttribute(98, "ChildContent", (RenderFragment)(level =>
            {
                level.OpenComponent<ProfileLevelComponent>(99);
                level.AddComponentParameter(100, "CurrentExp", SelectedMiniProfile.CurrentExp);
                level.AddComponentParameter(101, "CurrentLevel", SelectedMiniProfile.CurrentLevel);
                // NextLevel is passed as the exp needed, next to the current exp and level.
                level.AddComponentParameter(102, "NeededExp", SelectedMiniProfile.NextLevel);
                level.CloseComponent();
            }));
            content.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds the header row: logout button, name overlay, spacer, optional wipe checkbox and start
    /// button. It reads _buttonDisabled and CheckboxForWipe on each render. The callbacks are
    /// created with this component as receiver, so Blazor re-renders after each handler's task
    /// completes.
    /// </summary>
    private void BuildHeader(RenderTreeBuilder header)
    {
        header.OpenComponent<MudButton>(7);
        header.AddComponentParameter(8, "Class", ButtonClass);
        header.AddComponentParameter(9, "Disabled", _buttonDisabled);
        header.AddComponentParameter(10, "Variant", Variant.Filled);
        header.AddComponentParameter(11, "Color", Color.Dark);
        // Logout clears the selected profile and returns to the profile list through
        // ReturnToProfiles.
        header.AddComponentParameter(12, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ReturnToProfiles));
        header.AddComponentParameter(13, "StartIcon", BackIcon);
        header.AddComponentParameter(14, "Size", Size.Medium);
        header.AddComponentParameter(15, "IconColor", Color.Error);
        header.AddAttribute(16, "ChildContent", (RenderFragment)(text => text.AddContent(17, LocaleHelper.Get("profile_logout"))));
        header.CloseComponent();
        header.AddMarkupContent(18, "\n        ");

        header.OpenElement(19, "div");
        header.AddAttribute(20, "class", "profile-name-overlay d-flex flex-row align-center gap-2 no-pointers no-select");
        header.OpenComponent<MudIcon>(21);
        header.AddComponentParameter(22, "Icon", PersonIcon);
        header.AddComponentParameter(23, "Color", Color.Inherit);
        header.AddComponentParameter(24, "Style", ProfileIconStyle);
        header.CloseComponent();
        header.AddMarkupContent(25, "\n            ");
        header.OpenComponent<MudText>(26);
        header.AddComponentParameter(27, "Typo", Typo.h5);
        // A nickname of exactly "unknown" shows a fixed placeholder sentence instead of the name.
        header.AddAttribute(28, "ChildContent", (RenderFragment)(text =>
            text.AddContent(29, SelectedMiniProfile.Nickname == "unknown" ? "No character created yet" : SelectedMiniProfile.Nickname)));
        header.CloseComponent();
        header.CloseElement();
        header.AddMarkupContent(30, "\n        ");

        header.OpenComponent<MudSpacer>(31);
        header.CloseComponent();

        // Skipped entirely when the profile's Wipe flag is already set, so CheckboxForWipe can
        // only become true through this checkbox.
        if (ShowWipeCheckbox)
        {
            header.OpenComponent<MudPaper>(32);
            header.AddComponentParameter(33, "Elevation", 2);
            header.AddComponentParameter(34, "Class", "px-2 py-0 d-flex flex-row justify-center align-center gap-8 mud-background-gray border-2 border-solid mud-border-lines-default card-container mr-2 wipe-control");
            header.AddAttribute(35, "ChildContent", (RenderFragment)(paper =>
            {
                paper.OpenComponent<MudCheckBox<bool>>(36);
                paper.AddComponentParameter(37, "Value", CheckboxForWipe);
                // The checkbox is bound through ValueChanged instead of two-way binding, so
                // OnWipeCheckboxChanged can refuse a tick when the dialog is cancelled.
                paper.AddComponentParameter(38, "ValueChanged", EventCallback.Factory.Create<bool>(this, OnWipeCheckboxChanged));
                paper.AddComponentParameter(39, "Class", "wipe-checkbox");
                paper.AddComponentParameter(40, "Disabled", _buttonDisabled);
                paper.AddAttribute(41, "ChildContent", (RenderFragment)(text => text.AddContent(42, LocaleHelper.Get("profile_wipe_checkbox"))));
                paper.CloseComponent();
            }));
            header.CloseComponent();
        }

        header.OpenComponent<MudButton>(43);
        // While a wipe is armed, the start button changes class, icon colour and label to the
        // wipe-and-start variant.
        header.AddComponentParameter(44, "Class", ButtonClass + (CheckboxForWipe ? " danger-button" : ""));
        header.AddComponentParameter(45, "Disabled", _buttonDisabled);
        header.AddComponentParameter(46, "Variant", Variant.Filled);
        header.AddComponentParameter(47, "Color", Color.Dark);
        header.AddComponentParameter(48, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, StartGameTask));
        header.AddComponentParameter(49, "EndIcon", ForwardIcon);
        header.AddComponentParameter(50, "Size", Size.Medium);
        header.AddComponentParameter(51, "IconColor", CheckboxForWipe ? Color.Inherit : Color.Success);
        header.AddAttribute(52, "ChildContent", (RenderFragment)(text =>
            text.AddContent(53, CheckboxForWipe ? LocaleHelper.Get("profile_wipe_and_start") : LocaleHelper.Get("profile_start_game"))));
        header.CloseComponent();
    }

    /// <summary>
    /// Builds the currency panel: four headings showing roubles, dollars, euros and GP from the
    /// profile's ProfileCurrency, read afresh each time the fragment renders.
    /// </summary>
    private void BuildCurrencies(RenderTreeBuilder container)
    {
        container.OpenComponent<MudPaper>(68);
        container.AddComponentParameter(69, "Elevation", 2);
        container.AddComponentParameter(70, "Class", "pa-2 px-2 d-flex flex-row justify-center gap-8 mud-background-gray border-2 border-solid mud-border-lines-default card-container");
        container.AddAttribute(71, "ChildContent", (RenderFragment)(paper =>
        {
            var currency = SelectedMiniProfile.ProfileCurrency;

            paper.OpenComponent<MudText>(72);
            paper.AddComponentParameter(73, "Typo", Typo.h6);
            paper.AddAttribute(74, "ChildContent", (RenderFragment)(text =>
            {
                text.AddMarkupContent(75, "₽: ");
                text.AddContent(76, currency.Roubles);
            }));
            paper.CloseComponent();
            paper.AddMarkupContent(77, "\n            ");

            paper.OpenComponent<MudText>(78);
            paper.AddComponentParameter(79, "Typo", Typo.h6);
            paper.AddAttribute(80, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(81, "$: ");
                text.AddContent(82, currency.Dollars);
            }));
            paper.CloseComponent();
            paper.AddMarkupContent(83, "\n            ");

            paper.OpenComponent<MudText>(84);
            paper.AddComponentParameter(85, "Typo", Typo.h6);
            paper.AddAttribute(86, "ChildContent", (RenderFragment)(text =>
            {
                text.AddMarkupContent(87, "€: ");
                text.AddContent(88, currency.Euros);
            }));
            paper.CloseComponent();
            paper.AddMarkupContent(89, "\n            ");

            paper.OpenComponent<MudText>(90);
            paper.AddComponentParameter(91, "Typo", Typo.h6);
            paper.AddAttribute(92, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(93, "GP: ");
                text.AddContent(94, currency.GP);
            }));
            paper.CloseComponent();
        }));
        container.CloseComponent();
    }

    /// <summary>
    /// Runs before the first render. With no selected profile it redirects to the same route
    /// ReturnToProfiles uses and returns without setting SelectedMiniProfile.
    /// </summary>
    protected override void OnInitialized()
    {
        if (StateHelper.SelectedProfile == null)
        {
            NavigationManager.NavigateTo("/ServerPageWrapper/false");
            return;
        }

        SelectedMiniProfile = StateHelper.SelectedProfile;

        Logger.LogDebug("Selected profile: {Username}", SelectedMiniProfile?.Username);

        base.OnInitialized();
    }

    /// <summary>
    /// Unticking clears the flag at once, with no dialog. Ticking opens ProfileWipeDialog with the
    /// current profile and keeps the tick only if the dialog closes without being cancelled.
    /// </summary>
    private async Task OnWipeCheckboxChanged(bool value)
    {
        if (!value)
        {
            CheckboxForWipe = false;
            return;
        }

        var parameters = new DialogParameters
        {
            { "MiniProfile", SelectedMiniProfile }
        };

        var dialog = await DialogService.ShowAsync<ProfileWipeDialog>(LocaleHelper.Get("profile_wipe_confirm_title"), parameters, ConfigHelper.DialogOptions);
        var result = await dialog.Result;

        // A null result and a cancelled result both leave the flag false; only Canceled == false
        // arms the wipe.
        CheckboxForWipe = result?.Canceled == false;

        // Re-renders the header so the checkbox and the start button's class, icon colour and
        // label follow the dialog outcome.
        StateHasChanged();
    }

    /// <summary>
    /// Runs the launch end to end. Controls and navigation are locked first, StartGame runs to
    /// completion including monitoring, then the profile is refreshed and the locks are released.
    /// </summary>
    private async Task StartGameTask()
    {
        _buttonDisabled = true;

        StateHelper.SetAllowNavigation(false);
        
        await StartGame();
        
        // Runs whether or not StartGame succeeded, because StartGame reports failures only through
        // snackbars and returns nothing.
        await RefreshProfiles();

        CheckboxForWipe = false;

        _buttonDisabled = false;

        // Restores the window that StartGame minimized when MinimizeOnLaunch is on.
        if (ConfigHelper.GetConfig().MinimizeOnLaunch)
        {
            Launcher.App.MainWindow.SetMinimized(false);
        }
        
        StateHelper.SetAllowNavigation(true);
    }

    /// <summary>
    /// Tries the full profile list first and falls back to fetching the single profile only when
    /// the list call returns false. It re-renders when either call succeeds.
    /// </summary>
    private async Task RefreshProfiles()
    {
        Snackbar.Add(LocaleHelper.Get("profile_update_request"));

        if (await GetUpdatedProfiles() is true)
        {
            StateHasChanged();
            return;
        }

        if (await GetUpdatedProfile() is true)
        {
            StateHasChanged();
        }
    }

    /// <summary>
    /// Sends a PUT with the profile's username to the single-profile endpoint under a 10-second
    /// timeout. On success it replaces both StateHelper.SelectedProfile and SelectedMiniProfile
    /// with the returned profile.
    /// </summary>
    private async Task<bool> GetUpdatedProfile()
    {
        var token = new CancellationTokenSource(TimeSpan.FromSeconds(10));

        try
        {
            var request = new ALDERELLoginRequest
            {
                Username = SelectedMiniProfile.Username
            };

            var response = await HttpHelper.GameServerPut<ALDERELProfileResponse>("/launcher/v2/profile", request, token.Token);

            // A null reply or a null Response leaves the current profile untouched and reports
            // false.
            if (response?.Response is null)
            {
                return false;
            }

            StateHelper.SelectedProfile = response.Response;
            SelectedMiniProfile = StateHelper.SelectedProfile;

            token.Dispose();

            return true;
        }
        catch (Exception ex)
        {
            // Any exception, including the timeout cancellation, is logged and turned into false
            // so RefreshProfiles can continue.
            Logger.LogError("Exception occured in updating profile: {e}", ex);
            await token.CancelAsync();
            return false;
        }
    }

    /// <summary>
    /// Fetches every profile with a 10-second timeout. It re-selects the one whose ProfileId
    /// matches the current profile and updates both the shared state and the local copy.
    /// </summary>
    private async Task<bool> GetUpdatedProfiles()
    {
        var token = new CancellationTokenSource(TimeSpan.FromSeconds(10));

        try
        {
            var response = await HttpHelper.GameServerGet<ALDERELProfilesResponse>("/launcher/v2/profiles", token.Token);

            // The shared list is overwritten before validation, so a null reply also sets
            // StateHelper.ProfileList to null even though the method then returns false.
            StateHelper.ProfileList = response?.Response;

            if (response?.Response == null || response.Response.Any() != true)
            {
                return false;
            }

            // The match uses ProfileId, not username. For example, if the list holds three
            // profiles and none has the current id, the method returns false and RefreshProfiles
            // tries the single-profile request.
            var profile = StateHelper.ProfileList?.FirstOrDefault(x => x.ProfileId == SelectedMiniProfile.ProfileId);
            if (profile == null)
            {
                return false;
            }

            StateHelper.SelectedProfile = profile;
            SelectedMiniProfile = profile;

            token.Dispose();

            return true;
        }
        catch (Exception ex)
        {
            Logger.LogError("Exception occured in updating profiles: {e}", ex);
            await token.CancelAsync();
            return false;
        }
    }

    /// <summary>
    /// Runs the launch steps in order, each announced with a snackbar. The first failing step shows
    /// an error that includes GameHelper.ErrorMessage, where the step sets one, and returns early,
    /// so later steps never run.
    /// </summary>
    private async Task StartGame()
    {
        Snackbar.Add(LocaleHelper.Get("profile_page_task_1"));
        if (!await GameHelper.CheckGame())
        {
            var message = GameHelper.ErrorMessage;

            Snackbar.Add($"{LocaleHelper.Get("profile_page_task_1_fail")}: {message}", Severity.Error);
            return;
        }

        // The wipe request is sent only when the checkbox is armed; its failure stops the launch
        // before patching.
        if (CheckboxForWipe && !await WipeProfile())
        {
            Snackbar.Add(LocaleHelper.Get("profile_unable_wipe"), Severity.Error);
            return;
        }

        // Cache clearing is controlled by the ClearCacheOnLaunch setting and happens before
        // patching.
        if (ConfigHelper.GetConfig().ClearCacheOnLaunch && !await ClearCache())
        {
            var message = GameHelper.ErrorMessage;

            Snackbar.Add($"{LocaleHelper.Get("profile_unable_clear")}: {message}", Severity.Error);
            return;
        }

        Snackbar.Add(LocaleHelper.Get("profile_page_task_2"));
        if (!await GameHelper.PatchGame())
        {
            var message = GameHelper.ErrorMessage;

            Snackbar.Add($"{LocaleHelper.Get("profile_page_task_2_fail")}: {message}", Severity.Error);
            return;
        }

        Snackbar.Add(LocaleHelper.Get("profile_page_task_3"));

        // Windows and Linux use separate launch calls on GameHelper.
        if (OperatingSystem.IsWindows())
        {
            if (!GameHelper.LaunchGame())
            {
                var message = GameHelper.ErrorMessage;

                Snackbar.Add($"{LocaleHelper.Get("profile_page_task_3_fail")}: {message}", Severity.Error);
                return;
            }
        }
        else if (OperatingSystem.IsLinux())
        {
            if (!GameHelper.LaunchGameLinux())
            {
                var message = GameHelper.ErrorMessage;

                Snackbar.Add($"{LocaleHelper.Get("profile_page_task_3_fail")}: {message}", Severity.Error);
                return;
            }
        }

        // The preferred profile for this server is saved only after a successful launch, only with
        // AutoConnectLastProfile on and a server and profile both selected.
        if (ConfigHelper.GetConfig().AutoConnectLastProfile && StateHelper.SelectedServer != null && StateHelper.SelectedProfile != null)
        {
            ConfigHelper.SetPreferredProfile(StateHelper.SelectedServer.ServerId, StateHelper.SelectedProfile.ProfileId);
        }

        if (ConfigHelper.GetConfig().MinimizeOnLaunch)
        {
            Launcher.App.MainWindow.SetMinimized(true);
        }

        // Awaiting MonitorGame keeps StartGameTask, and with it the disabled controls and blocked
        // navigation, waiting until this call returns. A false result shows an info snackbar.
        if (!await GameHelper.MonitorGame())
        {
            Snackbar.Add(LocaleHelper.Get("profile_page_game_closed"), Severity.Info);
        }
    }

    /// <summary>
    /// Clears the shared selection before navigating, so the selection does not carry over to later
    /// pages.
    /// </summary>
    private void ReturnToProfiles()
    {
        StateHelper.SetSelectedProfile(null);
        NavigationManager.NavigateTo("/ServerPageWrapper/false");
    }

    /// <summary>
    /// Asks the game server to wipe the profile, sending its edition and username under a 10-second
    /// timeout. It returns true only when the reply's Response is not false.
    /// </summary>
    private async Task<bool> WipeProfile()
    {
        Snackbar.Add(LocaleHelper.Get("profile_wipe"));

        var token = new CancellationTokenSource(TimeSpan.FromSeconds(10));

        try
        {
            ALDERELRegisterRequest request = new ALDERELRegisterRequest
            {
                Edition = SelectedMiniProfile.Edition,
                Username = SelectedMiniProfile.Username
            };

            var response = await HttpHelper.GameServerPut<ALDERELWipeResponse>("/launcher/v2/wipe", request, token.Token);

            if (response == null)
            {
                return false;
            }

            // The shared profile list is replaced from the reply even when the wipe itself is
            // reported as failed.
            StateHelper.ProfileList = response.Profiles;

            if (response.Response == false)
            {
                return false;
            }

            token.Dispose();

            return true;
        }
        catch (Exception)
        {
            await token.CancelAsync();

            return false;
        }
    }

    /// <summary>
    /// Deletes the AlderelAppDataFolder directory recursively when it exists.
    /// </summary>
    private async Task<bool> ClearCache()
    {
        Snackbar.Add(LocaleHelper.Get("profile_clear"));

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

        // Returns true in every path, whether or not the folder existed or the delete threw; a
        // deletion error appears only in the log.
        return true;
    }
}
