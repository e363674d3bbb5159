/*
 * Removes one profile on the game server from a dialog. OnInitialized copies the MiniProfile
 * username into the request. RunDeleteTask sends it through CallServer with a ten-second timeout,
 * and on success Submit shows a snackbar and closes the dialog with the profile. Failures,
 * timeouts and user cancels go through AbortOrFail or UserCancelled, which both cancel the shared
 * token source and the dialog.
 */
using System.Net.Http;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using CydeLia.Core.Helpers;
using CydeLia.Core.ALDEREL;
using CydeLia.Core.ALDEREL.Requests;
using CydeLia.Core.ALDEREL.Responses;

namespace CydeLia.Launcher.Dialogs.Profile;

public partial class ProfileRemoveDialog
{
    private ALDERELLoginRequest Request { get; } = new();

    [Inject] private LocaleHelper LocaleHelper { get; set; }

    [Inject] private HttpHelper HttpHelper { get; set; }

    [Inject] private StateHelper StateHelper { get; set; }

    [Inject] private ISnackbar Snackbar { get; set; }

    [Parameter] public MiniProfile MiniProfile { get; set; }

    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; }

    private bool _requestInProgress;

    /// <summary>
    /// Replaced on each CallServer call, so both cancel paths act on the token passed to the
    /// current PUT.
    /// </summary>
    private CancellationTokenSource Token { get; set; } = new();

    private bool UserCancel { get; set; }

    private string _taskText = "";

    protected override void OnInitialized()
    {
        Request.Username = MiniProfile.Username;

        base.OnInitialized();
    }

    private async Task RunDeleteTask()
    {
        _requestInProgress = true;

        bool result;

        try
        {
            result = await CallServer(LocaleHelper.Get("profile_remove_task_1"),
                LocaleHelper.Get("profile_remove_task_fail"));
        }
        catch (TaskCanceledException) when (Token.IsCancellationRequested)
        {
            // Reached when the token was cancelled, either by the ten-second limit or by
            // UserCancelled.
            AbortOrFail(LocaleHelper.Get("request_timed_out"));
            return;
        }
        catch (HttpRequestException)
        {
            AbortOrFail();
            return;
        }
        catch (Exception)
        {
            AbortOrFail();
            return;
        }

        // On false, CallServer has already called AbortOrFail, so nothing is left to do.
        if (result)
        {
            Submit();
            _requestInProgress = false;
        }
    }

    private async Task<bool> CallServer(string? taskText = "", string? failString = "")
    {
        try
        {
            Token = new CancellationTokenSource(TimeSpan.FromSeconds(10));

            _taskText = taskText;
            StateHasChanged();

            // A short pause so the re-render showing _taskText can happen before the request
            // starts.
            await Task.Delay(20);

            var p = await HttpHelper.GameServerPut<ALDERELRemoveResponse>(
                "/launcher/v2/remove",
                Request,
                Token.Token
            );

            if (p == null)
            {
                AbortOrFail(failString);
                return false;
            }

            // Stored before Response is checked, so the profile list follows the server even when
            // removal fails.
            StateHelper.ProfileList = p.Profiles;

            if (!p.Response)
            {
                AbortOrFail(failString);
                return false;
            }

            Token.Dispose();
            return true;
        }
        catch (Exception e) when (e is not TaskCanceledException || !Token.IsCancellationRequested)
        {
            // Cancelled-token exceptions skip this filter and reach RunDeleteTask as a timeout;
            // anything else fails here with the default message.
            AbortOrFail();
            return false;
        }
    }

    private void Submit()
    {
        Snackbar.Add(LocaleHelper.Get("profile_remove_task_success") + ": " + MiniProfile.Username + "!",
            Severity.Success);
        MudDialog.Close(DialogResult.Ok(MiniProfile));
    }

    private void AbortOrFail(string? message = null)
    {
        message ??= LocaleHelper.Get("profile_remove_task_default");

        // Set by UserCancelled, so a cancel-triggered exception closes the dialog without an error
        // snackbar.
        if (!UserCancel)
        {
            Snackbar.Add(message, Severity.Error);
        }

        Token.Cancel();
        MudDialog.Cancel();
        _requestInProgress = false;
    }

    private void UserCancelled()
    {
        UserCancel = true;
        _requestInProgress = false;
        Token.Cancel();
        MudDialog.Cancel();
    }
}
