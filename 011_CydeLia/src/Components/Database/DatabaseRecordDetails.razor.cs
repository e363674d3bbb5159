/*
 * Code-behind for a component that shows one database row. It takes the row, a close callback and
 * a browse callback from its parent. It offers trader-assort browsing only when the row itself
 * allows it and the parent has attached a handler.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using CydeLia.Server.Web.Models.Database;

namespace CydeLia.Server.Web.Components.Database;

public partial class DatabaseRecordDetails : ComponentBase
{
    /// <summary>
    /// SVG group markup kept as a string constant, sized to a 24-by-24 grid.
    /// </summary>
    private const string RecordPlaceholderIcon =
        "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><g><path d=\"M19,3H5C3.9,3,3,3.9,3,5v14c0,1.1,0.9,2,2,2h14c1.1,0,2-0.9,2-2V5C21,3.9,20.1,3,19,3z M11,17H7v-4h4V17z M11,11H7V7h4V11 z M17,17h-4v-4h4V17z M17,11h-4V7h4V11z\"/></g></g>";

    private const string BrowseAssortIcon =
        "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><g/><g><path d=\"M21.9,8.89l-1.05-4.37c-0.22-0.9-1-1.52-1.91-1.52H5.05C4.15,3,3.36,3.63,3.15,4.52L2.1,8.89 c-0.24,1.02-0.02,2.06,0.62,2.88C2.8,11.88,2.91,11.96,3,12.06V19c0,1.1,0.9,2,2,2h14c1.1,0,2-0.9,2-2v-6.94 c0.09-0.09,0.2-0.18,0.28-0.28C21.92,10.96,22.15,9.91,21.9,8.89z M18.91,4.99l1.05,4.37c0.1,0.42,0.01,0.84-0.25,1.17 C19.57,10.71,19.27,11,18.77,11c-0.61,0-1.14-0.49-1.21-1.14L16.98,5L18.91,4.99z M13,5h1.96l0.54,4.52 c0.05,0.39-0.07,0.78-0.33,1.07C14.95,10.85,14.63,11,14.22,11C13.55,11,13,10.41,13,9.69V5z M8.49,9.52L9.04,5H11v4.69 C11,10.41,10.45,11,9.71,11c-0.34,0-0.65-0.15-0.89-0.41C8.57,10.3,8.45,9.91,8.49,9.52z M4.04,9.36L5.05,5h1.97L6.44,9.86 C6.36,10.51,5.84,11,5.23,11c-0.49,0-0.8-0.29-0.93-0.47C4.03,10.21,3.94,9.78,4.04,9.36z M5,19v-6.03C5.08,12.98,5.15,13,5.23,13 c0.87,0,1.66-0.36,2.24-0.95c0.6,0.6,1.4,0.95,2.31,0.95c0.87,0,1.650-0.36,2.23-0.93c0.59,0.57,1.39,0.93,2.29,0.93 c0.84,0,1.64-0.35,2.24-0.95c0.58,0.59,1.37,0.95,2.24,0.95c0.08,0,0.15-0.02,0.23-0.03V19H5z\"/></g></g>";

    /// <summary>
    /// May be null, which makes CanBrowseTraderAssort false.
    /// </summary>
    [Parameter]
    public DatabaseRow? Row { get; set; }

    [Parameter]
    public EventCallback OnClose { get; set; }

    /// <summary>
    /// Receives the row being browsed, so the parent needs no separate state to find it.
    /// </summary>
    [Parameter]
    public EventCallback<DatabaseRow> OnBrowseTraderAssort { get; set; }

    /// <summary>
    /// Case-sensitive: the value "True", a missing key or a null Row all give false.
    /// </summary>
    private bool CanBrowseTraderAssort => Row?.Values.GetValueOrDefault("canBrowseAssort") == "true" && OnBrowseTraderAssort.HasDelegate;
}
