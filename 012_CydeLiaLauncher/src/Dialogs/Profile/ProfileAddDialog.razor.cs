/*
 * Sends the trimmed username and the chosen edition to SessionHelper.CreateProfileAsync and turns
 * the outcome into a snackbar. It then either closes the dialog with the username or cancels it.
 * The edition starts as the first key of StateHelper.ProfileTypes.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using CydeLia.Core.ALDEREL;
using CydeLia.Core.Helpers;

namespace CydeLia.Launcher.Dialogs.Profile;

/// <summary>
/// Creates a profile on the selected server with a username and one of the server's editions. It
/// closes with Ok once the server made it (StateHelper.ProfileList then holds it), else it cancels.
/// </summary>
public partial class ProfileAddDialog : ComponentBase
{
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; }

    [Inject] private LocaleHelper LocaleHelper { get; set; }
    [Inject] private SessionHelper SessionHelper { get; set; }
    [Inject] private StateHelper StateHelper { get; set; }
    [Inject] private ISnackbar Snackbar { get; set; }

    private string _username = "";
    private string _edition = "";
    private bool _requestInProgress;

    /// <summary>
    /// A whitespace-only username such as "  " makes this false.
    /// </summary>
    private bool CanSubmit => !string.IsNullOrWhiteSpace(_username) && !string.IsNullOrWhiteSpace(_edition);

    protected override void OnInitialized()
    {
        // With no profile types, the edition stays "" and CanSubmit stays false.
        _edition = StateHelper.ProfileTypes.Keys.FirstOrDefault() ?? "";
        base.OnInitialized();
    }

    private async Task Submit()
    {
        // Trimmed once, so the request, the snackbar and the dialog result all use the same name:
        // " bob " becomes "bob".
        string username = _username.Trim();
        _requestInProgress = true;

        switch (await SessionHelper.CreateProfileAsync(username, _edition))
        {
            case ProfileRequestResult.Success:
                Snackbar.Add(LocaleHelper.Get("profile_add_task_success") + ": " + username + "!", Severity.Success);
                MudDialog.Close(DialogResult.Ok(username));
                return;
            case ProfileRequestResult.Rejected:
                Snackbar.Add(LocaleHelper.Get("profile_add_task_fail"), Severity.Error);
                break;
            default:
                Snackbar.Add(LocaleHelper.Get("profile_add_task_default"), Severity.Error);
                break;
        }

        // Rejected and every other non-success result break out of the switch to here, so any
        // failure cancels.
        MudDialog.Cancel();
    }

    private void Cancel() => MudDialog.Cancel();
}
