/*
 * Loads the TraderScrolling plug-in once and checks how it changes a trader screen's layout. A
 * trader card row wider than the free space before the portrait is moved into a masked,
 * horizontally scrolling viewport, and a row that fits is left alone. Each test builds a
 * TraderScreen with a given card count and finds its container, card row and portrait by path.
 * Calling Show lets the plug-in act. The first test calls Show twice and changes the config entry,
 * to check that the viewport is reused and that scroll sensitivity follows the setting.
 */
using System.Collections.Concurrent;
using BepInEx;
using GameHost;
using TraderScrolling;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace TraderScrolling.Tests;

// Loads the plug-in once, with its scroll speed set to 45 in its config file.
public sealed class PluginFixture
{
    public readonly ConcurrentQueue<string> Log = new();
    public readonly BepInEx.Unity.IL2CPP.BasePlugin Plugin;

    public PluginFixture()
    {
        // A fresh temporary game root keeps the config file apart from other runs.
        Paths.SetGameRoot(Directory.CreateTempSubdirectory("traderscrolling").FullName);
        Directory.CreateDirectory(Paths.ConfigPath);
        // The config file is written before loading, so the plug-in starts with 45 instead of its
        // default.
        File.WriteAllText(Path.Combine(Paths.ConfigPath, "com.bellavio.TraderScrolling.cfg"), "[Config]\nScroll Wheel Speed = 45\n");
        // Single fails the fixture unless exactly one plug-in comes from the assembly. Whatever
        // the loader reports through the callback is collected for the log assertion.
        Plugin = Chainloader.Load(new[] { typeof(TraderScrollingPlugin).Assembly }, (_, e) => Log.Enqueue(e.ToString())).Single();
    }
}

public class TraderScrollingTests : IClassFixture<PluginFixture>
{
    private readonly PluginFixture _fx;
    public TraderScrollingTests(PluginFixture fx) => _fx = fx;

    /// <summary>
    /// Gives the left edge in the parent's space: the local x position plus the rect's xMin, which
    /// is negative when the pivot is not at the left.
    /// </summary>
    private static float LeftOf(RectTransform rt) => rt.localPosition.x + rt.rect.xMin;

    private static (RectTransform Container, RectTransform Row, RectTransform Portrait) Parts(EFT.UI.TraderScreensGroup group)
    {
        var container = group.transform.Find("TopPanel/Container").GetComponent<RectTransform>();
        return (container, container.Find("TraderCards").GetComponent<RectTransform>(), container.Find("Right Person").GetComponent<RectTransform>());
    }

    [Fact]
    public void A_row_wider_than_the_room_scrolls_in_a_viewport_that_is_reused()
    {
        var screen = TraderScreen.Build(12);
        var (container, row, portrait) = Parts(screen);
        // The room is measured before Show changes the layout: the distance from the row's left
        // edge to the portrait's left edge.
        float rowLeft = LeftOf(row), room = LeftOf(portrait) - rowLeft;
        int index = row.GetSiblingIndex();

        screen.Show();

        var viewport = container.Find("TraderCardsViewport").GetComponent<RectTransform>();
        Assert.Same(viewport, row.parent);
        Assert.Equal(index, viewport.GetSiblingIndex());
        // The viewport takes over the row's old width and left edge, and the row is aligned to the
        // viewport's left.
        Assert.Equal(room, viewport.rect.width, 0.01f);
        Assert.Equal(rowLeft, LeftOf(viewport), 0.01f);
        Assert.Equal(viewport.rect.xMin, LeftOf(row), 0.01f);
        Assert.Equal(12 * TraderScreen.CardWidth, row.rect.width, 0.01f);
        var scroll = viewport.GetComponent<ScrollRect>();
        Assert.Equal((row, viewport, true, false, ScrollRect.MovementType.Clamped, false, 45f),
            (scroll.content, scroll.viewport, scroll.horizontal, scroll.vertical, scroll.movementType, scroll.inertia, scroll.scrollSensitivity));
        Assert.NotNull(viewport.GetComponent<RectMask2D>());

        // Binding the same section and key returns the plug-in's existing entry, so its default of
        // 30 is ignored and setting Value changes the live setting.
        var speed = _fx.Plugin.Config.Bind("Config", "Scroll Wheel Speed", 30f, "");
        speed.Value = 60f;
        Assert.Equal(60f, scroll.scrollSensitivity);
        // A second Show must add no children and keep the same viewport, as the log line confirms.
        int children = container.childCount;
        screen.Show();
        Assert.Equal(children, container.childCount);
        Assert.Same(viewport, row.parent);
        Assert.Contains(_fx.Log, l => l.Contains("viewport kept (1800 of 1580 units)"));
        // Restores 45 because the fixture, and so the config, is shared by every test in the
        // class.
        speed.Value = 45f;
    }

    [Theory]
    [InlineData(10, 158f)] // exactly the room
    public void A_row_that_fits_is_left_alone(int traders, float cardWidth)
    {
        var screen = TraderScreen.Build(traders, cardWidth);
        var (container, row, _) = Parts(screen);
        screen.Show();
        Assert.Same(container, row.parent);
        Assert.Null(container.Find("TraderCardsViewport"));
    }
}
