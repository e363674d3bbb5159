using Microsoft.AspNetCore.Components;
using CydeLia.Core.Helpers;

namespace CydeLia.Launcher.Shared;

/// <summary>
/// The side rail: servers (the server page of the selected server, else the list), the server's
/// homepage tile and the mod pages tile while a server page is allowed, then settings and info.
/// Navigation is locked while the game runs.
/// </summary>
public partial class NavMenu : ComponentBase, IDisposable
{
    [Inject] private StateHelper StateHelper { get; set; }
    [Inject] private LocaleHelper LocaleHelper { get; set; }

    private string SicUrl => $"https://{StateHelper.SelectedServer?.IpAddress}/";

    protected override void OnInitialized()
    {
        StateHelper.OnStateChanged += Refresh;
        base.OnInitialized();
    }

    private void Refresh() => InvokeAsync(StateHasChanged);

    public void Dispose()
    {
        StateHelper.OnStateChanged -= Refresh;
    }
}
