/*
 * Shows the hovered building piece's health as a value label and a percentage label beside the
 * game's piecehp bar, driven by a Harmony postfix on Hud.UpdateCrosshair. Each call reads the two
 * config toggles, finds and caches the bar, reads the hovered piece's WearNTear, and hides both
 * labels if any of these is missing. Labels are created under the bar's parent when first needed
 * and then cached; their text changes only when the piece or its numbers change, but position and
 * size are reapplied on every call.
 */
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CyveTix
{
    // Puts the number beside the piece hp bar: "280/560" and the remaining
    // percentage. It is read-only - WearNTear already holds both values - so
    // it only appears while a piece is being looked at.
    internal static class PieceHealthLabel
    {
        // Names of the two labels; each is placed separately and either one
        // can be off.
        private const string ValueName = "CyveTix_PieceHealth";
        private const string PercentName = "CyveTix_PieceHealthPercent";

        private static RectTransform _bar;
        private static TextMeshProUGUI _value;
        private static TextMeshProUGUI _percent;

        // The shown values are kept so they redraw only when they had changed.
        private static int _wearId;
        private static int _current = -1;
        private static int _percentValue = -1;

        // piecehp is looked for only every two seconds, so the Find does not
        // run on every frame.
        private static float _nextBarScan;

        /// <summary>
        /// Call once with the plugin's Harmony instance; the postfix then runs after every
        /// UpdateCrosshair call and gets that method's player argument by matching parameter name.
        /// </summary>
        public static void Apply(Harmony harmony)
        {
            harmony.Patch(
                AccessTools.Method(typeof(Hud), "UpdateCrosshair"),
                postfix: new HarmonyMethod(typeof(PieceHealthLabel), nameof(AfterCrosshair)));
        }

        private static void AfterCrosshair(Player player)
        {
            // A null config entry counts as off.
            bool value = CyveTixPlugin.ShowPieceHealth != null
                      && CyveTixPlugin.ShowPieceHealth.Value;
            bool percent = CyveTixPlugin.ShowPieceHealthPercent != null
                        && CyveTixPlugin.ShowPieceHealthPercent.Value;
            if (!value && !percent) { Hide(); return; }

            RectTransform bar = Bar();
            // An inactive bar means the game is not showing piece health, so the labels are hidden
            // with it.
            if (player == null || !bar || !bar.gameObject.activeInHierarchy) { Hide(); return; }

            Piece piece = player.GetHoveringPiece();
            WearNTear wear = piece ? piece.GetComponent<WearNTear>() : null;
            if (!wear || wear.m_health <= 0f) { Hide(); return; }

            float fraction = Mathf.Clamp01(wear.GetHealthPercentage());
            // m_health is used as the maximum and the fraction scales it: at 560 with fraction
            // 0.4996 this gives current ceil(279.78)=280, pct round(49.96)=50 and max 560, so
            // "280/560" and "50%".
            int current = Mathf.CeilToInt(fraction * wear.m_health);
            int pct = Mathf.RoundToInt(fraction * 100f);
            int max = Mathf.CeilToInt(wear.m_health);

            // Because the instance id is compared, moving to another piece with the same numbers
            // still counts as a change.
            bool dirty = wear.GetInstanceID() != _wearId || current != _current
                      || pct != _percentValue;
            _wearId = wear.GetInstanceID();
            _current = current;
            _percentValue = pct;

            float sizeA = Size(CyveTixPlugin.ShowPieceHealthSize, 14f);
            float sizeB = Size(CyveTixPlugin.ShowPieceHealthPercentSize, 14f);

            if (value)
            {
                TextMeshProUGUI a = Ensure(bar, ValueName, ref _value);
                // Empty text marks a label that Ensure has just created and that needs its first
                // fill even when nothing changed.
                if (dirty || a.text.Length == 0) a.text = current + "/" + max;
                // With both labels on, each moves half its height plus 1 away from the bar's
                // centre line: at size 14 the value sits 8 units up and the percentage 8 down; a
                // label shown alone stays centred.
                Place(a, bar, percent ? (sizeA + 2f) * 0.5f : 0f, sizeA);
                a.gameObject.SetActive(true);
            }
            else if (_value) _value.gameObject.SetActive(false);

            if (percent)
            {
                TextMeshProUGUI b = Ensure(bar, PercentName, ref _percent);
                if (dirty || b.text.Length == 0) b.text = pct + "%";
                Place(b, bar, value ? -(sizeB + 2f) * 0.5f : 0f, sizeB);
                b.gameObject.SetActive(true);
            }
            else if (_percent) _percent.gameObject.SetActive(false);
        }

        /// <summary>
        /// A null entry falls back to the given size, and the result is clamped to 8..32, so a
        /// configured 40 becomes 32.
        /// </summary>
        private static float Size(ConfigEntry<float> entry, float fallback)
        {
            return Mathf.Clamp(entry != null ? entry.Value : fallback, 8f, 32f);
        }

        private static RectTransform Bar()
        {
            if (_bar) return _bar;
            // Between scans a missing bar returns null, which makes AfterCrosshair hide the labels
            // for that frame.
            if (Time.unscaledTime < _nextBarScan) return null;
            _nextBarScan = Time.unscaledTime + 2f;

            RectTransform[] all = Object.FindObjectsOfType<RectTransform>();
            for (int i = 0; i < all.Length; i++)
                if (all[i].name == "piecehp") { _bar = all[i]; return _bar; }
            return null;
        }

        private static TextMeshProUGUI Ensure(RectTransform bar, string name, ref TextMeshProUGUI slot)
        {
            if (slot) return slot;

            // Reuse a label already left under the bar's parent.
            Transform existing = bar.parent.Find(name);
            // Find checks only direct children of the parent, by exact name.
            GameObject go = existing ? existing.gameObject : new GameObject(name);
            // Passing false keeps the new object's local values instead of converting its world
            // position.
            if (!existing) go.transform.SetParent(bar.parent, false);

            TmpFont.Ensure();
            TextMeshProUGUI t = go.GetComponent<TextMeshProUGUI>();
            if (!t) t = go.AddComponent<TextMeshProUGUI>();
            TmpFont.Apply(t);
            // If no font is set by this point, the HUD's hover-name font is used as a fallback.
            if (t.font == null && Hud.instance != null && Hud.instance.m_hoverName != null
                    && Hud.instance.m_hoverName.font != null)
                t.font = Hud.instance.m_hoverName.font;

            t.alignment = TextAlignmentOptions.MidlineRight;
            // Parchment cream.
            t.color = new Color(0.91f, 0.77f, 0.42f, 1f);
            t.enableWordWrapping = false;
            t.overflowMode = TextOverflowModes.Overflow;
            t.raycastTarget = false;

            slot = t;
            return t;
        }

        // Right-aligned just left of the bar, shifted up or down by y.
        private static void Place(TextMeshProUGUI label, RectTransform bar, float y, float size)
        {
            RectTransform r = label.rectTransform;
            r.anchorMin = bar.anchorMin;
            r.anchorMax = bar.anchorMax;
            r.pivot = new Vector2(1f, 0.5f);

            // This is the bar's left edge in its anchored space, less a 4-unit gap: a bar at x 0,
            // 200 wide, pivot 0.5 gives -104, and the label's right edge (pivot x 1) is placed
            // there.
            float left = bar.anchoredPosition.x - bar.rect.width * bar.pivot.x - 4f;
            r.anchoredPosition = new Vector2(left, bar.anchoredPosition.y + y);
            r.sizeDelta = new Vector2(180f, size + 6f);
            label.fontSize = size;
        }

        private static void Hide()
        {
            if (_value && _value.gameObject.activeSelf) _value.gameObject.SetActive(false);
            if (_percent && _percent.gameObject.activeSelf) _percent.gameObject.SetActive(false);
        }
    }
}
