/*
 * Shows a record's details in a modal dialog only while Open is true, handing Row and both
 * callbacks straight to a DatabaseRecordDetails child. A click on the backdrop raises OnClose,
 * while clicks inside the dialog are stopped from bubbling up to it. Open is never changed here,
 * so the parent must set it to false in its OnClose handler for the dialog to disappear.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using CydeLia.Server.Web.Models.Database;

namespace CydeLia.Server.Web.Components.Database;

public class DatabaseRecordDetailsModal : ComponentBase
{
    [Parameter] public DatabaseRow? Row { get; set; }
    [Parameter] public bool Open { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }
    [Parameter] public EventCallback<DatabaseRow> OnBrowseTraderAssort { get; set; }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // When Open is false nothing is emitted, so the details child is removed from the tree and
        // a later reopen starts it afresh.
        if (Open)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "database-details-modal-backdrop");
            __builder.AddAttribute<MouseEventArgs>(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
            __builder.OpenElement(3, "div");
            __builder.AddAttribute(4, "class", "database-details-modal");
            __builder.AddAttribute(5, "role", "dialog");
            __builder.AddAttribute(6, "aria-modal", "true");
            // Stopping propagation on the dialog element keeps clicks inside it from reaching the
            // backdrop handler above; without it any click in the details would close the modal.
            global::Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder, 7, "onclick", true);
            __builder.OpenComponent<global::CydeLia.Server.Web.Components.Database.DatabaseRecordDetails>(8);
            __builder.AddComponentParameter(9, "Row", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::CydeLia.Server.Web.Models.Database.DatabaseRow?>(Row));
            __builder.AddComponentParameter(10, "OnClose", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, OnClose)));
            __builder.AddComponentParameter(11, "OnBrowseTraderAssort", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<global::CydeLia.Server.Web.Models.Database.DatabaseRow>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::CydeLia.Server.Web.Models.Database.DatabaseRow>(this, OnBrowseTraderAssort)));
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.CloseElement();
        }
    }
}
