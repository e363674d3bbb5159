/*
 * Code-behind for the shop header: shows the balance its parent passes in, and its exit action
 * calls the page's JavaScript function shopExit.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace CydeLia.Server.Web.Pages.Shop.Components;

public partial class ShopHeader : ComponentBase
{
    [Parameter]
    public int Balance { get; set; }

    [Inject]
    private IJSRuntime JS { get; set; } = null!;

    private async Task Exit()
    {
        await JS.InvokeVoidAsync("shopExit");
    }
}
