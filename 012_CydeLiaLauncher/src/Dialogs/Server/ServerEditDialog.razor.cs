/*
 * Shows a MudBlazor dialog for changing the name and address of an existing server passed in by
 * the caller. The text fields write straight into that Server object on each keystroke, and every
 * write re-renders the dialog, updating CanSubmit and the icon color. Submit, reached from the
 * confirm button or from Enter in either field, tidies the address. It then shows a success
 * snackbar and closes with the same object as the result; Cancel closes without data.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using CydeLia.Core.Configuration;
using CydeLia.Core.Helpers;
using CydeLia.Launcher.Helpers;

namespace CydeLia.Launcher.Dialogs.Server
{
    public class ServerEditDialog : ComponentBase
    {
        /// <summary>
        /// The caller's own object, edited in place: its Name and IpAddress already hold the typed
        /// text by the time Close or Cancel runs.
        /// </summary>
        [Parameter]
        public Core.Configuration.Server Server { get; set; }

        /// <summary>
        /// Supplied by the MudBlazor dialog host; Submit and Cancel end the dialog through it.
        /// </summary>
        [CascadingParameter]
        IMudDialogInstance MudDialog { get; set; } = null!;

        [Inject]
        LocaleHelper LocaleHelper { get; set; } = null!;

        [Inject]
        ISnackbar Snackbar { get; set; } = null!;

        /// <summary>
        /// Both the confirm button and Enter require a non-blank name and address, so Submit never
        /// sees a null or empty IpAddress.
        /// </summary>
        bool CanSubmit =>
            !string.IsNullOrWhiteSpace(Server.Name) &&
            !string.IsNullOrWhiteSpace(Server.IpAddress);

        string ServerIconStyle =>
            $"color: {ModPageVisual.GetColor($"{Server.Name}|{Server.IpAddress}")};";

        /// <summary>
        /// Same tree shape as the add dialog with edit text keys; the hand-written sequence numbers
        /// must stay constant per call site for Blazor's diffing.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudBlazor.MudDialog>(0);
            builder.AddComponentParameter(1, "Class", "form-dialog mud-background-gray border-2 border-solid mud-border-lines-default");
            builder.AddComponentParameter(2, "DialogContent", (RenderFragment)(content =>
            {
                content.OpenElement(3, "div");
                content.AddAttribute(4, "class", "d-flex flex-column gap-3");

                content.OpenElement(5, "div");
                content.AddAttribute(6, "class", "d-flex align-center gap-3");
                content.OpenElement(7, "div");
                content.AddAttribute(8, "class", "dialog-header-icon");
                content.AddAttribute(9, "style", ServerIconStyle);
                content.OpenComponent<MudIcon>(10);
                content.AddComponentParameter(11, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 13H4c-.55 0-1 .45-1 1v6c0 .55.45 1 1 1h16c.55 0 1-.45 1-1v-6c0-.55-.45-1-1-1zM7 19c-1.1 0-2-.9-2-2s.9-2 2-2 2 .9 2 2-.9 2-2 2zM20 3H4c-.55 0-1 .45-1 1v6c0 .55.45 1 1 1h16c.55 0 1-.45 1-1V4c0-.55-.45-1-1-1zM7 9c-1.1 0-2-.9-2-2s.9-2 2-2 2 .9 2 2-.9 2-2 2z\"/>");
                content.AddComponentParameter(12, "Color", Color.Inherit);
                content.CloseComponent();
                content.CloseElement();
                content.OpenComponent<MudText>(13);
                content.AddComponentParameter(14, "Typo", Typo.h6);
                content.AddComponentParameter(15, "ChildContent", (RenderFragment)(text => text.AddContent(16, LocaleHelper.Get("server_edit_title"))));
                content.CloseComponent();
                content.CloseElement();

                content.OpenComponent<MudText>(17);
                content.AddComponentParameter(18, "ChildContent", (RenderFragment)(text => text.AddContent(19, LocaleHelper.Get("server_edit_text"))));
                content.CloseComponent();

                content.OpenComponent<MudForm>(20);
                // The model is the passed-in Server, so validation and bindings act on the
                // caller's object rather than a copy made here.
                content.AddComponentParameter(21, "Model", Server);
                content.AddComponentParameter(22, "Class", "gap-3");
                content.AddComponentParameter(23, "ChildContent", (RenderFragment)(form =>
                {
                    form.OpenComponent<MudTextField<string>>(24);
                    // Immediate sends each keystroke to ValueChanged, so CanSubmit and the icon
                    // update while typing rather than on blur.
                    form.AddComponentParameter(25, "Immediate", true);
                    form.AddComponentParameter(26, "Label", LocaleHelper.Get("server_edit_name"));
                    // Helper texts use the add dialog's keys, while labels and error messages use
                    // edit keys.
                    form.AddComponentParameter(27, "HelperText", LocaleHelper.Get("server_add_name_help"));
                    form.AddComponentParameter(28, "HelperTextOnFocus", true);
                    form.AddComponentParameter(29, "Required", true);
                    form.AddComponentParameter(30, "RequiredError", LocaleHelper.Get("server_edit_required_name"));
                    form.AddComponentParameter(31, "Variant", Variant.Outlined);
                    form.AddComponentParameter(32, "Margin", Margin.Dense);
                    form.AddComponentParameter(33, "OnKeyDown", EventCallback.Factory.Create<KeyboardEventArgs>(this, SubmitOnEnter));
                    form.AddComponentParameter(34, "Value", Server.Name);
                    // Writes into the shared Server; the this receiver makes the component
                    // re-render, refreshing the button state and icon color.
                    form.AddComponentParameter(35, "ValueChanged", EventCallback.Factory.Create<string>(this, value => Server.Name = value));
                    form.CloseComponent();

                    form.OpenComponent<MudTextField<string>>(36);
                    form.AddComponentParameter(37, "Immediate", true);
                    form.AddComponentParameter(38, "Label", LocaleHelper.Get("server_edit_address"));
                    form.AddComponentParameter(39, "HelperText", LocaleHelper.Get("server_add_address_help"));
                    form.AddComponentParameter(40, "HelperTextOnFocus", true);
                    form.AddComponentParameter(41, "Placeholder", "127.0.0.1:6969");
                    form.AddComponentParameter(42, "Required", true);
                    form.AddComponentParameter(43, "RequiredError", LocaleHelper.Get("server_edit_required"));
                    form.AddComponentParameter(44, "Variant", Variant.Outlined);
                    form.AddComponentParameter(45, "Margin", Margin.Dense);
                    form.AddComponentParameter(46, "OnKeyDown", EventCallback.Factory.Create<KeyboardEventArgs>(this, SubmitOnEnter));
                    form.AddComponentParameter(47, "Value", Server.IpAddress);
                    form.AddComponentParameter(48, "ValueChanged", EventCallback.Factory.Create<string>(this, value => Server.IpAddress = value));
                    form.CloseComponent();
                }));
                content.CloseComponent();

                content.OpenElement(49, "div");
                content.AddAttribute(50, "class", "mt-2 d-flex justify-end gap-2");
                content.OpenComponent<MudButton>(51);
                content.AddComponentParameter(52, "Class", "mud-button-border-copy border-2 border-solid mud-button-inner-text-copy");
                content.AddComponentParameter(53, "Variant", Variant.Filled);
                content.AddComponentParameter(54, "Color", Color.Primary);
                // Evaluated on each render, so clearing either field disables the button
                // immediately.
                content.AddComponentParameter(55, "Disabled", !CanSubmit);
                content.AddComponentParameter(56, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Submit));
                content.AddComponentParameter(57, "ChildContent", (RenderFragment)(text => text.AddContent(58, LocaleHelper.Get("server_edit_confirm"))));
                content.CloseComponent();
                content.OpenComponent<MudButton>(59);
                content.AddComponentParameter(60, "Class", "mud-button-border-copy border-2 border-solid mud-button-inner-text-copy");
                content.AddComponentParameter(61, "Variant", Variant.Filled);
                content.AddComponentParameter(62, "Color", Color.Default);
                content.AddComponentParameter(63, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
                content.AddComponentParameter(64, "ChildContent", (RenderFragment)(text => text.AddContent(65, LocaleHelper.Get("server_edit_cancel"))));
                content.CloseComponent();
                content.CloseElement();

                content.CloseElement();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Only Enter with both fields filled submits; every other key passes through untouched.
        /// </summary>
        void SubmitOnEnter(KeyboardEventArgs args)
        {
            if (args.Key == "Enter" && CanSubmit)
            {
                Submit();
            }
        }

        /// <summary>
        /// Leaves ServerId unchanged, so the edited server keeps its identity; only the address is
        /// normalised here.
        /// </summary>
        void Submit()
        {
            Server.IpAddress = Server.IpAddress.Replace("https://", "");
            Server.IpAddress = Server.IpAddress.Trim();
            Snackbar.Add(LocaleHelper.Get("server_edit_success"), Severity.Success);
            // Returns the instance it was given, now holding the edits and the normalised address.
            MudDialog.Close(DialogResult.Ok(Server));
        }

        /// <summary>
        /// Ends with a cancelled result; text already written into Server by the fields stays as
        /// typed, since nothing here restores earlier values.
        /// </summary>
        void Cancel() => MudDialog.Cancel();
    }
}
