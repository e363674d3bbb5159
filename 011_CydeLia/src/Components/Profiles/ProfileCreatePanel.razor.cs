/*
 * Renders a create-profile form with a username field, an edition select and a Create button, and
 * holds none of the values itself. Username and Edition come in as parameters, and every edit goes
 * back out through UsernameChanged and EditionChanged. The parent therefore owns the state and
 * must store each new value and render this panel again for the field to keep it. The button
 * forwards clicks to OnCreate and is disabled while IsBusy is true, so a parent that sets IsBusy
 * during its create work blocks repeat clicks.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using System.Collections.Generic;

namespace CydeLia.Server.Web.Components.Profiles
{
    /// <summary>
    ///     Presents the local profile create form as a section in the profile control page.
    /// </summary>
    public class ProfileCreatePanel : ComponentBase
    {
        private const string BearSide = "Bear";
        private const string UsecSide = "Usec";

        [Parameter]
        public string Username { get; set; } = string.Empty;

        [Parameter]
        public EventCallback<string> UsernameChanged { get; set; }

        [Parameter]
        public string Edition { get; set; } = string.Empty;

        [Parameter]
        public EventCallback<string> EditionChanged { get; set; }

        /// <summary>
        /// Only disables the button; the text field and the select stay editable while busy.
        /// </summary>
        [Parameter]
        public bool IsBusy { get; set; }

        [Parameter]
        public EventCallback OnCreate { get; set; }

        /// <summary>
        /// Each string becomes one select item that serves as both its value and its label. The
        /// empty default gives a select with no choices, and duplicate strings give duplicate
        /// items.
        /// </summary>
        [Parameter]
        public IReadOnlyList<string> Editions { get; set; } = [];

        /// <inheritdoc cref="ComponentBase.BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder)" />
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<global::MudBlazor.MudStack>(0);
            __builder.AddComponentParameter(1, nameof(global::MudBlazor.MudStack.Spacing), 3);
            __builder.AddAttribute(2, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
                __builder2.OpenComponent<global::MudBlazor.MudText>(3);
                __builder2.AddComponentParameter(4, nameof(global::MudBlazor.MudText.Typo), global::MudBlazor.Typo.h6);
                __builder2.AddAttribute(5, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) => {
                    __builder3.AddContent(6, "Create profile");
                }
                ));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(7, "\n\n    ");
                __builder2.OpenComponent<global::MudBlazor.MudTextField<string>>(8);
                __builder2.AddComponentParameter(9, nameof(global::MudBlazor.MudTextField<string>.Label), "Username");
                __builder2.AddComponentParameter(10, nameof(global::MudBlazor.MudTextField<string>.Variant), global::MudBlazor.Variant.Outlined);
                // Immediate makes the field raise ValueChanged on each input rather than when it
                // loses focus, so the parent sees every keystroke.
                __builder2.AddComponentParameter(11, nameof(global::MudBlazor.MudTextField<string>.Immediate), true);
                __builder2.AddComponentParameter(12, nameof(global::MudBlazor.MudTextField<string>.Value), Username);
                // Wraps the parent's callback with this component as the receiver, so the parent's
                // handler runs on each change. If the parent supplies no UsernameChanged, invoking
                // the empty callback does nothing and nothing stores the typed value.
                __builder2.AddComponentParameter(13, nameof(global::MudBlazor.MudTextField<string>.ValueChanged), global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, UsernameChanged));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(14, "\n\n    ");
                __builder2.OpenComponent<global::MudBlazor.MudSelect<string>>(15);
                __builder2.AddComponentParameter(16, nameof(global::MudBlazor.MudSelect<string>.Label), "Edition");
                __builder2.AddComponentParameter(17, nameof(global::MudBlazor.MudSelect<string>.Variant), global::MudBlazor.Variant.Outlined);
                __builder2.AddComponentParameter(18, nameof(global::MudBlazor.MudSelect<string>.Value), Edition);
                __builder2.AddComponentParameter(19, nameof(global::MudBlazor.MudSelect<string>.ValueChanged), global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, EditionChanged));
                __builder2.AddAttribute(20, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) => {
                    // The loop reuses sequence numbers 21 to 24 for every item, which is the
                    // normal pattern inside loops. With no key set, items are matched to the
                    // previous render by position, so reordering Editions updates the existing
                    // items in place.
                    foreach (var edition in Editions)
                    {
                        __builder3.OpenComponent<global::MudBlazor.MudSelectItem<string>>(21);
                        __builder3.AddComponentParameter(22, nameof(global::MudBlazor.MudSelectItem<string>.Value), edition);
                        __builder3.AddAttribute(23, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) => {
                            __builder4.AddContent(24, edition);
                        }
                        ));
                        __builder3.CloseComponent();
                    }
                }
                ));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(25, "\n\n    ");
                __builder2.OpenComponent<global::MudBlazor.MudButton>(26);
                __builder2.AddComponentParameter(27, nameof(global::MudBlazor.MudButton.Variant), global::MudBlazor.Variant.Filled);
                __builder2.AddComponentParameter(28, nameof(global::MudBlazor.MudButton.Color), global::MudBlazor.Color.Warning);
                __builder2.AddComponentParameter(29, nameof(global::MudBlazor.MudButton.Class), (object)("profiles-primary-button"));
                __builder2.AddComponentParameter(30, nameof(global::MudBlazor.MudButton.StartIcon), (object)("<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M15 12c2.21 0 4-1.79 4-4s-1.79-4-4-4-4 1.79-4 4 1.79 4 4 4zm-9-2V7H4v3H1v2h3v3h2v-3h3v-2H6zm9 4c-2.67 0-8 1.34-8 4v2h16v-2c0-2.66-5.33-4-8-4z\"/>"));
                // Re-evaluated on each render, so the button enables again only after the parent
                // clears IsBusy and this panel renders again.
                __builder2.AddComponentParameter(31, nameof(global::MudBlazor.MudButton.Disabled), IsBusy);
                // The click's MouseEventArgs is dropped, because OnCreate takes no argument and
                // the typed wrapper simply invokes it.
                __builder2.AddComponentParameter(32, nameof(global::MudBlazor.MudButton.OnClick), global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, OnCreate));
                __builder2.AddAttribute(33, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) => {
                    __builder3.AddMarkupContent(34, "\n        Create\n    ");
                }
                ));
                __builder2.CloseComponent();
            }
            ));
            __builder.CloseComponent();
        }
    }
}
