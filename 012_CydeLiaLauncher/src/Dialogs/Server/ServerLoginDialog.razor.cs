using Microsoft.AspNetCore.Components;
using MudBlazor;
using CydeLia.Core.ALDEREL;
using CydeLia.Core.Helpers;

namespace CydeLia.Launcher.Dialogs.Server;

/// <summary>
/// Connects to a saved server as soon as it opens, showing each step. It closes with Ok once the
/// server is selected and its profiles are loaded; a failure or the cancel button cancels it.
/// </summary>
public partial class ServerLoginDialog : ComponentBase
{
    [Parameter] public Core.Configuration.Server Server { get; set; }

    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; }

    [Inject] private LocaleHelper LocaleHelper { get; set; }
    [Inject] private SessionHelper SessionHelper { get; set; }
    [Inject] private ISnackbar Snackbar { get; set; }

    private readonly CancellationTokenSource _token = new();
    private bool _userCancel;
    private string _taskText = "";

    protected override async Task OnInitializedAsync()
    {
        var progress = new Progress<ConnectStep>(step =>
        {
            _taskText = StepText(step);
            InvokeAsync(StateHasChanged);
        });

        // Lets the dialog render before the connect starts, so a fast connect doesn't flash it.
        await Task.Delay(250);

        var result = await SessionHelper.ConnectToServerAsync(Server, progress, _token.Token);

        if (result.Success)
        {
            Snackbar.Add(LocaleHelper.Get("server_login_task_success"), Severity.Success);
            MudDialog.Close(DialogResult.Ok(true));
            return;
        }

        // A cancel the user chose is no failure to report.
        if (!_userCancel)
        {
            Snackbar.Add(FailureText(result), Severity.Error);
            MudDialog.Cancel();
        }
    }

    private string StepText(ConnectStep step) => step switch
    {
        ConnectStep.Connecting => LocaleHelper.Get("server_login_task_1"),
        ConnectStep.Verifying => LocaleHelper.Get("server_login_task_2"),
        ConnectStep.LoadingInfo => LocaleHelper.Get("server_login_task_3"),
        ConnectStep.FetchingProfiles => LocaleHelper.Get("server_login_task_4"),
        _ => ""
    };

    private string FailureText(ConnectResult result)
    {
        if (result.TimedOut)
        {
            return LocaleHelper.Get("request_timed_out");
        }

        return result.FailedStep switch
        {
            ConnectStep.Verifying => LocaleHelper.Get("server_login_task_fail_1"),
            ConnectStep.LoadingInfo => LocaleHelper.Get("server_login_task_fail_2"),
            ConnectStep.FetchingProfiles => LocaleHelper.Get("server_login_task_fail_3"),
            _ => LocaleHelper.Get("server_login_default")
        };
    }

    private void UserCancelled()
    {
        _userCancel = true;
        _token.Cancel();
        MudDialog.Cancel();
    }
}
