/*
 * Shows a navigation rail driven by shared launcher state. Refresh reads the StateHelper from the
 * app's service container to show or hide tiles, set the server link text and enable buttons.
 * Button clicks become events for a host to handle. Pointer handlers on the mod-pages tile act on
 * that same shared state. Nothing here watches the state, so Refresh must run again after it
 * changes.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Microsoft.Extensions.DependencyInjection;
using CydeLia.Core.Helpers;
using CydeLia.Launcher.Controls;

namespace CydeLia.Launcher.Views;

public partial class NavRail : UserControl
{
    /// <summary>
    /// Resolved during construction, so App.Services must be ready before any NavRail is created;
    /// GetRequiredService throws if StateHelper is not registered.
    /// </summary>
    private readonly StateHelper _state = App.Services.GetRequiredService<StateHelper>();

    public NavRail()
    {
        InitializeComponent();
    }

    public event Action? ServersRequested;
    public event Action? SettingsRequested;
    public event Action? InfoRequested;

    /// <summary>
    /// With no selected server this is empty, so the link becomes just the scheme and a trailing
    /// slash.
    /// </summary>
    private string ServerAddress => _state.SelectedServer?.IpAddress ?? "";

    public void Refresh()
    {
        ServerTiles.IsVisible = _state.AllowServerPage;
        ModPagesTile.IsVisible = _state.ModPages.Count > 0;

        SicUrl.Text = $"https://{ServerAddress}/";

        ServersButton.IsEnabled = _state.AllowNavigation;
        SettingsButton.IsEnabled = _state.AllowNavigation;
        InfoButton.IsEnabled = _state.AllowNavigation;
    }

    private void OnServers(object? sender, RoutedEventArgs e) => ServersRequested?.Invoke();
    private void OnSettings(object? sender, RoutedEventArgs e) => SettingsRequested?.Invoke();
    private void OnInfo(object? sender, RoutedEventArgs e) => InfoRequested?.Invoke();

    private void OnSic(object? sender, RoutedEventArgs e)
    {
        // Uses the same AllowServerPage flag that Refresh uses for tile visibility.
        if (_state.AllowServerPage) ExternalLinks.Open($"https://{ServerAddress}/");
    }

    private void OnEnterModPages(object? sender, PointerEventArgs e) => _state.HoldModPagesPanel();
    private void OnExitModPages(object? sender, PointerEventArgs e) => _state.ReleaseModPagesPanel();
    /// <summary>
    /// Closes the panel outright, unlike the hold/release pair above.
    /// </summary>
    private void OnLeaveModPages(object? sender, PointerEventArgs e) => _state.SetModPagesPanelOpen(false);
}
