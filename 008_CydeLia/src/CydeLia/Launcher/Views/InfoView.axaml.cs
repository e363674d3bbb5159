/*
 * Turns a fixed table of external links into tappable glass cards, three per row, in the view's
 * Cards grid. The constructor walks the table in order. For each entry it looks up a localized
 * description through LocaleHelper, resolves the icon with Icon and builds the card with Card.
 * Tapping a card opens its URL.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Microsoft.Extensions.DependencyInjection;
using CydeLia.Core.Helpers;
using CydeLia.Launcher.Controls;

namespace CydeLia.Launcher.Views;

public partial class InfoView : UserControl
{
    /// <summary>
    /// Each entry holds a display name, an icon resource key, a locale key for the description and
    /// the target URL. Table order decides each card's position in the grid.
    /// </summary>
    private static readonly (string Name, string Icon, string DescriptionKey, string Link)[] Links =
    [
        ("Forge", "IconExtension", "info_forge_desc",
            "https://mods.example/"),
        ("ALDEREL WIKI", "IconMenuBook", "info_alderel_desc",
            "https://wiki.project.example/en/home"),
        ("Github", "IconGitHub", "info_github_desc",
            "https://github.com/example-org"),
        ("Discord", "IconDiscord", "info_discord_desc",
            "https://discord.project.example"),

        ("Escape From Tarkov Wiki", "IconPublic", "info_wiki_desc",
            "https://escapefromtarkov.fandom.com/wiki/Escape_from_Tarkov_Wiki"),
        ("Escape From Tarkov Wiki Changelog", "IconHistory", "info_changelog_desc",
            "https://escapefromtarkov.fandom.com/wiki/Changelog"),
        ("ALDEREL Launcher Github", "IconTranslate", "info_translations",
            "https://github.com/example-org/launcher/issues"),
    ];

    private static readonly IBrush IconTile = Brush.Parse("#12FFFFFF");

    public InfoView()
    {
        // This must run before the loop, because it creates the Cards grid from the markup.
        InitializeComponent();

        // GetRequiredService throws if LocaleHelper is not registered in App.Services.
        LocaleHelper l = App.Services.GetRequiredService<LocaleHelper>();

        for (var i = 0; i < Links.Length; i++)
        {
            // A new auto-height row is added at the start of each group of three, so seven links
            // give three rows, with the last card alone.
            if (i % 3 == 0)
            {
                Cards.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            }

            (string name, string? icon, string? descKey, string url) = Links[i];
            // The caption shows only the URL's host, so a GitHub link shows github.com. new Uri
            // throws on a malformed entry.
            GlassBorder card = Card(Icon(icon), name, l.Get(descKey), new Uri(url).Host);
            // url is declared inside the loop body, so each handler captures and opens its own
            // card's link.
            card.Tapped += (_, _) => ExternalLinks.Open(url);
            // For example, index 4 lands at row 1, column 1.
            Grid.SetRow(card, i / 3);
            Grid.SetColumn(card, i % 3);
            Cards.Children.Add(card);
        }
    }

    /// <summary>
    /// The resource must be found and must be a Geometry; a resource of any other type makes the
    /// cast throw.
    /// </summary>
    private static Geometry Icon(string key) => (Geometry)Application.Current!.FindResource(key)!;

    /// <summary>
    /// The card stacks a header row, then the name, then the wrapped description. Its three style
    /// classes let shared styles target it.
    /// </summary>
    private static GlassBorder Card(Geometry icon, string name, string description, string domain)
    {
        var c = new GlassBorder();
        c.Classes.Add("card");
        c.Classes.Add("interactive");
        c.Classes.Add("info");
        c.Child = new StackPanel
        {
            Children =
            {
                new Panel
                {
                    // A Panel overlays its children, so the icon tile sits at the left and the
                    // domain with its open-in-new icon sits at the right of the same line.
                    Children =
                    {
                        new Border
                        {
                            Width = 32, Height = 32,
                            CornerRadius = new CornerRadius(6),
                            Background = IconTile,
                            HorizontalAlignment = HorizontalAlignment.Left,
                            Child = new MaterialIcon { Data = icon, Width = 20, Height = 20 },
                        },
                        new StackPanel
                        {
                            Classes = { "external" },
                            Orientation = Orientation.Horizontal,
                            Spacing = 6,
                            HorizontalAlignment = HorizontalAlignment.Right,
                            VerticalAlignment = VerticalAlignment.Center,
                            Children =
                            {
                                new TextBlock { Classes = { "caption" }, Text = domain, VerticalAlignment = VerticalAlignment.Center, },
                                new MaterialIcon { Data = Icon("IconOpenInNew"), Width = 18, Height = 18 },
                            },
                        },
                    },
                },
                new TextBlock { Classes = { "body1" }, Text = name, Margin = new Thickness(0, 12, 0, 0) },
                new TextBlock { Text = description, TextWrapping = TextWrapping.Wrap },
            },
        };
        return c;
    }
}
