/*
 * Backs a page for authorized users only, in the shared layout, and gives its markup the
 * localization service.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using CydeLia.Server.Web.Layout;
using CydeLia.Server.Web.Services;

namespace CydeLia.Server.Web.Pages;

[Authorize]
[Layout(typeof(BaseMudBlazorLayout))]
public partial class ExamplePage : ComponentBase
{
    /// <summary>
    /// Blazor injection sets this before rendering, and the markup fetches every visible string
    /// through it.
    /// </summary>
    [Inject]
    private WebLocalizationService WebLocalizationService { get; set; }
}
