/*
 * Asks the user to confirm removal of one profile, showing its username, level and id. On
 * confirmation it sends a remove request to the game server while a spinner with a task text
 * replaces the details. RunDeleteTask drives the work: it sets _requestInProgress, awaits
 * CallServer and, on success, calls Submit, which shows a success message and closes with the
 * profile as the result. CallServer arms a ten-second cancellation token, puts the request to the
 * server and copies the returned profile list into StateHelper. Failures go through AbortOrFail
 * and the cancel button through UserCancelled; both cancel the shared token and cancel the dialog.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using CydeLia.Core.Helpers;
using CydeLia.Core.ALDEREL;
using CydeLia.Core.ALDEREL.Requests;
using CydeLia.Core.ALDEREL.Responses;
using System.Net.Http;
using Color = MudBlazor.Color;

namespace CydeLia.Launcher.Dialogs.Profile;

public class ProfileRemoveDialog : ComponentBase
{
    /// <summary>
    /// Switches the body between the details with buttons and the spinner with _taskText. It is set
    /// by RunDeleteTask and cleared by the success path, AbortOrFail and UserCancelled.
    /// </summary>
    private bool _requestInProgress = false;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<MudDialog>(0);
        __builder.AddComponentParameter(1, "Class", (object)"mud-background-gray border-2 border-solid mud-border-lines-default");
        __builder.AddAttribute(2, "DialogContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) =>
        {
            __builder2.OpenComponent<MudContainer>(3);
            __builder2.AddComponentParameter(4, "Class", "py-4");
            __builder2.AddAttribute(5, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) =>
            {
                // While a request runs, the details and both buttons are left out of the render,
                // so only the spinner and the current task text show.
                if (_requestInProgress)
                {
                    __builder3.OpenComponent<MudContainer>(6);
                    __builder3.AddComponentParameter(7, "Class", "d-flex flex-column align-center gap-4");
                    __builder3.AddAttribute(8, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) =>
                    {
                        __builder4.OpenComponent<MudProgressCircular>(9);
                        __builder4.AddComponentParameter(10, "Color", (object)Color.Primary);
                        __builder4.AddComponentParameter(11, "Indeterminate", (object)true);
                        __builder4.AddComponentParameter(12, "Size", (object)Size.Large);
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(13, "\n                    ");
                        __builder4.OpenComponent<MudText>(14);
                        __builder4.AddAttribute(15, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder5) =>
                        {
                            __builder5.AddContent(16, _taskText);
                        }));
                        __builder4.CloseComponent();
                    }));
                    __builder3.CloseComponent();
                }
                else
                {
                    __builder3.OpenComponent<MudText>(17);
                    __builder3.AddAttribute(18, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) =>
                    {
                        __builder4.AddContent(19, LocaleHelper.Get("profile_remove_text"));
                    }));
                    __builder3.CloseComponent();
                    __builder3.OpenElement(20, "div");
                    __builder3.AddAttribute(21, "class", "mt-3 pa-3 border-2 border-solid mud-border-lines-default rounded dialog-detail-list");
                    __builder3.OpenComponent<MudText>(22);
                    __builder3.AddComponentParameter(23, "Typo", (object)Typo.caption);
                    __builder3.AddAttribute(24, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) =>
                    {
                        __builder4.AddContent(25, LocaleHelper.Get("profile_card_name"));
                    }));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(26, "\n                    ");
                    __builder3.OpenComponent<MudText>(27);
                    __builder3.AddComponentParameter(28, "Typo", (object)Typo.body2);
                    __builder3.AddAttribute(29, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) =>
                    {
                        // Username, level and id come straight from the MiniProfile parameter,
                        // which must be set when the dialog opens.
                        __builder4.AddContent(30, MiniProfile.Username);
                    }));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(31, "\n                    ");
                    __builder3.OpenComponent<MudText>(32);
                    __builder3.AddComponentParameter(33, "Typo", (object)Typo.caption);
                    __builder3.AddAttribute(34, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) =>
                    {
                        __builder4.AddContent(35, LocaleHelper.Get("profile_card_level"));
                    }));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(36, "\n                    ");
                    __builder3.OpenComponent<MudText>(37);
                    __builder3.AddComponentParameter(38, "Typo", (object)Typo.body2);
                    __builder3.AddAttribute(39, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) =>
                    {
                        __builder4.AddContent(40, MiniProfile.CurrentLevel);
                    }));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(41, "\n                    ");
                    __builder3.OpenComponent<MudText>(42);
                    __builder3.AddComponentParameter(43, "Typo", (object)Typo.caption);
                    __builder3.AddAttribute(44, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) =>
                    {
                        __builder4.AddContent(45, LocaleHelper.Get("profile_card_id"));
                    }));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(46, "\n                    ");
                    __builder3.OpenComponent<MudText>(47);
                    __builder3.AddComponentParameter(48, "Typo", (object)Typo.body2);
                    __builder3.AddComponentParameter(49, "Class", "card-mono");
                    __builder3.AddAttribute(50, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) =>
                    {
                        __builder4.AddContent(51, MiniProfile.ProfileId);
                    }));
                    __builder3.CloseComponent();
                    __builder3.CloseElement();
                    __builder3.OpenComponent<MudContainer>(52);
                    __builder3.AddComponentParameter(53, "Class", "mt-3 d-flex justify-end pa-0 gap-2");
                    __builder3.AddAttribute(54, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) =>
                    {
                        __builder4.OpenComponent<MudButton>(55);
                        __builder4.AddComponentParameter(56, "Class", "mud-button-border-copy border-2 border-solid mud-button-inner-text-copy danger-button ml-auto");
                        __builder4.AddComponentParameter(57, "Variant", (object)Variant.Filled);
                        __builder4.AddComponentParameter(58, "Color", (object)Color.Default);
                        // Bound to the async RunDeleteTask; Blazor re-renders after the returned
                        // task completes.
                        __builder4.AddComponentParameter(59, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Func<global::System.Threading.Tasks.Task>(RunDeleteTask)));
                        __builder4.AddAttribute(60, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder5) =>
                        {
                            __builder5.AddContent(61, LocaleHelper.Get("profile_remove_confirm"));
                        }));
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(62, "\n                    ");
                        __builder4.OpenComponent<MudButton>(63);
                        __builder4.AddComponentParameter(64, "Class", "mud-button-border-copy border-2 border-solid mud-button-inner-text-copy");
                        __builder4.AddComponentParameter(65, "Variant", (object)Variant.Filled);
                        __builder4.AddComponentParameter(66, "Color", (object)Color.Default);
                        __builder4.AddComponentParameter(67, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Action(UserCancelled)));
                        __builder4.AddAttribute(68, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder5) =>
                        {
                            __builder5.AddContent(69, LocaleHelper.Get("profile_remove_cancel"));
                        }));
                        __builder4.CloseComponent();
                    }));
                    __builder3.CloseComponent();
                }
            }));
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
    }

    /// <summary>
    /// Body of the remove PUT. Only Username is filled, and that happens in OnInitialized.
    /// </summary>
    private ALDERELLoginRequest Request { get; } = new();

    [Parameter]
    public MiniProfile MiniProfile { get; set; }

    private string _taskText = "";
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; }
    [Inject] private LocaleHelper LocaleHelper { get; set; }
    [Inject] private HttpHelper HttpHelper { get; set; }
    [Inject] private StateHelper StateHelper { get; set; }
    [Inject] private ISnackbar Snackbar { get; set; }
    /// <summary>
    /// Replaced with a fresh ten-second source at the start of each CallServer. Until then, Cancel
    /// calls act on this initial source.
    /// </summary>
    private CancellationTokenSource Token { get; set; } = new();
    /// <summary>
    /// Set only by UserCancelled. AbortOrFail reads it so no error message appears after the user
    /// backed out.
    /// </summary>
    private bool UserCancel { get; set; } = false;

    protected override void OnInitialized()
    {
        // Parameters are assigned before OnInitialized runs, so MiniProfile is available here. A
        // null MiniProfile would throw on this line.
        Request.Username = MiniProfile.Username;
        base.OnInitialized();
    }

    private async Task RunDeleteTask()
    {
        // Set before the await so the spinner branch is chosen on the next render, which
        // CallServer forces with StateHasChanged.
        _requestInProgress = true;
        bool taskResult;

        try
        {
            taskResult = await CallServer(LocaleHelper.Get("profile_remove_task_1"), LocaleHelper.Get("profile_remove_task_fail"));
        }
        catch (TaskCanceledException) when (Token.IsCancellationRequested)
        {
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

        // A false result needs no handling here because CallServer has already called AbortOrFail
        // before returning false.
        if (taskResult)
        {
            Submit();
            _requestInProgress = false;
        }
    }

    private async Task<bool> CallServer(string taskText = "", string failString = "")
    {
        try
        {
            // This source cancels itself ten seconds from now. The catch filters below and in
            // RunDeleteTask test IsCancellationRequested to tell that timeout apart from other
            // failures.
            Token = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            _taskText = taskText;
            // StateHasChanged plus the short delay yield to the renderer, so the spinner and task
            // text appear before the request is awaited.
            StateHasChanged();
            await Task.Delay(20);

            var response = await HttpHelper.GameServerPut<ALDERELRemoveResponse>("/launcher/v2/remove", Request, Token.Token);

            if (response is null)
            {
                AbortOrFail(failString);
                return false;
            }

            // The returned profile list is stored before Response is checked, so StateHelper is
            // updated even when the server reports that the removal failed.
            StateHelper.ProfileList = response.Profiles;

            if (response.Response == false)
            {
                AbortOrFail(failString);
                return false;
            }

            // The source is disposed only on this success path; failure paths call Cancel on it
            // through AbortOrFail instead.
            Token.Dispose();
            return true;
        }
        catch (Exception e) when (e is not TaskCanceledException || !Token.IsCancellationRequested)
        {
            AbortOrFail();
            return false;
        }
    }

    private void Submit()
    {
        Snackbar.Add(LocaleHelper.Get("profile_remove_task_success") + ": " + MiniProfile.Username + "!", Severity.Success);
        // The dialog result carries the removed MiniProfile, so the opener knows which profile was
        // removed.
        MudDialog.Close(DialogResult.Ok(MiniProfile));
    }

    /// <summary>
    /// Shared failure exit. It reports the message unless the user cancelled, then cancels any
    /// in-flight request, cancels the dialog and clears the spinner flag.
    /// </summary>
    private void AbortOrFail(string? message = null)
    {
        // A null message, as from the parameterless calls, becomes the generic failure text.
        message ??= LocaleHelper.Get("profile_remove_task_default");

        if (!UserCancel)
        {
            Snackbar.Add(message, Severity.Error);
        }

        Token.Cancel();
        MudDialog.Cancel();
        _requestInProgress = false;
    }

    /// <summary>
    /// Handler for the cancel button. It marks the cancel as user-driven so AbortOrFail stays
    /// silent, cancels the current token and closes the dialog as cancelled.
    /// </summary>
    private void UserCancelled()
    {
        UserCancel = true;
        _requestInProgress = false;
        Token.Cancel();
        MudDialog.Cancel();
    }
}
