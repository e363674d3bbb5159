/*
 * Shows a warning confirmation before a profile wipe: a red heading with the profile's username in
 * bold, an explanation, four localized warning items, and confirm and cancel buttons. The dialog
 * does no wiping itself. Confirm closes it with a true result and Cancel closes it as cancelled,
 * so the code that opened it decides what to do from that result. MiniProfile is read only for its
 * Username, which is rendered as text content.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using CydeLia.Core.Helpers;
using CydeLia.Core.ALDEREL;
using Color = MudBlazor.Color;

namespace CydeLia.Launcher.Dialogs.Profile;

public class ProfileWipeDialog : ComponentBase
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<MudDialog>(0);
        // The wipe-dialog class is added on top of the same background and border classes the
        // other dialogs here use.
        __builder.AddComponentParameter(1, "Class", (object)"wipe-dialog mud-background-gray border-2 border-solid mud-border-lines-default");
        __builder.AddAttribute(2, "DialogContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) =>
        {
            __builder2.OpenElement(3, "div");
            __builder2.AddAttribute(4, "class", "d-flex flex-column gap-3");
            __builder2.OpenComponent<MudText>(5);
            __builder2.AddComponentParameter(6, "Typo", (object)Typo.h6);
            __builder2.AddComponentParameter(7, "Color", (object)Color.Error);
            __builder2.AddAttribute(8, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) =>
            {
                // The heading reads as the localized text, a space, the bold username and a
                // question mark. The username is added as content, so Blazor encodes it instead of
                // treating it as markup.
                __builder3.AddContent(9, LocaleHelper.Get("profile_wipe_confirm_heading"));
                __builder3.AddContent(10, " ");
                __builder3.OpenElement(11, "b");
                __builder3.AddContent(12, MiniProfile.Username);
                __builder3.CloseElement();
                __builder3.AddContent(13, "?");
            }));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(14, "\n\n            ");
            __builder2.OpenComponent<MudText>(15);
            __builder2.AddAttribute(16, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) =>
            {
                __builder3.AddContent(17, LocaleHelper.Get("profile_wipe_confirm_text"));
            }));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(18, "\n\n            ");
            __builder2.OpenElement(19, "div");
            __builder2.OpenComponent<MudText>(20);
            __builder2.AddComponentParameter(21, "Class", "mb-1");
            __builder2.AddAttribute(22, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) =>
            {
                __builder3.AddContent(23, LocaleHelper.Get("profile_wipe_warning"));
            }));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(24, "\n                ");
            // The four warning lines use fixed keys numbered 1 to 4. A fifth needs another li here
            // with its own new sequence numbers.
            __builder2.OpenElement(25, "ul");
            __builder2.AddAttribute(26, "class", "wipe-warning-list");
            __builder2.OpenElement(27, "li");
            __builder2.AddContent(28, LocaleHelper.Get("profile_wipe_warning_1"));
            __builder2.CloseElement();
            __builder2.AddMarkupContent(29, "\n                    ");
            __builder2.OpenElement(30, "li");
            __builder2.AddContent(31, LocaleHelper.Get("profile_wipe_warning_2"));
            __builder2.CloseElement();
            __builder2.AddMarkupContent(32, "\n                    ");
            __builder2.OpenElement(33, "li");
            __builder2.AddContent(34, LocaleHelper.Get("profile_wipe_warning_3"));
            __builder2.CloseElement();
            __builder2.AddMarkupContent(35, "\n                    ");
            __builder2.OpenElement(36, "li");
            __builder2.AddContent(37, LocaleHelper.Get("profile_wipe_warning_4"));
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(38, "\n\n            ");
            __builder2.OpenElement(39, "div");
            __builder2.AddAttribute(40, "class", "mt-2 d-flex justify-end gap-2");
            __builder2.OpenComponent<MudButton>(41);
            __builder2.AddComponentParameter(42, "Class", "mud-button-border-copy border-2 border-solid mud-button-inner-text-copy danger-button");
            __builder2.AddComponentParameter(43, "Variant", (object)Variant.Filled);
            __builder2.AddComponentParameter(44, "Color", (object)Color.Default);
            // Confirm comes first and carries the danger styling. Both buttons bind synchronous
            // handlers that only close the dialog.
            __builder2.AddComponentParameter(45, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Action(Confirm)));
            __builder2.AddAttribute(46, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) =>
            {
                __builder3.AddContent(47, LocaleHelper.Get("profile_wipe_confirm_button"));
            }));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(48, "\n                ");
            __builder2.OpenComponent<MudButton>(49);
            __builder2.AddComponentParameter(50, "Class", "mud-button-border-copy border-2 border-solid mud-button-inner-text-copy");
            __builder2.AddComponentParameter(51, "Variant", (object)Variant.Filled);
            __builder2.AddComponentParameter(52, "Color", (object)Color.Default);
            __builder2.AddComponentParameter(53, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Action(Cancel)));
            __builder2.AddAttribute(54, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) =>
            {
                __builder3.AddContent(55, LocaleHelper.Get("profile_wipe_cancel_button"));
            }));
            __builder2.CloseComponent();
            __builder2.CloseElement();
            __builder2.CloseElement();
        }));
        __builder.CloseComponent();
    }

    /// <summary>
    /// Must be supplied when the dialog is opened, because the heading reads its Username on every
    /// render.
    /// </summary>
    [Parameter]
    public MiniProfile MiniProfile { get; set; }

    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; }
    [Inject] private LocaleHelper LocaleHelper { get; set; }

    /// <summary>
    /// Ok(true) is the only success signal. No profile data is returned, unlike the remove dialog,
    /// which returns the MiniProfile.
    /// </summary>
    private void Confirm()
    {
        MudDialog.Close(DialogResult.Ok(true));
    }

    /// <summary>
    /// Closes with a canceled result, so the opener can tell it apart from Ok(true).
    /// </summary>
    private void Cancel()
    {
        MudDialog.Cancel();
    }
}
