/*
 * Adds horizontal mouse-wheel scrolling to the trader card row when the row is wider than the room
 * left of the right-hand portrait. Load binds a speed setting and patches a postfix onto the
 * screen group's Show, so Apply runs after every Show. Each run finds and measures the row, then
 * takes one of three paths: refresh the speed on a viewport built earlier, leave a row that fits,
 * or wrap the row in a masked ScrollRect viewport. The static _scroll is shared by the settings
 * callback and Apply, and stays null until a viewport is first built.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using BepInEx.Logging;
using EFT.UI;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace TraderScrolling
{
    [BepInPlugin("com.bellavio.TraderScrolling", "Bellavio-TraderScrolling", "4.1.0")]
    public class TraderScrollingPlugin : BasePlugin
    {
        /// <summary>
        /// Name given to the created viewport; Apply also uses it to find the row after wrapping
        /// and to detect that wrapping already happened.
        /// </summary>
        private const string ViewportName = "TraderCardsViewport";
        internal static ManualLogSource Logger;
        private static ConfigEntry<float> _scrollSpeed;
        private static ScrollRect _scroll;
        //Environment-based testing knob, read once
        private static readonly float LabSlack = float.TryParse(
            Environment.GetEnvironmentVariable("ALDEREL_TRADERSCROLL_SLACK"), out var labSlack) ? labSlack : 0f;

        public override void Load()
        {
            Logger = Log;
            _scrollSpeed = Config.Bind("Config", "Scroll Wheel Speed", 30f, "Adjusts scrolling speed when using mousewheel");
            // Pushes a changed speed to a live viewport at once; the null check covers changes
            // made before any viewport exists.
            _scrollSpeed.SettingChanged += (_, _) =>
            {
                if (_scroll != null) _scroll.scrollSensitivity = _scrollSpeed.Value;
            };

            new Harmony("com.bellavio.TraderScrolling").Patch(
                AccessTools.Method(typeof(TraderScreensGroup), nameof(TraderScreensGroup.Show)),
                postfix: new HarmonyMethod(typeof(TraderScrollingPlugin), nameof(ShowPostfix)));
        }

        public static void ShowPostfix(TraderScreensGroup __instance)
        {
            // Errors are logged here rather than thrown, so a layout problem does not break the
            // screen's own Show.
            try { Apply(__instance.transform); }
            catch (Exception e) { Logger.LogError($"TraderScrolling: {e}"); }
        }

        private static void Apply(Transform group)
        {
            // Content's left edge in its parent's frame.
            static float LeftOf(RectTransform rt)
                => rt.localPosition.x + rt.rect.xMin;

            // The first path matches an unwrapped row, the second matches a row already moved into
            // the viewport.
            var cardsGroup = group.Find("TopPanel/Container/TraderCards")
                          ?? group.Find($"TopPanel/Container/{ViewportName}/TraderCards");
            if (cardsGroup == null) return;

            var rt = cardsGroup.GetComponent<RectTransform>();
            // Forces layout so rect.width reflects the current set of cards before it is measured.
            LayoutRebuilder.ForceRebuildLayoutImmediate(rt);

            // On later runs the row already sits inside the viewport.
            var viewport = cardsGroup.parent.name == ViewportName
                ? cardsGroup.parent.GetComponent<RectTransform>() : null;
            // The panel holds both the row (or its viewport) and the right portrait, so their
            // positions share one frame.
            var panel = viewport != null ? viewport.parent : cardsGroup.parent;

            var rightPerson = panel.Find("Right Person")?.GetComponent<RectTransform>();
            if (rightPerson == null) return;

            // Once wrapped, the row's own position shifts as it scrolls, so the fixed viewport
            // edge is measured instead.
            float railLeft = viewport != null ? LeftOf(viewport) : LeftOf(rt);

            // For example, portrait left edge 900 and rail 100 with no slack give 800 units, so a
            // 1000-unit row scrolls.
            float available = LeftOf(rightPerson) - railLeft - LabSlack; // room up to the right portrait

            // 1. Viewport already in place, refresh the scroll speed
            if (viewport != null)
            {
                _scroll.scrollSensitivity = _scrollSpeed.Value;
                Logger.LogInfo($"TraderScrolling: viewport kept ({rt.rect.width:0} of {available:0} units)");
                return;
            }

            // 2. Fits the rail, do nothing
            if (rt.rect.width <= available)
            {
                Logger.LogInfo($"TraderScrolling: {cardsGroup.childCount} traders fit ({rt.rect.width:0} of {available:0} units), no scrolling needed");
                return;
            }

            // 3. Wrap the row in a scrolling viewport matching the available room

            var vpObj = new GameObject(ViewportName);
            var vp = vpObj.AddComponent<RectTransform>();
            vp.SetParent(panel, false);
            // Taking the row's sibling index keeps the original draw order.
            vp.SetSiblingIndex(cardsGroup.GetSiblingIndex());
            vp.anchorMin = rt.anchorMin;
            vp.anchorMax = rt.anchorMax;
            vp.pivot = new Vector2(0, rt.pivot.y);
            vp.sizeDelta = new Vector2(available, rt.rect.height);
            // Puts the viewport's left edge at the row's old left edge: a row with pivot 0.5,
            // width 1000 and x 0 gives x -500.
            vp.anchoredPosition = new Vector2(
                rt.anchoredPosition.x - rt.pivot.x * rt.rect.width, rt.anchoredPosition.y);

            vpObj.AddComponent<RectMask2D>();
            // The transparent Image gives the viewport a graphic that receives pointer and wheel
            // events while drawing nothing.
            vpObj.AddComponent<Image>().color = new Color(0, 0, 0, 0);

            // Keeping the world position leaves the row in place until it is re-anchored below.
            cardsGroup.SetParent(vp, worldPositionStays: true);

            // Anchor the content at its left edge
            rt.pivot = new Vector2(0, rt.pivot.y);
            rt.anchoredPosition = new Vector2(0, 0);

            _scroll = vpObj.AddComponent<ScrollRect>();
            _scroll.content = rt;
            _scroll.viewport = vp;
            _scroll.horizontal = true;
            _scroll.vertical = false;
            // Clamped movement without inertia stops wheel scrolling exactly at either end of the
            // row.
            _scroll.movementType = ScrollRect.MovementType.Clamped;
            _scroll.inertia = false;
            _scroll.scrollSensitivity = _scrollSpeed.Value;

            Logger.LogInfo($"TraderScrolling: {cardsGroup.childCount} traders need {rt.rect.width:0} units, room {available:0}: scrolling enabled");
        }
    }
}
