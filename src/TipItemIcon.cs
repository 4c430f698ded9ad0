using HarmonyLib;
using System;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CyveTix
{
    // On item tooltips, draw the hovered item icon small just left of the item name /
    // stats line. We keep SUI's title text as-is and only nudge it right.
    internal static class TipItemIcon
    {
        /// <summary>
        /// Fixed object name, so Ensure can find an icon made earlier under the same panel instead
        /// of adding another one.
        /// </summary>
        const string Name = "CyveTix_TipItemIcon";
        const float Gap = 3f;
        // Upper cap; the icon is also never larger than the text's own font size
        // so it can't dwarf a small-font stats line.
        const float MaxPx = 13f;

        static FieldInfo _sub;
        static FieldInfo _title;
        static FieldInfo _panel;

        static Sprite _sprite;
        static Image _img;
        // The tip ForItem last made; any other tip built is no item's and shows no icon.
        static object _tip;

        public static void Apply(Harmony harmony)
        {
            var tipType = AccessTools.TypeByName("SeneaLUI.Components.Tooltip");
            var tipsType = AccessTools.TypeByName("SeneaLUI.Inv.Tips");
            if (tipType == null) return;
            _sub = AccessTools.Field(tipType, "_sub");
            _title = AccessTools.Field(tipType, "_title");
            _panel = AccessTools.Field(tipType, "_panel");
            var forItem = tipsType != null ? AccessTools.Method(tipsType, "ForItem") : null;
            if (forItem != null)
                harmony.Patch(forItem, postfix: new HarmonyMethod(typeof(TipItemIcon), nameof(AfterForItem)));
            var build = AccessTools.Method(tipType, "Build");
            if (build != null)
                harmony.Patch(build, prefix: new HarmonyMethod(typeof(TipItemIcon), nameof(BeforeBuild)));
            var layout = AccessTools.Method(tipType, "Layout");
            if (layout != null)
                harmony.Patch(layout, postfix: new HarmonyMethod(typeof(TipItemIcon), nameof(AfterLayout)));
        }

        static void AfterForItem(ItemDrop.ItemData item, object __result)
        {
            _tip = __result;
            // Any exception from GetIcon leaves no sprite, and AfterLayout then hides the icon.
            try { _sprite = item != null ? item.GetIcon() : null; }
            catch (Exception) { _sprite = null; }
        }

        static void BeforeBuild(object __0)
        {
            if (__0 != _tip) _sprite = null;
        }

        static bool On =>
             CyveTixPlugin.ShowTooltipItemIcon == null || CyveTixPlugin.ShowTooltipItemIcon.Value;

        static void AfterLayout()
        {
            TMP_Text sub = GetText(_sub);
            TMP_Text title = GetText(_title);
            RectTransform panel = _panel?.GetValue(null) as RectTransform;
            // Second line is the "Type" under the name, else the name itself.
            TMP_Text text = Shown(sub) ? sub : title;

            if (!On || panel == null || text == null || _sprite == null)
            {
                Hide();
                return;
            }

            Image img = Ensure(panel);
            if (img == null) return;

            // A font size of 1 or less is treated as 12 for sizing.
            float fontSize = text.fontSize > 1f ? text.fontSize : 12f;
            // Never larger than the text, so the stats line never reads as big.
            float px = Mathf.Min(MaxPx, fontSize);

            img.sprite = _sprite;
            img.enabled = true;
            if (!img.gameObject.activeSelf) img.gameObject.SetActive(true);

            RectTransform iconRt = img.rectTransform;
            iconRt.SetParent(panel, false);
            // Top-left anchor and pivot make anchoredPosition measured the same way as the text's
            // top-left position.
            iconRt.anchorMin = new Vector2(0f, 1f);
            iconRt.anchorMax = new Vector2(0f, 1f);
            iconRt.pivot = new Vector2(0f, 1f);
            iconRt.sizeDelta = new Vector2(px, px);

            // Text is top-anchored and wraps; never move it vertically, would corrupt
            // SUI's single-line height measurement. Icon drops a couple px under the
            // line top on the smaller stats text so its centre reads level.
            RectTransform textRt = text.rectTransform;
            Vector2 pos = textRt.anchoredPosition;
            // For font 18, px is 13 and the icon drops (18 − 13) × 0.15 = 0.75 px. For font 10 or
            // below there is no drop. The text moves right by px + 3.
            iconRt.anchoredPosition = new Vector2(pos.x, pos.y - Mathf.Max(0f, (fontSize - px) * 0.15f));
            textRt.anchoredPosition = new Vector2(pos.x + px + Gap, pos.y);
        }

        static Image Ensure(RectTransform panel)
        {
            if (_img != null) return _img;
            var existing = panel.Find(Name);
            if (existing != null)
            {
                _img = existing.GetComponent<Image>();
                if (_img != null) return _img;
            }
            var go = new GameObject(Name, typeof(RectTransform), typeof(Image)) { layer = panel.gameObject.layer };
            go.transform.SetParent(panel, false);
            _img = go.GetComponent<Image>();
            // Without this the icon would catch pointer events over the tooltip.
            _img.raycastTarget = false;
            // Keeps a non-square sprite undistorted inside the px square.
            _img.preserveAspect = true;
            return _img;
        }

        static void Hide()
        {
            if (_img != null && _img.gameObject.activeSelf)
                _img.gameObject.SetActive(false);
        }

        static TMP_Text GetText(FieldInfo field)
        {
            try { return field?.GetValue(null) as TMP_Text; }
            catch (Exception) { return null; }
        }

        static bool Shown(TMP_Text text)
            => text != null && text.gameObject.activeSelf && !string.IsNullOrEmpty(text.text);
    }
}
