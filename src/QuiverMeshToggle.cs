using System;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CyveTix
{
    /// <summary>
    /// A visibility toggle for the equipped quiver's visual mesh (the model strapped on the
    /// player's back): a small button that shows/hides only the renderers, leaving the rest of
    /// the equipped-quiver handling alone. No-op without Quiver+BetterArchery.
    ///
    /// Placement: driven off TalmeVik-UI's PlaceFootLabels + Tick postfixes; the button sits right of
    /// _quiverTitle and is visible exactly when the title is.
    ///
    /// Visibility: BetterArchery rebuilds the quiver visual on its own, so the state is
    /// re-applied after each BA visual rebuild and periodically from Tick().
    /// Show restores each renderer to enabled, never reads the state back.
    /// </summary>
    internal static class QuiverMeshToggle
    {
        // Config setting (false = hide the quiver mesh).
        public static ConfigEntry<bool> ShowQuiverMesh;

        /// <summary>
        /// Fixed name so a copy left under a rebuilt panel can be found by name and destroyed
        /// before a new one is made.
        /// </summary>
        private const string ButtonName = "CyveTix_QuiverMesh";
        private const float Icon = 18f;     // the arrow icon column (left)
        private const float Height = 20f;
        private const float Pad = 6f;       // gap after the "Quiver" title
        private const float Inner = 4f;     // icon→caption gap

        private static System.Reflection.FieldInfo _quiverTitle;
        // Static fields of BetterArchery, discovered once: the quiver GameObject and the
        // collection of quiver instances.
        private static System.Reflection.FieldInfo _baGo;
        private static System.Reflection.FieldInfo _baInstances;
        /// <summary>
        /// Set on the first lookup whether or not BetterArchery's fields resolve, so a failed
        /// lookup is never retried.
        /// </summary>
        private static bool _baLookup;
        private static RectTransform _btn;
        private static Image _icon;
        private static TMPro.TextMeshProUGUI _caption;
        // Instance id of the local player the toggle was last applied for (0 = none).
        private static int _playerId;

        // ---------------- install ----------------

        public static void Apply(HarmonyLib.Harmony harmony)
        {
            // InventoryView private members — "TalmeVik-UI" first; fallback = any loaded assembly.
            Type iv = ModTypes.Find("TalmeVik-UI", "SeneaLUI.Inv.InventoryView")
                      ?? ModTypes.FindAny("SeneaLUI.Inv.InventoryView");
            // Without InventoryView nothing is patched, the BetterArchery hooks included, so the
            // toggle stays inert.
            if (iv == null)
            {
                ModTypes.LogMissing("QuiverMeshToggle", "SeneaLUI.Inv.InventoryView");
                return;
            }

            _quiverTitle = ModTypes.DeclaredField(iv, "_quiverTitle");
            System.Reflection.MethodInfo labels = ModTypes.DeclaredMethod(iv, "PlaceFootLabels");
            // The bool overload is preferred because AfterTick reads that argument to decide
            // whether to place the button.
            System.Reflection.MethodInfo tick = ModTypes.DeclaredMethod(iv, "Tick", typeof(bool)) ?? ModTypes.DeclaredMethod(iv, "Tick");

            // A missing Tick is tolerated; the button is then placed only from PlaceFootLabels.
            if (_quiverTitle == null || labels == null)
            {
                ModTypes.LogMissing("QuiverMeshToggle", "InventoryView._quiverTitle / PlaceFootLabels");
                return;
            }

            try
            {
                harmony.Patch(labels, postfix: new HarmonyMethod(
                    typeof(QuiverMeshToggle), nameof(AfterLabels)));
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError("[TalmeVik HUD Layout] QuiverMeshToggle: PlaceFootLabels " + ex.Message);
            }

            if (tick != null)
            {
                try
                {
                    // A Tick without the open flag places on every call, as PlaceFootLabels does.
                    harmony.Patch(tick, postfix: new HarmonyMethod(typeof(QuiverMeshToggle),
                        tick.GetParameters().Length == 0 ? nameof(AfterLabels) : nameof(AfterTick)));
                }
                catch (Exception ex)
                {
                    UnityEngine.Debug.LogError("[TalmeVik HUD Layout] QuiverMeshToggle: Tick " + ex.Message);
                }
            }

            // BA's visual methods: prefer BetterArchery.Patches, fall back to BetterArchery.BetterArchery.
            Type baType = ModTypes.Find("BetterArchery", "BetterArchery.BetterArchery")
                          ?? ModTypes.FindAny("BetterArchery.BetterArchery");
            // When neither Patches type resolves, the methods are looked up on
            // BetterArchery.BetterArchery itself.
            Type host = ModTypes.Find("BetterArchery", "BetterArchery.Patches") ?? ModTypes.FindAny("BetterArchery.Patches") ?? baType;
            if (host == null)
            {
                ModTypes.LogMissing("QuiverMeshToggle", "BetterArchery.BetterArchery");
                return;
            }

            // Every overload with one of these names is patched, each in its own try, so one
            // failing signature does not stop the rest.
            foreach (System.Reflection.MethodInfo m in host.GetMethods(
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static
                | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
            {
                if (m.Name != "CreateOrUpdateQuiverVisual"
                    && m.Name != "ApplyQuiverTransform"
                    && m.Name != "RefreshQuiverVisualTransforms")
                    continue;
                try
                {
                    harmony.Patch(m, postfix: new HarmonyMethod(typeof(QuiverMeshToggle), nameof(AfterBaVisual)));
                }
                catch
                {
                }
            }
        }

        private static bool Shown()
        {
            // Before the config entry is bound, the mesh counts as shown.
            return ShowQuiverMesh == null || ShowQuiverMesh.Value;
        }

        private static void AfterBaVisual()
        {
            // Forced because a rebuild can bring back enabled renderers while the setting has not
            // changed.
            ApplyMesh(true);
        }

        // ---------------- patched members ----------------

        private static void AfterLabels(object __instance)
        {
            try { PlaceButton(__instance); } catch { }
        }

        private static void AfterTick(object __instance, bool __0)
        {
            try
            {
                // A false tick argument skips placement for that call.
                if (__instance == null || !__0) return;
                PlaceButton(__instance);
            }
            catch
            {
            }
        }

        /// <summary>Main-thread tick: re-applies the mesh toggle (BA may re-enable the
        /// quiver visual on its own).</summary>
        public static void Tick()
        {
            try { ApplyMesh(false); } catch { }
        }

        // ---------------- button ----------------

        private static void PlaceButton(object view)
        {
            TextMeshProUGUI title = _quiverTitle.GetValue(view) as TextMeshProUGUI;
            if (title == null) return;
            // activeInHierarchy also goes false when any parent of the title is inactive, and the
            // button follows.
            bool shown = title.gameObject.activeInHierarchy;   // follows the title's own visibility
            if (!EnsureButton(title.rectTransform.parent as RectTransform)) return;
            if (_btn.gameObject.activeSelf != shown) _btn.gameObject.SetActive(shown);
            if (!shown) return;

            // Refresh the mesh first so preferredWidth matches the current title text.
            title.ForceMeshUpdate();
            float w = Mathf.Max(8f, title.preferredWidth);
            RectTransform rt = title.rectTransform;
            Vector2 a = rt.anchoredPosition;
            _btn.anchorMin = rt.anchorMin;
            _btn.anchorMax = rt.anchorMax;
            _btn.pivot = new Vector2(0f, 0.5f);
            // Left edge sits just past the title's text. Title at x=10 with width 50 puts it at
            // 10+50+6 = 66; a title height of 24 lowers it by 6.
            _btn.anchoredPosition = new Vector2(a.x + w + Pad, a.y - rt.sizeDelta.y * 0.25f);
            // Brighter tint and caption colours while the mesh is shown, dimmer ones while it is
            // hidden.
            Color tint = new Color(0.70f, 0.62f, 0.42f, 0.90f);
            Color off = new Color(0.48f, 0.45f, 0.38f, 0.75f);
            Color capOn = new Color(0.55f, 0.48f, 0.34f, 0.82f);
            Color capOff = new Color(0.42f, 0.40f, 0.34f, 0.70f);
            if (_icon != null) _icon.color = Shown() ? tint : off;
            if (_caption != null)
            {
                string want = Shown() ? "Hide Quiver" : "Show Quiver";
                // Assign only on change so the text is not re-laid out on every tick.
                if (_caption.text != want) _caption.text = want;
                _caption.color = Shown() ? capOn : capOff;
                if (title.font != null)
                {
                    // Borrow the title's font and material so the caption matches it.
                    _caption.font = title.font;
                    if (title.fontSharedMaterial != null) _caption.fontSharedMaterial = title.fontSharedMaterial;
                }
                _caption.ForceMeshUpdate();
                float capW = Mathf.Max(48f, _caption.preferredWidth);
                // Icon, gap, caption and right margin: a caption 60 wide gives 18+4+60+4 = 86.
                // Captions are never counted narrower than 48, so the width is at least 74.
                _btn.sizeDelta = new Vector2(Icon + Inner + capW + 4f, Height);
            }
        }

        private static bool EnsureButton(RectTransform parent)
        {
            if (parent == null) return false;
            // A different parent means the panel was rebuilt, so the button is made again under
            // the new one.
            if (_btn != null && _btn.parent == parent && _caption != null) return true;
            Transform stale = parent.Find(ButtonName);
            if (stale != null) UnityEngine.Object.Destroy(stale.gameObject);   // panel rebuilt — rebuild ours too

            GameObject go = new GameObject(ButtonName, typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);
            _btn = go.GetComponent<RectTransform>();
            // Placeholder width; PlaceButton resizes once the caption is measured.
            _btn.sizeDelta = new Vector2(120f, Height);
            Image img = go.GetComponent<Image>();
            img.color = new Color(0.12f, 0.11f, 0.09f, 0.70f);   // resting panel chip
            img.raycastTarget = true;
            Button btn = go.GetComponent<Button>();
            btn.targetGraphic = img;
            btn.onClick.AddListener(OnClick);

            // Arrow icon from TalmeVik-UI's icon set ("quiver"); fallback: "arrow".
            GameObject io = new GameObject("icon", typeof(RectTransform), typeof(Image));
            io.transform.SetParent(go.transform, false);
            RectTransform ir = io.GetComponent<RectTransform>();
            ir.anchorMin = new Vector2(0f, 0.5f);
            ir.anchorMax = new Vector2(0f, 0.5f);
            ir.pivot = new Vector2(0f, 0.5f);
            ir.anchoredPosition = new Vector2(4f, 0f);
            ir.sizeDelta = new Vector2(Icon, Icon);
            _icon = io.GetComponent<Image>();
            _icon.raycastTarget = false;
            _icon.preserveAspect = true;
            Sprite sp = null;
            try { sp = SeneaLUI.Theme.Icons.Get("quiver") ?? SeneaLUI.Theme.Icons.Get("arrow"); }
            catch { }
            _icon.sprite = sp;
            // The caption keeps its offset past the icon column even when the icon is hidden.
            _icon.enabled = sp != null;   // no sprite: hide the icon

            GameObject tg = new GameObject("t", typeof(RectTransform));
            tg.transform.SetParent(go.transform, false);
            _caption = tg.AddComponent<TextMeshProUGUI>();
            TmpFont.Ensure();
            TmpFont.Apply(_caption);
            _caption.fontSize = 12f;
            _caption.alignment = TextAlignmentOptions.Left;
            _caption.textWrappingMode = TextWrappingModes.NoWrap;
            _caption.overflowMode = TextOverflowModes.Overflow;
            _caption.raycastTarget = false;
            _caption.text = "Hide Quiver";
            RectTransform cr = _caption.rectTransform;
            cr.anchorMin = new Vector2(0f, 0f);
            cr.anchorMax = new Vector2(1f, 1f);
            cr.offsetMin = new Vector2(Icon + Inner, 0f);   // left edge after the icon
            cr.offsetMax = new Vector2(-4f, 0f);
            return true;
        }

        private static void OnClick()
        {
            // Without a bound config entry a click changes nothing.
            if (ShowQuiverMesh == null) return;
            ShowQuiverMesh.Value = !ShowQuiverMesh.Value;
            ApplyMesh(true);   // apply immediately (BA's own postfixes may re-enable it a frame later)
        }

        /// <summary>
        /// Starts true, matching a mesh that is visible by default.
        /// </summary>
        private static bool _appliedShow = true;   // default-ON mesh assumed

        /// <summary>Visual-mesh visibility. Applies when forced (BA visual postfixes, click,
        /// new local player), when ShowQuiverMesh changed since the last apply, or every
        /// 8th frame otherwise.</summary>
        private static void ApplyMesh(bool force)
        {
            bool show = Shown();
            Player lp = Player.m_localPlayer;
            // Clearing the id makes the next local player that appears trigger a forced apply.
            if (!lp) { if (_playerId != 0) _playerId = 0; return; }
            int pid = lp.GetInstanceID();
            if (pid != _playerId) { _playerId = pid; _appliedShow = !show; force = true; }   // new local player: force one apply
            // Unforced and unchanged, it runs only on frames divisible by 8: frame 16 applies, 17
            // to 23 skip.
            if (!force && show == _appliedShow && Time.frameCount % 8 != 0) return;
            _appliedShow = show;

            DiscoverBa();
            // BetterArchery's quiver GameObject and its quiver instances.
            SetGo(_baGo != null ? _baGo.GetValue(null) as GameObject : null, show);
            SetCollection(_baInstances != null ? _baInstances.GetValue(null) : null, show);
            // Name-match fallback on the player's equipment visuals.
            VisEquipment visEquipment = lp.GetComponentInChildren<VisEquipment>(true);
            if (visEquipment == null) return;

            // Inactive renderers are included so hidden children already carry the state when they
            // are activated.
            Renderer[] renderers = visEquipment.transform.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer r = renderers[i];
                // Matches on the renderer's own name or on any of its five nearest ancestors.
                if (r == null || !NameLooksLikeQuiver(r.transform)) continue;        // not a quiver renderer
                // Layer 5 is Unity's built-in UI layer.
                if (r.gameObject.layer == 5) continue;                               // UI

                if (r.enabled != show) r.enabled = show;
            }
        }

        // True when the transform or one of its first five ancestors is named like a quiver.
        private static bool NameLooksLikeQuiver(Transform t)
        {
            // Depth 0 is the transform itself, so six names are checked in all.
            for (int depth = 0; depth < 6 && t != null; depth++, t = t.parent)
            {
                string n = t.name;
                if (!string.IsNullOrEmpty(n)
                    && n.IndexOf("quiver", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        private static void DiscoverBa()
        {
            if (_baLookup) return;
            _baLookup = true;
            // BetterArchery.BetterArchery.QuiverGO and the QuiverInstances collection
            // (BetterArchery.Patches first). When neither resolves, only the name-match
            // fallback applies.
            Type baType = ModTypes.Find("BetterArchery", "BetterArchery.BetterArchery")
                       ?? ModTypes.FindAny("BetterArchery.BetterArchery");
            Type patchesType = ModTypes.Find("BetterArchery", "BetterArchery.Patches")
                       ?? ModTypes.FindAny("BetterArchery.Patches");
            if (baType != null)
                _baGo = ModTypes.FirstField(baType, "QuiverGO", "QuiverInstance");
            _baInstances = ModTypes.FirstField(patchesType, "QuiverInstances")
                           ?? ModTypes.FirstField(baType, "QuiverInstances", "QuiverInstance");
            // Logged only when BetterArchery is present but neither field resolves; without
            // BetterArchery nothing is logged.
            if (_baGo == null && _baInstances == null && baType != null)
                ModTypes.LogMissing("QuiverMeshToggle", "QuiverGO / QuiverInstances");
        }

        /// <summary>Renderer state for one BA quiver bag (a GameObject, or anything
        /// enumerable of GameObjects/DictionaryEntries/KeyValuePairs).</summary>
        private static void SetCollection(object bag, bool show)
        {
            if (bag == null) return;
            GameObject go = bag as GameObject;
            // A single GameObject is handled directly rather than enumerated.
            if (go != null) { SetGo(go, show); return; }
            System.Collections.IEnumerable en = bag as System.Collections.IEnumerable;
            if (en == null) return;
            foreach (object o in en)
            {
                GameObject g = o as GameObject;
                if (g != null)
                {
                    SetGo(g, show);
                }
                else if (o is System.Collections.DictionaryEntry)          // non-generic dictionaries
                {
                    // Only the value is used; keys are ignored.
                    SetGo(((System.Collections.DictionaryEntry)o).Value as GameObject, show);
                }
                else if (o != null)
                {
                    Type vt = o.GetType();
                    // The pair's type arguments are not known here, so Value is read by
                    // reflection. Items that are not GameObjects are skipped.
                    if (vt.IsGenericType && vt.GetGenericTypeDefinition() == typeof(System.Collections.Generic.KeyValuePair<,>))
                        SetGo(vt.GetProperty("Value")?.GetValue(o, null) as GameObject, show);
                }
            }
        }

        private static void SetGo(GameObject go, bool show)
        {
            if (go == null) return;
            // Inactive children are included so their state is already set when they are
            // activated.
            Renderer[] rs = go.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < rs.Length; i++)
            {
                if (rs[i] != null && rs[i].enabled != show) rs[i].enabled = show;
            }
        }
    }
}
