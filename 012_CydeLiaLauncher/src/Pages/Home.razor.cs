/*
 * Home page code at route "/": it loads the saved servers, restores the main window, shows a Linux
 * settings dialog on first run, then may auto-connect to a preferred profile. Auto-connect runs a
 * chain: find the server, connect, find the profile, log in, then go to /Profile. Any failure
 * along the way logs out, hides the connecting overlay and shows a snackbar. Adding a server
 * appends the dialog's result to the in-memory list and saves the whole list back to config.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;

using CydeLia.Core.Configuration;
using CydeLia.Core.Helpers;
using CydeLia.Core.ALDEREL;
using CydeLia.Launcher.Components.Home;
using CydeLia.Launcher.Dialogs.Linux;
using CydeLia.Launcher.Dialogs.Server;

namespace CydeLia.Launcher.Pages;

[Route("/")]
public partial class Home : ComponentBase
{
    private const string AddServerIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M21 3H3c-1.11 0-2 .89-2 2v12c0 1.1.89 2 2 2h5v2h8v-2h5c1.1 0 1.99-.9 1.99-2L23 5c0-1.11-.9-2-2-2zm0 14H3V5h18v12zm-5-7v2h-3v3h-2v-3H8v-2h3V7h2v3h3z\"/>";

    [Inject]
    private ISnackbar Snackbar { get; set; } = default!;

    [Inject]
    private NavigationManager NavigationManager { get; set; } = default!;

    [Inject]
    private SessionHelper SessionHelper { get; set; } = default!;

    [Inject]
    private StateHelper StateHelper { get; set; } = default!;

    [Inject]
    private LocaleHelper LocaleHelper { get; set; } = default!;

    [Inject]
    private ConfigHelper ConfigHelper { get; set; } = default!;

    [Inject]
    private IDialogService DialogService { get; set; } = default!;

    /// <summary>
    /// In-memory copy of the configured servers; RunAddTask writes the whole list back to config
    /// after each addition.
    /// </summary>
    private List<Server> _serverList = new();

    /// <summary>
    /// While true, the page shows a connecting overlay with _connectingText; StopConnecting clears
    /// it.
    /// </summary>
    private bool _connecting;
    private string _connectingText = "";

    protected override async Task OnInitializedAsync()
    {
        _serverList = ConfigHelper.GetServers();

        Launcher.App.MainWindow.SetMinimized(false);

        // Check if this is running on Linux and its first startup
        if (OperatingSystem.IsLinux() && ConfigHelper.GetConfig().FirstRun)
        {
            //Show linux config dialog if this is first run
            await ShowLinuxFirstRunDialog();
        }

        await base.OnInitializedAsync();
        await TryAutoConnect();
    }

    /// <summary>
    /// If the Settings -> Connection toggle is on and a preferred profile is saved,
    /// connect to its server and log in to that profile. Runs once per
    /// app launch (StateHelper.AutoConnectAttempted) so callbacks don't retrigger.
    /// </summary>
    private async Task TryAutoConnect()
    {
        var settings = ConfigHelper.GetConfig();

        // The flag is set only once the settings checks below pass, so with the toggle off, a
        // later visit can still auto-connect after it is turned on.
        if (StateHelper.AutoConnectAttempted) return;
        if (!settings.AutoConnectLastProfile || settings.PreferredProfile is null) return;

        StateHelper.AutoConnectAttempted = true;
        var preferred = settings.PreferredProfile;

        var server = ConfigHelper.GetServers().FirstOrDefault(s => s.ServerId == preferred.ServerId);
        if (server is null)
        {
            // Dropping the stale preference stops the next launch from retrying a server that no
            // longer exists.
            ConfigHelper.ClearPreferredProfile();
            Snackbar.Add(LocaleHelper.Get("auto_connect_server_missing"), Severity.Warning);
            return;
        }

        // Render overlay, then run the connect and login chain.
        _connecting = true;
        _connectingText = LocaleHelper.Get("auto_connect_connecting");
        // Forces a render so the overlay appears before the connect call is awaited.
        StateHasChanged();

        var result = await SessionHelper.ConnectToServerAsync(server);
        if (!result.Success)
        {
            // Tears down the half-made session so the user lands back on a disconnected Home page.
            StateHelper.LogoutAndDispose();
            StopConnecting();
            Snackbar.Add(LocaleHelper.Get("auto_connect_failed"), Severity.Error);
            return;
        }

        var profile = StateHelper.ProfileList.FirstOrDefault(p => p.ProfileId == preferred.ProfileId);
        if (profile is null || profile.InvalidOrUnloadableProfile)
        {
            // An invalid or unloadable profile keeps the saved preference; only a missing profile
            // clears it.
            if (profile is null) ConfigHelper.ClearPreferredProfile();
            StateHelper.LogoutAndDispose();
            StopConnecting();
            Snackbar.Add(LocaleHelper.Get("auto_connect_profile_missing"), Severity.Warning);
            return;
        }

        if (!await SessionHelper.LoginToProfileAsync(profile))
        {
            StateHelper.LogoutAndDispose();
            StopConnecting();
            Snackbar.Add(LocaleHelper.Get("auto_connect_failed"), Severity.Error);
            return;
        }

        // The server page is allowed before navigating to /Profile.
        StateHelper.SetAllowServerPage(true);
        NavigationManager.NavigateTo("/Profile", false, false);
    }

    /// <summary>
    /// The success path never calls this, because navigation leaves the page.
    /// </summary>
    private void StopConnecting()
    {
        _connecting = false;
        StateHasChanged();
    }


    private async Task RunAddTask()
    {
        var dialogReference = await DialogService.ShowAsync<ServerAddDialog>($"ServerAddDialog", ConfigHelper.DialogOptions);
        var result = await dialogReference.Result;
        // A null result or a cancelled dialog adds nothing; only a Server payload is kept.
        if (result?.Canceled == false)
        {
            if (result.Data is Server server)
            {
                _serverList.Add(server);
                ConfigHelper.SetServers(_serverList);
            }
        }
    }

    private async Task ShowLinuxFirstRunDialog()
    {
        // The dialog cannot be dismissed by a backdrop click, by Escape or by a close button; the
        // remaining options are copied from the shared defaults.
        var opts = new DialogOptions
        {
            Position = ConfigHelper.DialogOptions.Position,
            MaxWidth = MaxWidth.Large,
            BackdropClick = false,
            CloseOnEscapeKey = false,
            NoHeader = ConfigHelper.DialogOptions.NoHeader,
            CloseButton = false,
            FullScreen = ConfigHelper.DialogOptions.FullScreen,
            FullWidth = ConfigHelper.DialogOptions.FullWidth,
            BackgroundClass = ConfigHelper.DialogOptions.BackgroundClass
        };

        await DialogService.ShowAsync<LinuxSettingsDialog>($"LinuxSettingsDialog", opts);
    }
}
