using Microsoft.AspNetCore.Components;
using MudBlazor;
using CydeLia.Core.Helpers;
using CydeLia.Launcher.Dialogs.Profile;

namespace CydeLia.Launcher.Pages;

/// <summary>
/// The profiles of the selected server: pick one to log in and open it, create one, log in by
/// username, remove one, or disconnect back to the server list.
/// </summary>
[Route("/Profiles")]
public partial class Profiles : ComponentBase
{
    private const string ButtonClass = "mud-button-border-copy border-2 border-solid mud-button-inner-text-copy";

    [Inject] private StateHelper StateHelper { get; set; }
    [Inject] private LocaleHelper LocaleHelper { get; set; }
    [Inject] private ConfigHelper ConfigHelper { get; set; }
    [Inject] private IDialogService DialogService { get; set; }
    [Inject] private NavigationManager NavigationManager { get; set; }

    protected override void OnInitialized()
    {
        // Without a server there are no profiles to show.
        if (StateHelper.SelectedServer is null)
        {
            NavigationManager.NavigateTo("/");
        }

        base.OnInitialized();
    }

    private void Disconnect()
    {
        StateHelper.LogoutAndDispose();
        NavigationManager.NavigateTo("/");
    }

    private async Task RunCreateTask()
    {
        var dialog = await DialogService.ShowAsync<ProfileAddDialog>("ProfileAddDialog", ConfigHelper.DialogOptions);
        await dialog.Result;
        StateHasChanged();
    }

    private async Task RunLoginTask()
    {
        var dialog = await DialogService.ShowAsync<ProfileLoginDialog>("ProfileLoginDialog", ConfigHelper.DialogOptions);
        var result = await dialog.Result;

        if (result?.Canceled == false)
        {
            NavigationManager.NavigateTo("/Profile");
        }
    }
}
