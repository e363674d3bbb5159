namespace CydeLia.Server.Web.Layout;

/// <summary>
/// The router's default layout, for pages that name none (mod pages among them): the MudBlazor
/// shell of BaseMudBlazorLayout.
/// </summary>
public class BaseMainLayout : BaseMudBlazorLayout
{
}
