/*
 * Fills a profile panel once, when it is constructed, from the shared state's profile list, adding
 * one card per profile. Card selection and removal, and the button handlers, are re-raised as this
 * view's own events for a host to handle. When the list is empty it shows the login button and an
 * empty-state panel whose icon and text depend on whether a server is selected.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Media;
using Microsoft.Extensions.DependencyInjection;
using CydeLia.Core.Helpers;
using CydeLia.Core.ALDEREL;
using CydeLia.Launcher.Controls;

namespace CydeLia.Launcher.Views;

public partial class ProfilesView : UserControl
{
    public event Action<MiniProfile>? ProfileSelected;
    public event Action<MiniProfile>? RemoveRequested;
    public event Action? CreateRequested;
    public event Action? LoginRequested;
    public event Action? DisconnectRequested;

    public ProfilesView()
    {
        // Must run first so that the named controls used below exist.
        InitializeComponent();

        var state = App.Services.GetRequiredService<StateHelper>();
        var locale = App.Services.GetRequiredService<LocaleHelper>();

        foreach (var p in state.ProfileList)
        {
            var card = new ProfileCard();
            card.Show(p, onProfilePage: false);
            // Uses null-conditional invokes, so nothing happens when no handler is subscribed to
            // this view.
            card.Selected += profile => ProfileSelected?.Invoke(profile);
            card.RemoveRequested += profile => RemoveRequested?.Invoke(profile);
            Cards.Children.Add(card);
        }

        var empty = state.ProfileList.Count == 0;
        LoginButton.IsVisible = empty;
        EmptyState.IsVisible = empty;

        if (empty)
        {
            var hasServer = state.SelectedServer is not null;
            // The cast and null-forgiving operator assume the resource exists and is a Geometry;
            // otherwise this throws.
            EmptyIcon.Data = (Geometry)Application.Current!.FindResource(hasServer ? "IconPersonSearch" : "IconLinkOff")!;
            EmptyTitle.Text = locale.Get(hasServer ? "profiles_empty_title" : "profiles_connect_warning");
            // With no server selected, the title alone carries the connect warning, so the
            // subtitle is cleared and hidden.
            EmptySubtitle.Text = hasServer ? locale.Get("profiles_empty_subtitle") : null;
            EmptySubtitle.IsVisible = hasServer;
        }
    }

    /// <summary>
    /// Button click handlers; each only re-raises its event.
    /// </summary>
    private void OnDisconnect(object? sender, RoutedEventArgs e) => DisconnectRequested?.Invoke();
    private void OnCreate(object? sender, RoutedEventArgs e) => CreateRequested?.Invoke();
    private void OnLogin(object? sender, RoutedEventArgs e) => LoginRequested?.Invoke();
}
