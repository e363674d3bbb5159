/*
 * Shows a MudBlazor dialog where the user enters a name and an address for a new server, then
 * returns the filled Server object to whoever opened the dialog. Each keystroke writes into the
 * private _server and re-renders the dialog, which updates CanSubmit and the icon color. Submit
 * can be reached from the confirm button or from Enter in either field. It stamps an id, tidies
 * the address and closes with _server as the result; Cancel closes without data.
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
    public class ServerAddDialog : ComponentBase
    {
        /// <summary>
        /// Supplied by the MudBlazor dialog host; Submit and Cancel go through it, and it is the
        /// only way this component ends itself.
        /// </summary>
        [CascadingParameter]
        IMudDialogInstance MudDialog { get; set; } = null!;

        [Inject]
        LocaleHelper LocaleHelper { get; set; } = null!;

        [Inject]
        ISnackbar Snackbar { get; set; } = null!;

        /// <summary>
        /// Starts empty and is the single object the fields edit and the dialog returns; each
        /// dialog instance gets its own, so values do not carry over between openings.
        /// </summary>
        Core.Configuration.Server _server = new();

        /// <summary>
        /// Gates both submit paths: the button is disabled while this is false, and SubmitOnEnter
        /// checks it, so Submit never runs with a null, empty or whitespace-only name or address,
        /// which keeps the Replace call in Submit off a null string.
        /// </summary>
        bool CanSubmit =>
            !string.IsNullOrWhiteSpace(_server.Name) &&
            !string.IsNullOrWhiteSpace(_server.IpAddress);

        string ServerIconStyle =>
            $"color: {ModPageVisual.GetColor($"{_server.Name}|{_server.IpAddress}")};";

        /// <summary>
        /// Sequence numbers are written by hand and must stay fixed per call site and rise through
        /// the method, nested fragments included, because Blazor matches renders by them when
        /// diffing.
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
                content.AddComponentParameter(15, "ChildContent", (RenderFragment)(text => text.AddContent(16, LocaleHelper.Get("server_add_title"))));
                content.CloseComponent();
                content.CloseElement();

                content.OpenComponent<MudText>(17);
                content.AddComponentParameter(18, "ChildContent", (RenderFragment)(text => text.AddContent(19, LocaleHelper.Get("server_add_text"))));
                content.CloseComponent();

                content.OpenComponent<MudForm>(20);
                // The form gets _server as its model, while each field is bound separately through
                // Value and ValueChanged below.
                content.AddComponentParameter(21, "Model", _server);
                content.AddComponentParameter(22, "Class", "gap-3");
                content.AddComponentParameter(23, "ChildContent", (RenderFragment)(form =>
                {
                    form.OpenComponent<MudTextField<string>>(24);
                    // Immediate pushes every keystroke through ValueChanged instead of waiting for
                    // blur, so the confirm button enables while typing.
                    form.AddComponentParameter(25, "Immediate", true);
                    form.AddComponentParameter(26, "Label", LocaleHelper.Get("server_add_name"));
                    form.AddComponentParameter(27, "HelperText", LocaleHelper.Get("server_add_name_help"));
                    form.AddComponentParameter(28, "HelperTextOnFocus", true);
                    form.AddComponentParameter(29, "Required", true);
                    form.AddComponentParameter(30, "RequiredError", LocaleHelper.Get("server_edit_required_name"));
                    form.AddComponentParameter(31, "Variant", Variant.Outlined);
                    form.AddComponentParameter(32, "Margin", Margin.Dense);
                    form.AddComponentParameter(33, "OnKeyDown", EventCallback.Factory.Create<KeyboardEventArgs>(this, SubmitOnEnter));
                    form.AddComponentParameter(34, "Value", _server.Name);
                    // A callback created with this as receiver re-renders this component after the
                    // write, which refreshes CanSubmit and ServerIconStyle.
                    form.AddComponentParameter(35, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _server.Name = value));
                    form.CloseComponent();

                    form.OpenComponent<MudTextField<string>>(36);
                    form.AddComponentParameter(37, "Immediate", true);
                    form.AddComponentParameter(38, "Label", LocaleHelper.Get("server_add_address"));
                    form.AddComponentParameter(39, "HelperText", LocaleHelper.Get("server_add_address_help"));
                    form.AddComponentParameter(40, "HelperTextOnFocus", true);
                    form.AddComponentParameter(41, "Placeholder", "127.0.0.1:6969");
                    form.AddComponentParameter(42, "Required", true);
                    form.AddComponentParameter(43, "RequiredError", LocaleHelper.Get("server_add_required"));
                    form.AddComponentParameter(44, "Variant", Variant.Outlined);
                    form.AddComponentParameter(45, "Margin", Margin.Dense);
                    form.AddComponentParameter(46, "OnKeyDown", EventCallback.Factory.Create<KeyboardEventArgs>(this, SubmitOnEnter));
                    form.AddComponentParameter(47, "Value", _server.IpAddress);
                    form.AddComponentParameter(48, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _server.IpAddress = value));
                    form.CloseComponent();
                }));
                content.CloseComponent();

                content.OpenElement(49, "div");
                content.AddAttribute(50, "class", "mt-2 d-flex justify-end gap-2");
                content.OpenComponent<MudButton>(51);
                content.AddComponentParameter(52, "Class", "mud-button-border-copy border-2 border-solid mud-button-inner-text-copy");
                content.AddComponentParameter(53, "Variant", Variant.Filled);
                content.AddComponentParameter(54, "Color", Color.Primary);
                // Read at render time; since every field change re-renders, the button enables
                // once both fields hold non-whitespace text.
                content.AddComponentParameter(55, "Disabled", !CanSubmit);
                content.AddComponentParameter(56, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Submit));
                content.AddComponentParameter(57, "ChildContent", (RenderFragment)(text => text.AddContent(58, LocaleHelper.Get("server_add_confirm"))));
                content.CloseComponent();
                content.OpenComponent<MudButton>(59);
                content.AddComponentParameter(60, "Class", "mud-button-border-copy border-2 border-solid mud-button-inner-text-copy");
                content.AddComponentParameter(61, "Variant", Variant.Filled);
                content.AddComponentParameter(62, "Color", Color.Default);
                content.AddComponentParameter(63, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
                content.AddComponentParameter(64, "ChildContent", (RenderFragment)(text => text.AddContent(65, LocaleHelper.Get("server_add_cancel"))));
                content.CloseComponent();
                content.CloseElement();

                content.CloseElement();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Ignores every key but Enter, and also ignores Enter while a field is blank, matching the
        /// disabled button.
        /// </summary>
        void SubmitOnEnter(KeyboardEventArgs args)
        {
            if (args.Key == "Enter" && CanSubmit)
            {
                Submit();
            }
        }

        void Submit()
        {
            // The id is the current UTC time as whole Unix seconds in decimal text, so its
            // resolution is one second.
            _server.ServerId = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
            _server.IpAddress = _server.IpAddress.Replace("https://", "");
            _server.IpAddress = _server.IpAddress.Trim();
            Snackbar.Add(LocaleHelper.Get("server_add_success"), Severity.Success);
            // The success snackbar is shown before closing; the Ok result carries the same _server
            // instance the fields edited.
            MudDialog.Close(DialogResult.Ok(_server));
        }

        /// <summary>
        /// Closes with a cancelled result; _server is dropped and nothing is returned.
        /// </summary>
        void Cancel() => MudDialog.Cancel();
    }
}
