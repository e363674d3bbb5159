using Microsoft.AspNetCore.Components;
using MudBlazor;
using CydeLia.Core.ALDEREL;
using CydeLia.Core.Helpers;
using CydeLia.Launcher.Dialogs.Profile;
using CydeLia.Launcher.Helpers;

namespace CydeLia.Launcher.Components.Profiles;

/// <summary>
/// A profile of the selected server. On the profile list a click logs in to it and opens its page,
/// and its delete button removes it; on the profile page (HideDeleteButton) it only shows it.
/// </summary>
public partial class ProfileCardComponent : ComponentBase
{
    [Inject] private LocaleHelper LocaleHelper { get; set; }
    [Inject] private ConfigHelper ConfigHelper { get; set; }
    [Inject] private IDialogService DialogService { get; set; }
    [Inject] private NavigationManager NavigationManager { get; set; }

    [Parameter] public MiniProfile MiniProfile { get; set; }

    [Parameter] public bool HideDeleteButton { get; set; }

    /// <summary>Raised after the server removed the profile; StateHelper.ProfileList holds the new list.</summary>
    [Parameter] public EventCallback<MiniProfile> ProfileRemoved { get; set; }

    /// <summary>A profile the server can't load can't be logged in to.</summary>
    private bool Interactive => !HideDeleteButton && !MiniProfile.InvalidOrUnloadableProfile;

    private string CardClass => "pa-4 d-flex flex-column flex-none gap-2 mud-background-gray border-2 border-solid mud-border-lines-default card-container"
                                + (Interactive ? " cursor-pointer card-interactive" : "");

    private string ProfileIconStyle => $"color: {ModPageVisual.GetColor(MiniProfile.Username)};";

    private async Task RunLoginTask()
    {
        if (!Interactive)
        {
            return;
        }

        var parameters = new DialogParameters { { "MiniProfile", MiniProfile } };
        var dialog = await DialogService.ShowAsync<ProfileLoginDialog>("ProfileLoginDialog", parameters, ConfigHelper.DialogOptions);
        var result = await dialog.Result;

        if (result?.Canceled == false)
        {
            NavigationManager.NavigateTo("/Profile");
        }
    }

    private async Task RunDeleteTask()
    {
        var parameters = new DialogParameters { { "MiniProfile", MiniProfile } };
        var dialog = await DialogService.ShowAsync<ProfileRemoveDialog>("ProfileRemoveDialog", parameters, ConfigHelper.DialogOptions);
        var result = await dialog.Result;

        if (result?.Canceled == false)
        {
            await ProfileRemoved.InvokeAsync(MiniProfile);
        }
    }
}
