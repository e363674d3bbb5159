/*
 * Shows one MiniProfile as a card and reports user actions through the Selected and
 * RemoveRequested events. Show must be called first: it stores the profile, fills the localized
 * captions and values, and uses onProfilePage and the profile's validity to decide whether the
 * delete button shows and whether the card gets the "interactive" class. The tap, copy and delete
 * handlers all read that stored profile. Side artwork appears only when the card is on the profile
 * page.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using CydeLia.Core;
using CydeLia.Core.Helpers;
using CydeLia.Core.ALDEREL;
using CydeLia.Launcher.Controls;
using CydeLia.Launcher.Helpers;

namespace CydeLia.Launcher.Views;

public partial class ProfileCard : UserControl
{
    public ProfileCard()
    {
        InitializeComponent();
    }

    public event Action<MiniProfile>? Selected;
    public event Action<MiniProfile>? RemoveRequested;

    public MiniProfile? Profile { get; private set; }

    public void Show(MiniProfile profile, bool onProfilePage)
    {
        Profile = profile;

        var locale = App.Services.GetRequiredService<LocaleHelper>();

        PersonIcon.Foreground = Brush.Parse(ModPageVisual.GetColor(profile.Username));

        Level.Text = $"{locale.Get("profile_card_level")} {profile.CurrentLevel}".ToUpperInvariant();

        NameCaption.Text = locale.Get("profile_card_name") + ":";
        Username.Text = profile.Username;

        EditionCaption.Text = locale.Get("profile_card_edition") + ":";
        Edition.Text = profile.Edition;

        IdCaption.Text = locale.Get("profile_card_id") + ":";
        ProfileId.Text = profile.ProfileId;

        Delete.IsVisible = !onProfilePage;
        Invalid.IsVisible = profile.InvalidOrUnloadableProfile;

        // OnTapped checks this class, so invalid profiles and cards on the profile page never
        // raise Selected.
        Card.Classes.Set("interactive", !onProfilePage && !profile.InvalidOrUnloadableProfile);

        // Off the profile page the empty string matches no case in ShowSide, which clears the
        // image.
        ShowSide(onProfilePage ? profile.Side.ToLowerInvariant() : "");
    }

    private void ShowSide(string side)
    {
        // Each tuple holds (width, left, top) for the side image on its canvas, and any other side
        // yields null.
        var parameters = side switch
        {
            "bear" => (370d, -60d, -80d),
            "usec" => (330d, -18d, -10d),
            _ => ((double, double, double)?)null
        };

        if (parameters is not { } snapshot)
        {
            SideImage.Source = null;
            return;
        }

        // The using statement disposes the asset stream when the method returns, after the Bitmap
        // has been built from it.
        using var source = AssetLoader.Open(new Uri($"avares://ALDEREL.Launcher/Assets/side_{side}.png"));
        SideImage.Source = new Bitmap(source);
        SideImage.Width = snapshot.Item1;

        Canvas.SetLeft(SideImage, snapshot.Item2);
        Canvas.SetTop(SideImage, snapshot.Item3);
    }

    private void OnTapped(object sender, TappedEventArgs e)
    {
        if (Profile is null || !Card.Classes.Contains("interactive"))
        {
            return;
        }

        // A tap that lands on a Button or inside one belongs to that button, so the copy and
        // delete buttons do not also select the card.
        if (e.Source is Avalonia.Visual visual && visual.FindAncestorOfType<Button>(true) is not null)
        {
            return;
        }

        Selected?.Invoke(Profile);
    }

    private async void OnCopyId(object? sender, RoutedEventArgs e)
    {
        // With no profile, or no clipboard reachable from the top level, the copy does nothing and
        // shows no toast.
        if (Profile is null || TopLevel.GetTopLevel(this)?.Clipboard is not { } clipboard)
        {
            return;
        }

        var locale = App.Services.GetRequiredService<LocaleHelper>();

        // This handler is async void, so the catch keeps a clipboard failure from escaping
        // unhandled and shows the error toast instead of the success toast.
        try
        {
            await clipboard.SetTextAsync(Profile.ProfileId);
        }
        catch (Exception)
        {
            ToastHost.Show(locale.Get("profile_copy_id_error"), ToastSeverity.Error);
            return;
        }

        ToastHost.Show(locale.Get("profile_copy_id_success"), ToastSeverity.Success);
    }

    private void OnDelete(object? sender, RoutedEventArgs e)
    {
        // This only raises the event, and any subscribers decide whether the profile is removed.
        if (Profile is not null)
        {
            RemoveRequested?.Invoke(Profile);
        }
    }
}
