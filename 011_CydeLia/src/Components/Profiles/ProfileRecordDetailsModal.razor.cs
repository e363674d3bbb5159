/*
 * Shows a profile's details in a dialog overlay only while Open is true, and passes every other
 * parameter straight through to the nested ProfileRecordDetails component. The parent owns Open
 * and closes the dialog in response to OnClose. Clicking the backdrop raises OnClose, while clicks
 * inside the dialog box are kept from reaching the backdrop.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using CydeLia.Server.Web.Models.Profiles;

namespace CydeLia.Server.Web.Components.Profiles;

public class ProfileRecordDetailsModal : ComponentBase
{
    [Parameter]
    public ProfileDetails? Details { get; set; }

    [Parameter]
    public bool Open { get; set; }

    [Parameter]
    public bool IsBusy { get; set; }

    [Parameter]
    public EventCallback<ProfileEditModel> OnSaveEdit { get; set; }

    [Parameter]
    public EventCallback<ProfilePrestigeGrantRequest> OnGrantPrestige { get; set; }

    [Parameter]
    public EventCallback OnClose { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // When Open is false nothing is rendered, so the nested details component is removed and
        // starts fresh the next time the dialog opens.
        if (Open)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "profiles-details-modal-backdrop");
            __builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));

            __builder.OpenElement(3, "div");
            __builder.AddAttribute(4, "class", "profiles-details-modal");
            __builder.AddAttribute(5, "role", "dialog");
            __builder.AddAttribute(6, "aria-modal", "true");
            // Without stopping propagation, any click inside the dialog would bubble up to the
            // backdrop handler and close the dialog.
            __builder.AddEventStopPropagationAttribute(7, "onclick", true);

            __builder.OpenComponent<ProfileRecordDetails>(8);
            __builder.AddComponentParameter(9, "Details", Details);
            __builder.AddComponentParameter(10, "IsBusy", IsBusy);
            __builder.AddComponentParameter(11, "OnSaveEdit", OnSaveEdit);
            __builder.AddComponentParameter(12, "OnGrantPrestige", OnGrantPrestige);
            __builder.AddComponentParameter(13, "OnClose", OnClose);
            __builder.CloseComponent();

            __builder.CloseElement();
            __builder.CloseElement();
        }
    }
}
