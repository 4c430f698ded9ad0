/*
 * Each call to Tick shows or hides a hull meter for the ship the local player controls. When the
 * meter can be shown, it builds the bar and label once, sets the fill, colour and "hp/max" text
 * from the ship's WearNTear, then parents and positions the meter just under a wind element. That
 * wind element is either an optional SeneaL HUD element found by reflection or the Hud's own
 * arrow. It hides the meter whenever the ship, the config switch or the wind element is missing.
 * All state is static and shared across calls: the created UI objects, the last text values and
 * the reflection lookups.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CyveTix
{
    // The hull of the ship the local player is steering, shown as a coloured
    // bar just below the wind indicator, with an optional "hp/max" readout
    // underneath it.
    //
    // Colour is by how much of the hull is left: above half it is green,
    // between half and a quarter yellow, below a quarter red.
    internal static class ShipHealthMeter
    {
        const string RootName = "CyveTix_ShipHealth";

        // 6 px below the wind arrow, before the numbers strip is added on.
        const float Gap = 6f;
        /// <summary>
        /// Bar width in px, which Place also uses as the whole meter's width.
        /// </summary>
        const float BarW = 84f;
        const float BarH = 8f;
        // 1 px between the bar and the numbers below it.
        const float NumGap = 1f;
        /// <summary>
        /// Height of the numbers strip; with BarH and NumGap the meter is 8 + 1 + 12 = 21 px tall
        /// when numbers show, else 8.
        /// </summary>
        const float LabelH = 12f;

        /// <summary>
        /// Backdrop colour of the bar, slightly translucent at alpha 0.82.
        /// </summary>
        static readonly Color Track = new Color(0.08f, 0.07f, 0.05f, 0.82f);
        static readonly Color Good = new Color(0.45f, 0.82f, 0.38f, 1f);
        static readonly Color Warn = new Color(0.95f, 0.75f, 0.22f, 1f);
        static readonly Color Bad = new Color(0.9f, 0.28f, 0.2f, 1f);
        static readonly Color LabelColor = new Color(0.91f, 0.77f, 0.42f, 1f);

        /// <summary>
        /// Built by Ensure and reused across ticks; if Unity destroys it, Ensure builds a new one.
        /// </summary>
        static RectTransform _root;
        static Image _fill;
        static TMPro.TextMeshProUGUI _label;
        /// <summary>
        /// Start at int.MinValue so the first shown value differs from them and forces the label
        /// text to be written.
        /// </summary>
        static int _shownHp = int.MinValue;
        static int _shownMax = int.MinValue;

        // Lazily-resolved SeneaL HUD refs -- none of these exist unless that
        // HUD is actually installed, so every path below silently keeps using
        // the vanilla Hud.instance fields instead.
        static PropertyInfo _shipProp;
        static PropertyInfo _windProp;
        static PropertyInfo _windShownProp;
        /// <summary>
        /// Set on the first SeneaLWind call, before the lookup, so the types are looked up only
        /// once even when they are absent.
        /// </summary>
        static bool _looked;

        public static void Tick()
        {
            // A missing config entry turns the meter off, while a missing numbers entry (below)
            // leaves the numbers on.
            bool enabled = CyveTixPlugin.ShowShipHealth != null && CyveTixPlugin.ShowShipHealth.Value;
            Player p = Player.m_localPlayer;
            Ship ship = p != null ? p.GetControlledShip() : null;
            WearNTear wnt = ship != null ? ship.GetComponent<WearNTear>() : null;
            if (!enabled || wnt == null || wnt.m_health <= 0f)
            {
                Hide();
                return;
            }

            // Both visibility checks run before Ensure, so no UI objects are built while there is
            // nothing to show.
            RectTransform wind = WindAnchor();
            if (wind == null || !wind.gameObject.activeInHierarchy)
            {
                Hide();
                return;
            }

            Ensure();
            if (_root == null) { return; }

            // Example: pct 0.4 and m_health 1000 give hp 400 and max 1000, shown as "400/1000" in
            // yellow.
            float pct = Mathf.Clamp01(wnt.GetHealthPercentage());
            int hp = Mathf.CeilToInt(pct * wnt.m_health);
            int max = Mathf.CeilToInt(wnt.m_health);

            _fill.fillAmount = pct;
            // Thresholds are strict, so exactly 0.5 is yellow and exactly 0.25 is red.
            _fill.color = pct > 0.5f ? Good : pct > 0.25f ? Warn : Bad;

            bool numbers = CyveTixPlugin.ShowShipHealthNumbers == null || CyveTixPlugin.ShowShipHealthNumbers.Value;
            if (_label != null)
            {
                if (numbers)
                {
                    // Text is assigned only when hp or max changed since the last write.
                    if (hp != _shownHp || max != _shownMax)
                    {
                        _label.text = hp + "/" + max;
                        _shownHp = hp;
                        _shownMax = max;
                    }
                    if (!_label.gameObject.activeSelf) { _label.gameObject.SetActive(true); }
                }
                else if (_label.gameObject.activeSelf)
                {
                    _label.gameObject.SetActive(false);
                }
            }

            // Runs on every visible tick, so the meter follows the wind element when it moves or
            // resizes.
            Place(wind, numbers);
            if (!_root.gameObject.activeSelf) { _root.gameObject.SetActive(true); }
        }

        /// <summary>
        /// Returns the SeneaL element only while it is active. Otherwise it returns the Hud arrow
        /// only while both the ship HUD root and the arrow are active. A null result makes Tick
        /// hide the meter.
        /// </summary>
        static RectTransform WindAnchor()
        {
            RectTransform sn = SeneaLWind();
            if (sn != null && sn.gameObject.activeInHierarchy) { return sn; }
            Hud h = Hud.instance;
            if (h == null || h.m_shipHudRoot == null || !h.m_shipHudRoot.activeInHierarchy) { return null; }
            // Only while the arrow itself is actually up.
            if (h.m_shipWindIndicatorRoot != null && h.m_shipWindIndicatorRoot.gameObject.activeInHierarchy) { return h.m_shipWindIndicatorRoot; }
            return null;
        }

        static RectTransform SeneaLWind()
        {
            if (!_looked)
            {
                _looked = true;
                // An unknown type name yields null, which leaves the matching properties null and
                // disables this path.
                Type root = AccessTools.TypeByName("SeneaLUI.Hud.HudRoot");
                Type view = AccessTools.TypeByName("SeneaLUI.Hud.ShipView");
                _shipProp = root == null ? null : AccessTools.Property(root, "Ship");
                _windProp = view == null ? null : AccessTools.Property(view, "Wind");
                _windShownProp = view == null ? null : AccessTools.Property(view, "WindShown");
            }
            if (_shipProp == null || _windProp == null) { return null; }
            // Ship is read as a static property, so null is passed as the instance.
            object sv = _shipProp.GetValue(null, null);
            if (sv == null) { return null; }
            if (_windShownProp != null)
            {
                object shown = _windShownProp.GetValue(sv, null);
                // A missing or non-bool WindShown value counts as shown.
                if (shown is bool && !(bool)shown) { return null; }
            }
            return _windProp.GetValue(sv, null) as RectTransform;
        }

        static void Ensure()
        {
            // Unity's bool conversion is false for a destroyed object, so a destroyed root is
            // rebuilt.
            if (_root) { return; }
            GameObject go = new GameObject(RootName, typeof(RectTransform));
            _root = go.GetComponent<RectTransform>();
            // Layer 5 is Unity's built-in UI layer; the children copy it.
            go.layer = 5;

            // Track = the bar backdrop; fill = a 1px-inset filled image
            // anchored to the track itself.
            Image track = ImageOn(go.transform, "track");
            track.color = Track;
            RectTransform trackRt = track.rectTransform;
            // The track stretches across the root's width, pinned to its top, and is BarH tall.
            trackRt.anchorMin = new Vector2(0f, 1f);
            trackRt.anchorMax = new Vector2(1f, 1f);
            trackRt.pivot = new Vector2(0.5f, 1f);
            trackRt.anchoredPosition = Vector2.zero;
            trackRt.sizeDelta = new Vector2(0f, BarH);

            _fill = ImageOn(trackRt, "fill");
            _fill.type = Image.Type.Filled;
            _fill.fillMethod = Image.FillMethod.Horizontal;
            _fill.fillOrigin = (int)Image.OriginHorizontal.Left;
            _fill.fillAmount = 1f;
            RectTransform fillRt = _fill.rectTransform;
            fillRt.anchorMin = Vector2.zero;
            fillRt.anchorMax = Vector2.one;
            // Insets the fill 1 px on every side, so a strip of track shows around it as a border.
            fillRt.offsetMin = new Vector2(1f, 1f);
            fillRt.offsetMax = new Vector2(-1f, -1f);

            TmpFont.Ensure();
            GameObject lbl = new GameObject("label", typeof(RectTransform));
            lbl.transform.SetParent(go.transform, false);
            lbl.layer = go.layer;
            _label = lbl.AddComponent<TMPro.TextMeshProUGUI>();
            TmpFont.Apply(_label);
            _label.alignment = TMPro.TextAlignmentOptions.Center;
            _label.color = LabelColor;
            _label.fontSize = 11f;
            _label.enableWordWrapping = false;
            _label.overflowMode = TMPro.TextOverflowModes.Overflow;
            _label.raycastTarget = false;
            RectTransform lblRt = _label.rectTransform;
            lblRt.anchorMin = new Vector2(0f, 1f);
            lblRt.anchorMax = new Vector2(1f, 1f);
            lblRt.pivot = new Vector2(0.5f, 1f);
            // Puts the label's top BarH + NumGap = 9 px below the root's top, directly under the
            // track.
            lblRt.anchoredPosition = new Vector2(0f, -(BarH + NumGap));
            lblRt.sizeDelta = new Vector2(0f, LabelH);
        }

        static Image ImageOn(Transform parent, string name)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            go.layer = parent.gameObject.layer;
            Image img = go.AddComponent<Image>();
            img.sprite = CharacterExtras.PixelSprite();
            img.raycastTarget = false;
            return img;
        }

        // Sits beside the wind arrow under the same parent, Gap px below it --
        // either the vanilla arrow or the SeneaL wind element, whichever is on
        // screen. No scaling of its own: it shares the arrow's parent and
        // anchors, so it follows whatever scale that parent carries.
        static void Place(RectTransform wind, bool numbers)
        {
            // The root is 21 px tall with numbers and 8 px without; the label is not resized.
            float totalH = BarH + (numbers ? (NumGap + LabelH) : 0f);
            _root.sizeDelta = new Vector2(BarW, totalH);

            // Uses the wind element's parent unless it has none. Then it falls back to the ship
            // HUD root, or finally the wind element itself.
            Transform target = wind.parent != null && wind.parent != wind
                ? wind.parent
                : (Hud.instance != null && Hud.instance.m_shipHudRoot != null ? Hud.instance.m_shipHudRoot.transform : wind);
            // Reparents only when the target changed, copying the new parent's layer onto the
            // root.
            if (_root.parent != target)
            {
                _root.SetParent(target, worldPositionStays: false);
                _root.gameObject.layer = target.gameObject.layer;
            }
            _root.localRotation = Quaternion.identity;
            // Rotation and scale are reset after any reparenting, so only the parent's own
            // transform applies.
            _root.localScale = Vector3.one;

            _root.anchorMin = wind.anchorMin;
            _root.anchorMax = wind.anchorMax;
            _root.pivot = new Vector2(0.5f, 1f);
            Vector2 ws = wind.rect.size;
            Vector2 wp = wind.pivot;
            Vector2 wa = wind.anchoredPosition;
            // Example: wind pivot (0.5, 0.5), size 40×40, anchoredPosition (100, −50) gives x =
            // 100 (its centre) and y = −70 (its bottom edge). The root's top then sits at −76.
            float x = wa.x + (0.5f - wp.x) * ws.x;
            float y = wa.y - wp.y * ws.y;
            _root.anchoredPosition = new Vector2(x, y - Gap);
        }

        static void Hide()
        {
            _shownHp = int.MinValue;
            _shownMax = int.MinValue;
            // Hiding only deactivates the root and keeps the objects for reuse. The cleared
            // sentinels force the label to be rewritten when it shows again.
            if (_root && _root.gameObject.activeSelf) { _root.gameObject.SetActive(false); }
        }
    }
}
