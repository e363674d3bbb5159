/*
 * Shows a side panel of clickable entries, one per mod page held in the shared StateHelper.
 * Refresh reads that state to decide visibility and rebuilds the entry list only when the pages
 * have changed. Hovering the panel reports pointer presence back to the state. Tapping an entry
 * opens the page on the selected server and closes the panel, as does OnClose.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Microsoft.Extensions.DependencyInjection;
using CydeLia.Core.Helpers;
using CydeLia.Core.ALDEREL;
using CydeLia.Launcher.Controls;
using CydeLia.Launcher.Helpers;
using System;
using System.Linq;

namespace CydeLia.Launcher.Views;

public partial class ModPagesPanel : UserControl
{
    readonly StateHelper _state = App.Services.GetRequiredService<StateHelper>();

    public ModPagesPanel()
    {
        InitializeComponent();
        PointerEntered += (_, _) => _state.HoldModPagesPanel();
        PointerExited += (_, _) => _state.ReleaseModPagesPanel();
    }

    public void Refresh()
    {
        // The panel is shown only when all three conditions hold; otherwise it fades out, shifts
        // 12px left and stops taking pointer input, so hidden entries cannot be tapped.
        var open = _state.ModPagesPanelOpen && _state.AllowServerPage && _state.ModPages.Count > 0;
        Opacity = open ? 1 : 0;
        RenderTransform = Avalonia.Media.Transformation.TransformOperations.Parse(open ? "none" : "translate(-12px, 0px)");
        IsHitTestVisible = open;

        // Each entry's Tag holds its ModPage, so this check rebuilds the list only when the pages
        // or their order differ, instead of recreating controls on every Refresh.
        if (!Entries.Children.Select(c => c.Tag).SequenceEqual(_state.ModPages.Cast<object?>()))
        {
            Entries.Children.Clear();

            foreach (var page in _state.ModPages)
            {
                Entries.Children.Add(Entry(page));
            }
        }
    }

    Border Entry(ModPage page)
    {
        var hasDescription = !string.IsNullOrWhiteSpace(page.Description);

        var icon = new Border()
        {
            Width = 32,
            Height = 32,
            CornerRadius = new(4),
            Background = Brush.Parse(ModPageVisual.GetColor(page.Name)),
            VerticalAlignment = hasDescription ? VerticalAlignment.Top : VerticalAlignment.Center
        };

        icon.Child = new TextBlock() {
            Text = ModPageVisual.GetInitials(page.Name),
            FontSize = 12.8,
            FontWeight = Avalonia.Media.FontWeight.Bold,
            LetterSpacing = 0.38,
            LineHeight = Double.NaN,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        var content = new StackPanel() {
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new TextBlock()
                {
                    Text = page.Name,
                    FontSize = 14.4,
                    FontWeight = Avalonia.Media.FontWeight.DemiBold,
                    LineHeight = 17.28,
                    Foreground = Brushes.White
                }
            }
        };

        if (hasDescription)
        {
            content.Children.Add(new TextBlock() {
                Text = page.Description,
                Margin = new(0, 2, 0, 0),
                FontSize = 12.8,
                LineHeight = 18.3,
                Foreground = Brush.Parse("#99FFFFFF"),

                // Prevent overflow with long words, also prevent overflow horizontal
                TextWrapping = Avalonia.Media.TextWrapping.Wrap
            });
        }

        icon.Margin = new(0, 0, 10, 0);
        // The icon must be added first and docked left; the content, added last, fills the
        // remaining width.
        DockPanel.SetDock(icon, Dock.Left);

        var panel = new DockPanel();
        panel.Children.Add(icon);
        panel.Children.Add(content);

        // Refresh compares against this Tag, so it must stay the page object itself.
        var border = new Border() { Child = panel, Tag = page };
        border.Classes.Add("entry");
        border.Tapped += (_, _) =>
        {
            ExternalLinks.Open("https://" + _state.SelectedServer?.IpAddress + page.HomePage);
            _state.SetModPagesPanelOpen(false);
        };

        return border;
    }

    void OnClose(object sender, RoutedEventArgs e)
    {
        _state.SetModPagesPanelOpen(false);
    }
}
