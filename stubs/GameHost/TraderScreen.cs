// The trader screen of the main menu: a top panel holding the row of trader cards and, at its
// right edge, the trader's portrait ("Right Person"), on a 1920x1080 canvas.
using EFT.UI;
using UnityEngine;

namespace GameHost;

public static class TraderScreen
{
    public const float CardWidth = 150, RowLeft = 40, PortraitWidth = 300;

    public static TraderScreensGroup Build(int traders, float cardWidth = CardWidth)
    {
        var root = new GameObject("TraderScreensGroup");
        Rect(root, null, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(1920, 1080), default);
        var top = Rect(new GameObject("TopPanel"), root.transform, new Vector2(0, 0), new Vector2(1, 1), new Vector2(0.5f, 0.5f), default, default);
        var container = Rect(new GameObject("Container"), top, new Vector2(0, 0), new Vector2(1, 1), new Vector2(0.5f, 0.5f), default, default);
        float width = traders * cardWidth;
        var row = Rect(new GameObject("TraderCards"), container, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0.5f, 1),
            new Vector2(width, 200), new Vector2(RowLeft + width / 2, -20));
        for (int i = 0; i < traders; i++)
            Rect(new GameObject($"Trader {i + 1}"), row, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1), new Vector2(cardWidth, 200), new Vector2(i * cardWidth, 0));
        Rect(new GameObject("Right Person"), container, new Vector2(1, 1), new Vector2(1, 1), new Vector2(1, 1), new Vector2(PortraitWidth, 600), default);
        return root.AddComponent<TraderScreensGroup>();
    }

    private static RectTransform Rect(GameObject go, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 pivot, Vector2 size, Vector2 position)
    {
        var rt = go.AddComponent<RectTransform>();
        rt.SetParent(parent, false);
        rt.anchorMin = anchorMin;
        rt.anchorMax = anchorMax;
        rt.pivot = pivot;
        rt.sizeDelta = size;
        rt.anchoredPosition = position;
        return rt;
    }
}
