/*
 * A Blazor dialog that logs a profile in, with its UI built by hand through RenderTreeBuilder.
 * When a MiniProfile is passed in, initialization copies its username and starts the login at
 * once. Otherwise it shows a required username field and a confirm button. RunLoginTask switches
 * the view to a spinner and calls SessionHelper; on success it closes the dialog with the profile
 * as result, and on failure it shows an error and cancels. One CancellationTokenSource is shared
 * by the login calls and both cancel paths, so closing the dialog also cancels a pending request.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using CydeLia.Core.Helpers;
using CydeLia.Core.ALDEREL;
using CydeLia.Core.ALDEREL.Requests;

namespace CydeLia.Launcher.Dialogs.Profile;

public class ProfileLoginDialog : ComponentBase
{
    /// <summary>
    /// SVG inner markup passed as the confirm button's StartIcon.
    /// </summary>
    private const string LoginIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M11,7L9.6,8.4l2.6,2.6H2v2h10.2l-2.6,2.6L11,17l5-5L11,7z M20,19h-8v2h8c1.1,0,2-0.9,2-2V5c0-1.1-0.9-2-2-2h-8v2h8V19z\"/></g>";

    /// <summary>
    /// Set by the caller to log in automatically. LoginWithDetails also assigns it on success, and
    /// Submit returns it as the dialog result.
    /// </summary>
    [Parameter] public MiniProfile? MiniProfile { get; set; }
    /// <summary>
    /// Submit, AbortOrFail and UserCancelled call this directly, so the component has to be opened
    /// through MudBlazor's dialog service, which cascades it.
    /// </summary>
    [CascadingParameter] IMudDialogInstance? MudDialog { get; set; }

    [Inject] private LocaleHelper LocaleHelper { get; set; }
    [Inject] private SessionHelper SessionHelper { get; set; }
    [Inject] private ISnackbar Snackbar { get; set; }

    /// <summary>
    /// Text shown under the spinner while a request runs.
    /// </summary>
    private string _taskText = "";
    /// <summary>
    /// Set only by the cancel button, so AbortOrFail can skip its error snackbar after the user
    /// backs out.
    /// </summary>
    private bool UserCancel { get; set; } = false;

    private bool _formValid;
    /// <summary>
    /// Chooses between spinner and form on each render, and hides the confirm button while true.
    /// </summary>
    private bool _requestInProgress;

    private ALDERELLoginRequest Request { get; } = new();
    /// <summary>
    /// Shared by both login calls; cancelling it from either cancel path reaches whichever request
    /// is pending.
    /// </summary>
    private CancellationTokenSource Token { get; } = new();

    /// <summary>
    /// Sequence numbers must stay fixed per position for diffing; the progress branch uses 6–16,
    /// the form 17–31 and the buttons 32–51, so the two alternating branches never share numbers.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddComponentParameter(1, "Class", "mud-background-gray border-2 border-solid mud-border-lines-default");
        builder.AddAttribute(2, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudContainer>(3);
            content.AddComponentParameter(4, "Class", "py-4");
            content.AddAttribute(5, "ChildContent", (RenderFragment)(container =>
            {
                if (_requestInProgress)
                {
                    RenderProgress(container);
                }
                else
                {
                    RenderForm(container);
                }

                // Buttons render after either branch, so cancel stays reachable during a request.
                RenderButtons(container);
            }));
            content.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderProgress(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudContainer>(6);
        builder.AddComponentParameter(7, "Class", "d-flex flex-column align-center gap-4");
        builder.AddAttribute(8, "ChildContent", (RenderFragment)(progress =>
        {
            progress.OpenComponent<MudProgressCircular>(9);
            progress.AddComponentParameter(10, "Color", Color.Primary);
            progress.AddComponentParameter(11, "Indeterminate", true);
            progress.AddComponentParameter(12, "Size", Size.Large);
            progress.CloseComponent();

            progress.OpenComponent<MudText>(14);
            progress.AddAttribute(15, "ChildContent", (RenderFragment)(text => text.AddContent(16, _taskText)));
            progress.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderForm(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudForm>(17);
        builder.AddComponentParameter(18, "Model", Request);
        builder.AddComponentParameter(19, "Class", "gap-2 mt-3");
        // _formValid mirrors the form's validity through IsValidChanged.
        builder.AddComponentParameter(20, "IsValid", _formValid);
        builder.AddComponentParameter(21, "IsValidChanged", EventCallback.Factory.Create<bool>(this, value => _formValid = value));
        builder.AddAttribute(22, "ChildContent", (RenderFragment)(form =>
        {
            form.OpenComponent<MudTextField<string>>(23);
            form.AddComponentParameter(24, "Required", true);
            form.AddComponentParameter(25, "Label", LocaleHelper.Get("profile_login_username"));
            form.AddComponentParameter(26, "Variant", Variant.Outlined);
            form.AddComponentParameter(27, "Margin", Margin.Dense);
            form.AddComponentParameter(28, "ReadOnly", false);
            form.AddComponentParameter(29, "Immediate", true);
            form.AddComponentParameter(30, "Value", Request.Username);
            // With Immediate set, each keystroke writes straight into Request.Username, which
            // RunLoginTask reads.
            form.AddComponentParameter(31, "ValueChanged", EventCallback.Factory.Create<string>(this, value => Request.Username = value));
            form.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderButtons(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudContainer>(32);
        builder.AddComponentParameter(33, "Class", "mt-3 d-flex justify-end pa-0 gap-2");
        builder.AddAttribute(34, "ChildContent", (RenderFragment)(buttons =>
        {
            // Confirm appears only on the manual path and only while idle; an auto-login dialog
            // offers nothing but cancel.
            if (MiniProfile == null && !_requestInProgress)
            {
                buttons.OpenComponent<MudButton>(35);
                buttons.AddComponentParameter(36, "Class", "mud-button-border-copy border-2 border-solid mud-button-inner-text-copy ml-auto");
                buttons.AddComponentParameter(37, "StartIcon", LoginIcon);
                buttons.AddComponentParameter(38, "IconColor", Color.Success);
                buttons.AddComponentParameter(39, "Variant", Variant.Filled);
                buttons.AddComponentParameter(40, "Color", Color.Dark);
                buttons.AddComponentParameter(41, "Size", Size.Medium);
                buttons.AddComponentParameter(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RunLoginTask));
                buttons.AddAttribute(43, "ChildContent", (RenderFragment)(text => text.AddContent(44, LocaleHelper.Get("profile_login_confirm"))));
                buttons.CloseComponent();
            }

            buttons.OpenComponent<MudButton>(45);
            buttons.AddComponentParameter(46, "Class", "mud-button-border-copy border-2 border-solid mud-button-inner-text-copy");
            buttons.AddComponentParameter(47, "Variant", Variant.Filled);
            buttons.AddComponentParameter(48, "Color", Color.Dark);
            buttons.AddComponentParameter(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, UserCancelled));
            buttons.AddAttribute(50, "ChildContent", (RenderFragment)(text => text.AddContent(51, LocaleHelper.Get("profile_login_cancel"))));
            buttons.CloseComponent();
        }));
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        await base.OnInitializedAsync();
        // Without a profile, nothing runs until the user submits the form.
        if (MiniProfile == null)
        {
            return;
        }
        
        Request.Username = MiniProfile.Username;

        await RunLoginTask();
    }

    private async Task RunLoginTask()
    {
        // On the manual path a blank or whitespace username returns without touching state, so the
        // form stays as it is.
        if (MiniProfile == null && string.IsNullOrWhiteSpace(Request.Username))
        {
            return;
        }

        _requestInProgress = true;
        _taskText = LocaleHelper.Get("profile_login_task_1");
        // Forces a render so the spinner and task text show before the login awaits.
        StateHasChanged();

        await Task.Delay(250);

        // A known profile logs in directly; otherwise the typed username is used and may yield a
        // profile.
        var success = MiniProfile != null ? await SessionHelper.LoginToProfileAsync(MiniProfile, Token.Token) : await LoginWithDetails();

        if (success)
        {
            Submit();
            _requestInProgress = false;
        }
        else
        {
            // Any false result, including one after cancellation, ends the dialog as cancelled.
            AbortOrFail(LocaleHelper.Get("profile_login_task_fail"));
        }
    }

    /// <summary>
    /// A null profile from SessionHelper counts as failure. On success the profile is stored so
    /// Submit can show its username and return it.
    /// </summary>
    private async Task<bool> LoginWithDetails()
    {
        var profile = await SessionHelper.LoginWithDetailsAsync(Request.Username, Token.Token);
        if (profile == null)
        {
            return false;
        }
        
        MiniProfile = profile;
        return true;
    }

    private void Submit()
    {
        // For example, a success text of "Welcome" and a username of "ann" produce "Welcome ann!".
        Snackbar.Add(LocaleHelper.Get("profile_login_task_success") + " " + MiniProfile?.Username + "!", Severity.Success);
        MudDialog.Close(DialogResult.Ok(MiniProfile));
    }

    private void AbortOrFail(string? message = null)
    {
        // RunLoginTask always passes a message, so this fallback only applies to callers that pass
        // none.
        message ??= LocaleHelper.Get("profile_login_task_default");
        if (!UserCancel)
            Snackbar.Add(message, Severity.Error);
        // Cancels any work still tied to the token before the dialog closes.
        Token.Cancel();
        MudDialog.Cancel();
        _requestInProgress = false;
    }

    private void UserCancelled()
    {
        // Set before cancelling, so if the pending login then returns false, AbortOrFail shows no
        // error for a cancellation the user asked for.
        UserCancel = true;
        _requestInProgress = false;
        Token.Cancel();
        MudDialog.Cancel();
    }
}
