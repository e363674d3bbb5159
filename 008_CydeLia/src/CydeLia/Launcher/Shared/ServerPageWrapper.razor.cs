using Microsoft.AspNetCore.Components;
using CydeLia.Core.Helpers;

namespace CydeLia.Launcher.Shared;

[Route("/ServerPageWrapper/{LocaleChange}")]
public partial class ServerPageWrapper : ComponentBase
{
    /// <summary>
    /// Injected by Blazor before OnInitialized runs, so both services are usable in the routing
    /// checks below.
    /// </summary>
    [Inject] private StateHelper StateHelper { get; set; }
    [Inject] private NavigationManager NavigationManager { get; set; }

    /// <summary>
    /// Shouldn't be able to fail, unless the programmer did something truly odd. Tells us which page to load.
    /// </summary>
    [Parameter]
    public string LocaleChange { get; set; } = "";

    // ---------------------------------------------------
    // Startup
    // ---------------------------------------------------
    protected override void OnInitialized()
    {
        //Are we a locale change? If so return to settings
        if (LocaleChange == "true")
        {
            // Only the exact string "true" counts as a locale change; any other segment falls
            // through to the server and profile checks.
            NavigationManager.NavigateTo("/Settings");
            return;
        }

        //If server is null force server selection, shouldnt be able to happen unless the programmer did something REALLY unexpected
        if (StateHelper.SelectedServer is null)
        {
            // Returns here so the profile checks never run without a chosen server.
            NavigationManager.NavigateTo("/");
            return;
        }

        //if profile IS null go to profile selection, otherwise go directly to the profile
        if (StateHelper.SelectedProfile is null)
        {
            // Profile is only checked once a server is known.
            NavigationManager.NavigateTo("/Profiles");
        }
        else
        {
            NavigationManager.NavigateTo("/Profile");
        }
    }
}
