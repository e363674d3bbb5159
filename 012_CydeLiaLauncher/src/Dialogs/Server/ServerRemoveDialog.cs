/*
 * Shows a confirmation dialog for removing a saved server. It lists the server's name and address,
 * then reports the user's choice back to whoever opened the dialog. The opener passes the server
 * in through the Server parameter, and the surrounding MudBlazor dialog supplies the dialog
 * instance as a cascading value. The render tree wires the confirm button to Submit and the cancel
 * button to Cancel. The component does not remove the server itself; it only closes with an Ok or
 * canceled result.
 */
namespace CydeLia.Launcher.Dialogs.Server;

using Core.Configuration;
using Core.Helpers;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

public class ServerRemoveDialog : ComponentBase
{
    /// <summary>
    /// Must be set before the first render, because the render tree reads Name and IpAddress with
    /// no null check.
    /// </summary>
    [Parameter]
    public Core.Configuration.Server Server { get; set; }

    /// <summary>
    /// Supplied by the enclosing MudBlazor dialog; both Submit and Cancel call through it, so the
    /// component only works when opened as a dialog.
    /// </summary>
    [CascadingParameter]
    private IMudDialogInstance MudDialog { get; set; }

    /// <summary>
    /// Shows a localized notice first, then closes with DialogResult.Ok(true). The opener receives
    /// a result that is not canceled and whose data is true.
    /// </summary>
    private void Submit()
    {
        Snackbar.Add(LocaleHelper.Get("server_remove_submit"), Severity.Normal);
        MudDialog.Close(DialogResult.Ok(true));
    }

    /// <summary>
    /// Closes with a canceled result, so the opener sees Canceled set rather than data.
    /// </summary>
    private void Cancel() => MudDialog.Cancel();

    /// <summary>
    /// Looks up every visible string, including the snackbar text, by key.
    /// </summary>
    [Inject]
    private LocaleHelper LocaleHelper { get; set; }

    [Inject]
    private ISnackbar Snackbar { get; set; }

    /// <summary>
    /// Builds the markup in code: MudDialog's DialogContent holds a padded container with the
    /// prompt, a bordered detail list and a right-aligned button row. The integer arguments are
    /// sequence numbers Blazor uses to match elements between renders, so each must stay unique and
    /// unchanged within this method.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddComponentParameter(1, "Class", "mud-background-gray border-2 border-solid mud-border-lines-default");
        builder.AddAttribute(2, "DialogContent", (RenderFragment)(builder2 =>
        {
            builder2.OpenComponent<MudContainer>(3);
            builder2.AddComponentParameter(4, "Class", "py-4");
            builder2.AddAttribute(5, "ChildContent", (RenderFragment)(builder3 =>
            {
                builder3.OpenComponent<MudText>(6);
                builder3.AddAttribute(7, "ChildContent", (RenderFragment)(builder4 =>
                {
                    builder4.AddContent(8, LocaleHelper.Get("server_remove_text"));
                }));
                builder3.CloseComponent();
                builder3.AddMarkupContent(9, "\n\n            ");
                builder3.OpenElement(10, "div");
                builder3.AddAttribute(11, "class", "mt-3 pa-3 border-2 border-solid mud-border-lines-default rounded dialog-detail-list");
                builder3.OpenComponent<MudText>(12);
                builder3.AddComponentParameter(13, "Typo", Typo.button);
                builder3.AddAttribute(14, "ChildContent", (RenderFragment)(builder4 =>
                {
                    builder4.AddContent(15, LocaleHelper.Get("server_add_name"));
                }));
                builder3.CloseComponent();
                builder3.AddMarkupContent(16, "\n                ");
                builder3.OpenComponent<MudText>(17);
                builder3.AddComponentParameter(18, "Typo", Typo.body2);
                builder3.AddAttribute(19, "ChildContent", (RenderFragment)(builder4 =>
                {
                    // Added as plain content, so Blazor encodes the name as text and never as
                    // markup.
                    builder4.AddContent(20, Server.Name);
                }));
                builder3.CloseComponent();
                builder3.AddMarkupContent(21, "\n                ");
                builder3.OpenComponent<MudText>(22);
                builder3.AddComponentParameter(23, "Typo", Typo.button);
                builder3.AddAttribute(24, "ChildContent", (RenderFragment)(builder4 =>
                {
                    builder4.AddContent(25, LocaleHelper.Get("server_add_address"));
                }));
                builder3.CloseComponent();
                builder3.AddMarkupContent(26, "\n                ");
                builder3.OpenComponent<MudText>(27);
                builder3.AddComponentParameter(28, "Typo", Typo.body2);
                // Only the address gets the card-mono class, which sets it apart from the name
                // above it.
                builder3.AddComponentParameter(29, "Class", "card-mono");
                builder3.AddAttribute(30, "ChildContent", (RenderFragment)(builder4 =>
                {
                    builder4.AddContent(31, Server.IpAddress);
                }));
                builder3.CloseComponent();
                builder3.CloseElement();
                builder3.AddMarkupContent(32, "\n\n            ");
                builder3.OpenComponent<MudContainer>(33);
                builder3.AddComponentParameter(34, "Class", "mt-3 d-flex justify-end pa-0 gap-2");
                builder3.AddAttribute(35, "ChildContent", (RenderFragment)(builder4 =>
                {
                    builder4.OpenComponent<MudButton>(36);
                    // The danger-button class marks this as the destructive action, and ml-auto
                    // pushes it to the right in the flex row.
                    builder4.AddComponentParameter(37, "Class", "mud-button-border-copy border-2 border-solid mud-button-inner-text-copy danger-button ml-auto");
                    builder4.AddComponentParameter(38, "Variant", Variant.Filled);
                    builder4.AddComponentParameter(39, "Color", Color.Default);
                    // Passing this as the receiver makes Blazor re-render this component after
                    // Submit runs.
                    builder4.AddComponentParameter(40, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Submit));
                    builder4.AddAttribute(41, "ChildContent", (RenderFragment)(builder5 =>
                    {
                        builder5.AddContent(42, LocaleHelper.Get("server_remove_confirm"));
                    }));
                    builder4.CloseComponent();
                    builder4.AddMarkupContent(43, "\n                ");
                    builder4.OpenComponent<MudButton>(44);
                    builder4.AddComponentParameter(45, "Class", "mud-button-border-copy border-2 border-solid mud-button-inner-text-copy");
                    builder4.AddComponentParameter(46, "Variant", Variant.Filled);
                    builder4.AddComponentParameter(47, "Color", Color.Default);
                    builder4.AddComponentParameter(48, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
                    builder4.AddAttribute(49, "ChildContent", (RenderFragment)(builder5 =>
                    {
                        builder5.AddContent(50, LocaleHelper.Get("server_remove_cancel"));
                    }));
                    builder4.CloseComponent();
                }));
                builder3.CloseComponent();
            }));
            builder2.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
