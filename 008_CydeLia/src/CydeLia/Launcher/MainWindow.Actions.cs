/*
 * Carries out the window's server and profile actions. Each method shows a dialog through
 * ShowDialogAsync and stops when the result is null or false. It then either rewrites the server
 * list through _config or calls _session, shows a toast with the outcome, and navigates to the
 * next page. The connect, profile login, create and remove paths run their session call behind a
 * ProgressDialog that is closed in a finally block. Connect and profile login also route that
 * dialog's Cancelled event into a CancellationTokenSource. Report, ConnectStepText and
 * ConnectFailureText turn result values into localized strings.
 */
using System.Linq;
using System.Threading;
using CydeLia.Core.Configuration;
using CydeLia.Core.Helpers;
using CydeLia.Core.ALDEREL;
using CydeLia.Launcher.Controls;
using CydeLia.Launcher.Views.Dialogs;
using Microsoft.Extensions.DependencyInjection;

namespace CydeLia.Launcher;

public partial class MainWindow
{
    private async Task AddServerAsync()
    {
        // Passing null, where EditServerAsync passes the server being edited, opens the same form
        // for a new entry.
        var dialog = new ServerFormDialog(null);
        (string name, string ipAddress)? formed = await ShowDialogAsync(dialog, dialog.Result);

        // A null result ends the action before the config is read or written.
        if (formed is not { } request)
        {
            return;
        }

        // The whole list is read, extended and written back with SetServers, so the stored list is
        // replaced rather than appended to.
        List<Server> servers = _config.GetServers();
        // The new ServerId is the current UTC time in whole seconds, formatted as a decimal
        // string.
        servers.Add(new Server
        {
            Name = request.name,
            IpAddress = request.ipAddress,
            ServerId = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString()
        });
        _config.SetServers(servers);

        ToastHost.Show(_locale.Get("server_add_success"), ToastSeverity.Success);
        ShowHome();
    }

    private async Task EditServerAsync(Server server)
    {
        // The live session is dropped before the form opens when the edited server is the selected
        // one; this happens even if the form is then cancelled.
        if (_state.SelectedServer?.ServerId == server.ServerId)
        {
            _state.LogoutAndDispose();
        }

        var dialog = new ServerFormDialog(server);
        (string name, string ipAddress)? formed = await ShowDialogAsync(dialog, dialog.Result);

        if (formed is not { } request)
        {
            return;
        }

        List<Server> servers = _config.GetServers();
        // The entry is found by ServerId in the freshly read list; if none matches, the list is
        // saved back unchanged and the success toast still shows.
        Server? edited = servers.FirstOrDefault(s => s.ServerId == server.ServerId);
        if (edited is not null)
        {
            edited.Name = request.name;
            edited.IpAddress = request.ipAddress;
        }

        _config.SetServers(servers);

        ToastHost.Show(_locale.Get("server_edit_success"), ToastSeverity.Success);
        ShowHome();
    }

    private async Task RemoveServerAsync(Server server)
    {
        RemoveDialog dialog = ServerRemoval(server);
        // Nothing is removed unless the confirmation dialog returns true; logout happens only
        // after that, unlike the edit path.
        if (!await ShowDialogAsync(dialog, dialog.Result))
        {
            return;
        }

        if (_state.SelectedServer?.ServerId == server.ServerId)
        {
            _state.LogoutAndDispose();
        }

        // Every entry with a matching ServerId is dropped, not just the first.
        _config.SetServers(_config.GetServers().Where(s => s.ServerId != server.ServerId).ToList());
        ToastHost.Show(_locale.Get("server_remove_submit"), ToastSeverity.Normal);
        ShowHome();
    }

    private async Task ConnectAsync(Server server)
    {
        // Any previously selected server is logged out before a new connect starts.
        if (_state.SelectedServer is not null)
        {
            _state.LogoutAndDispose();
        }

        using var cancel = new CancellationTokenSource();

        var dialog = new ProgressDialog();
        // Cancelling the dialog cancels the token, which makes the guard delay throw into the
        // catch below, or is seen by the session call.
        dialog.Cancelled += cancel.Cancel;
        ShowDialog(dialog);

        try
        {
            // Brief guard so a fast connect doesn't flash the dialog up and back down.
            await Task.Delay(DialogFlashGuard, cancel.Token);

            // Progress<T> captures the synchronization context when it is constructed, so step
            // updates are posted back to that context before they set the dialog text.
            var progress = new Progress<ConnectStep>(step => dialog.Step = ConnectStepText(step));
            ConnectResult result = await _session.ConnectToServerAsync(server, progress, cancel.Token);

            // On failure the session state is cleared, and the error toast is suppressed when the
            // failure came from the user cancelling.
            if (!result.Success)
            {
                _state.LogoutAndDispose();
                if (!cancel.IsCancellationRequested)
                {
                    ToastHost.Show(ConnectFailureText(result), ToastSeverity.Error);
                }

                return;
            }

            // The server is recorded and the server page enabled only after a successful connect,
            // and before the profiles page is built.
            _state.SetSelectedServer(server);
            _state.SetAllowServerPage(true);

            ToastHost.Show(_locale.Get("server_login_task_success"), ToastSeverity.Success);
            ShowProfiles();
        }
        catch (OperationCanceledException)
        {
            _state.LogoutAndDispose();
        }
        finally
        {
            // Runs on every exit path, including the early return and the cancel catch; the token
            // source is disposed after this.
            CloseDialog();
        }
    }

    private async Task LoginAsync(MiniProfile profile)
    {
        using var cancel = new CancellationTokenSource();

        var dialog = new ProgressDialog { Step = _locale.Get("profile_login_task_1") };
        dialog.Cancelled += cancel.Cancel;
        ShowDialog(dialog);

        try
        {
            // Brief guard so a fast login doesn't flash the dialog up and back down.
            await Task.Delay(DialogFlashGuard, cancel.Token);

            // A false result and a cancel are told apart by IsCancellationRequested, so a
            // cancelled login shows no error toast.
            if (!await _session.LoginToProfileAsync(profile, cancel.Token))
            {
                if (!cancel.IsCancellationRequested)
                {
                    ToastHost.Show(_locale.Get("profile_login_task_fail"), ToastSeverity.Error);
                }

                return;
            }

            // The toast text is the success string, a space, the username and an exclamation mark.
            ToastHost.Show(_locale.Get("profile_login_task_success") + " " + profile.Username + "!", ToastSeverity.Success);
            _state.SetSelectedProfile(profile);
            ShowProfile();
        }
        catch (OperationCanceledException)
        {
            // user cancelled
        }
        finally
        {
            CloseDialog();
        }
    }

    private async Task LoginWithUsernameAsync()
    {
        var dialog = new LoginDialog();
        string? username = await ShowDialogAsync(dialog, dialog.Result);

        if (username is null)
        {
            return;
        }

        // This progress dialog has no Cancelled hookup, so the guard delay and the lookup below
        // run to completion.
        var progress = new ProgressDialog { Step = _locale.Get("profile_login_task_1") };
        ShowDialog(progress);

        await Task.Delay(DialogFlashGuard);
        MiniProfile? found = await _session.LoginWithDetailsAsync(username);

        // The dialog is closed before the result is checked, so it is gone for both the failure
        // and success toasts.
        CloseDialog();

        if (found is null)
        {
            ToastHost.Show(_locale.Get("profile_login_task_fail"), ToastSeverity.Error);
            return;
        }

        ToastHost.Show(_locale.Get("profile_login_task_success") + " " + found.Username + "!", ToastSeverity.Success);
        _state.SetSelectedProfile(found);
        // ShowServerPage picks the page from state: home with no server, otherwise the profile
        // page now that a profile is set.
        ShowServerPage();
    }

    private async Task CreateProfileAsync()
    {
        var dialog = new CreateProfileDialog();
        (string edition, string username)? request = await ShowDialogAsync(dialog, dialog.Result);

        if (request is not { } names)
        {
            return;
        }

        // The dialog stays up for the whole create request and is closed even if the request
        // throws.
        ProfileRequestResult result = await RunWithProgressAsync(
            _locale.Get("profile_add_task_1"),
            () => _session.CreateProfileAsync(names.username, names.edition));

        // The success text is built up front, while the reject and failure texts are passed as
        // keys and only looked up for the branch that is taken.
        Report(result, _locale.Get("profile_add_task_success") + ": " + names.username + "!", "profile_add_task_fail", "profile_add_task_default");
        ShowProfiles();
    }

    private async Task RemoveProfileAsync(MiniProfile profile)
    {
        RemoveDialog dialog = ProfileRemoval(profile);
        if (!await ShowDialogAsync(dialog, dialog.Result))
        {
            return;
        }

        ProfileRequestResult result = await RunWithProgressAsync(
            _locale.Get("profile_remove_task_1"),
            () => _session.RemoveProfileAsync(profile.Username));

        Report(result, _locale.Get("profile_remove_task_success") + ": " + profile.Username + "!", "profile_remove_task_fail", "profile_remove_task_default");
        ShowProfiles();
    }

    /// <summary>
    /// Builds the confirmation dialog from localized labels and one row per server field; only the
    /// last row's third value is true.
    /// </summary>
    private RemoveDialog ServerRemoval(Server server) => new(
        _locale.Get("server_remove_text"),
        _locale.Get("server_remove_confirm"),
        _locale.Get("server_remove_cancel"),
        new[]
        {
            (_locale.Get("server_add_name"), server.Name, false),
            (_locale.Get("server_add_address"), server.IpAddress, true)
        });

    /// <summary>
    /// Same layout as ServerRemoval, with three profile rows where only the ID row carries true.
    /// </summary>
    private RemoveDialog ProfileRemoval(MiniProfile profile) => new(
        _locale.Get("profile_remove_text"),
        _locale.Get("profile_remove_confirm"),
        _locale.Get("profile_remove_cancel"),
        new[]
        {
            (_locale.Get("profile_card_name"), profile.Username, false),
            (_locale.Get("profile_card_level"), profile.CurrentLevel.ToString(), false),
            (_locale.Get("profile_card_id"), profile.ProfileId, true)
        });

    /// <summary>
    /// Takes no cancellation token; the request's exception, if any, reaches the caller after
    /// finally has closed the dialog.
    /// </summary>
    private async Task<ProfileRequestResult> RunWithProgressAsync(string step, Func<Task<ProfileRequestResult>> request)
    {
        ShowDialog(new ProgressDialog { Step = step });

        try
        {
            return await request();
        }
        finally
        {
            CloseDialog();
        }
    }

    /// <summary>
    /// Any result other than Success or Rejected takes the default branch and shows failedKey's
    /// text.
    /// </summary>
    private void Report(ProfileRequestResult result, string success, string rejectedKey, string failedKey)
    {
        switch (result)
        {
            case ProfileRequestResult.Success:
                ToastHost.Show(success, ToastSeverity.Success);
                return;
            case ProfileRequestResult.Rejected:
                ToastHost.Show(_locale.Get(rejectedKey), ToastSeverity.Error);
                return;
            default:
                ToastHost.Show(_locale.Get(failedKey), ToastSeverity.Error);
                return;
        }
    }

    private void Disconnect()
    {
        // Clears the selected server and disables the server page; Show then refreshes the rail
        // through RefreshShell.
        _state.SetSelectedServer(null);
        _state.SetAllowServerPage(false);
        ShowHome();
    }

    /// <summary>
    /// A step outside the four listed cases yields an empty string, which blanks the progress text.
    /// </summary>
    private string ConnectStepText(ConnectStep step) => step switch
    {
        ConnectStep.Connecting => _locale.Get("server_login_task_1"),
        ConnectStep.Verifying => _locale.Get("server_login_task_2"),
        ConnectStep.LoadingInfo => _locale.Get("server_login_task_3"),
        ConnectStep.FetchingProfiles => _locale.Get("server_login_task_4"),
        _ => string.Empty
    };

    /// <summary>
    /// A timeout takes precedence over the failed step; a failure at Connecting, or at any unlisted
    /// step, uses the default message.
    /// </summary>
    private string ConnectFailureText(ConnectResult result)
    {
        if (result.TimedOut)
        {
            return _locale.Get("request_timed_out");
        }

        return result.FailedStep switch
        {
            ConnectStep.Verifying => _locale.Get("server_login_task_fail_1"),
            ConnectStep.LoadingInfo => _locale.Get("server_login_task_fail_2"),
            ConnectStep.FetchingProfiles => _locale.Get("server_login_task_fail_3"),
            _ => _locale.Get("server_login_default")
        };
    }
}
