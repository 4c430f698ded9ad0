/*
 * Adds a clickable Hide/Show Backpack button beside the backpack container title in the SeneaL-UI
 * inventory, and enables or disables the backpack renderers on the local player's model. Apply
 * finds the host types and methods by reflection and attaches Harmony postfixes. Layout and tick
 * postfixes on the inventory and container views place the button. Postfixes on shoulder, cape and
 * backpack equipment methods reapply the mesh state with force. One shared button, icon and
 * caption live in static fields; EnsureButton rebuilds them when the title's parent changes.
 * Toggle flips the config entry, and ApplyMesh writes renderer state, throttling itself by player
 * identity and frame count.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CyveTix
{
    /// <summary>
    /// Hide/Show Backpack next to the backpack name; toggles the worn model only.
    /// Config: ShowBackpackMesh. Icon: SeneaL-UI backpack or cape.
    /// </summary>
    internal static class BackpackMeshToggle
    {
        /// <summary>
        /// Shown treats a null entry as shown, and Toggle does nothing while it is null.
        /// </summary>
        public static ConfigEntry<bool> ShowBackpackMesh;
        const string ButtonName = "CyveTix_BackpackMesh";
        /// <summary>
        /// Sizes in UI units: icon side, button height, gap after the title text, and inner padding
        /// used to compute the button width in PlaceButton.
        /// </summary>
        const float Icon = 18f, Height = 20f, Pad = 6f, Inner = 4f;

        /// <summary>
        /// Reflected ContainerView fields. Any of them may stay null when not found, and Field and
        /// Docked then yield null or false instead of throwing.
        /// </summary>
        static FieldInfo _title, _sub, _docked;
        static Type _containerView;
        /// <summary>
        /// Last visibility written to the renderers. ApplyMesh sets it to the opposite of the
        /// wanted state when the player changes, so the next pass cannot be skipped.
        /// </summary>
        static bool _appliedShow = true;
        /// <summary>
        /// The single live button. EnsureButton replaces it, and DestroyStrays spares only this
        /// instance.
        /// </summary>
        static RectTransform _btn;
        static Image _icon;
        static TextMeshProUGUI _caption;
        /// <summary>
        /// Instance ID of the local player last handled; 0 means no player is present.
        /// </summary>
        static int _playerId;

        public static void Apply(Harmony harmony)
        {
            // Tries the plugin-qualified lookup first, then any loaded assembly.
            Type iv = ModTypes.Find("SeneaL-UI", "SeneaLUI.Inv.InventoryView")
                ?? ModTypes.FindAny("SeneaLUI.Inv.InventoryView");
            if (iv == null)
            {
                ModTypes.LogMissing("BackpackMeshToggle", "SeneaLUI.Inv.InventoryView");
                return;
            }

            // Any of these lookups may return null; Patch skips a null method, so missing hooks
            // simply do nothing.
            MethodInfo footLabels = ModTypes.DeclaredMethod(iv, "PlaceFootLabels");
            MethodInfo tick = ModTypes.DeclaredMethod(iv, "Tick", typeof(bool))
                ?? ModTypes.DeclaredMethod(iv, "Tick");
            MethodInfo footer = ModTypes.FirstMethod(iv, "PlaceFooter", "LayoutFooter");
            MethodInfo pov = ModTypes.DeclaredMethod(iv, "PlacePovTitles");

            Patch(harmony, footLabels, "AfterLayout", "PlaceFootLabels");
            Patch(harmony, footer, "AfterLayout", footer != null ? footer.Name : "PlaceFooter");
            Patch(harmony, pov, "AfterLayout", "PlacePovTitles");
            // A Tick without the open flag places on every call, as PlaceFootLabels does.
            Patch(harmony, tick, tick != null && tick.GetParameters().Length == 0 ? "AfterLayout" : "AfterTick", "Tick");
            // The warning only covers the three layout hooks; finding Tick alone still logs it.
            if (footLabels == null && footer == null && pov == null)
                ModTypes.LogMissing("BackpackMeshToggle", "InventoryView footer layout");

            _containerView = ModTypes.Find("SeneaL-UI", "SeneaLUI.Inv.ContainerView")
                ?? ModTypes.FindAny("SeneaLUI.Inv.ContainerView");
            if (_containerView != null)
            {
                _title = ModTypes.DeclaredField(_containerView, "_title");
                _sub = ModTypes.DeclaredField(_containerView, "_sub");
                _docked = ModTypes.DeclaredField(_containerView, "_docked");
                UnityEngine.Debug.Log("[SeneaL HUD Layout] Backpack button: ContainerView title="
                    + (_title != null) + " sub=" + (_sub != null) + " docked=" + (_docked != null));
                // GetMethods without DeclaredOnly also returns inherited methods, so inherited
                // Tick or Place* methods get the container postfix too.
                foreach (MethodInfo m in _containerView.GetMethods(
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    if (m.Name == "Tick" || m.Name == "Place" || m.Name.StartsWith("Place", StringComparison.Ordinal))
                        Patch(harmony, m, "AfterContainer", "ContainerView." + m.Name);
                }
            }

            // After the game rebuilds shoulder or cape visuals, those renderers may be enabled
            // again, so AfterVis reapplies the hidden state with force.
            foreach (MethodInfo m in typeof(VisEquipment).GetMethods(
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                if (m.Name.StartsWith("Set", StringComparison.Ordinal) || m.Name.StartsWith("Attach", StringComparison.Ordinal))
                {
                    if (m.Name.IndexOf("Shoulder", StringComparison.OrdinalIgnoreCase) >= 0
                        || m.Name.IndexOf("Cape", StringComparison.OrdinalIgnoreCase) >= 0)
                        Patch(harmony, m, "AfterVis", m.Name);
                }
            }

            // AdventureBackpacks is optional; the helper class is tried before the plugin class.
            Type bone = ModTypes.Find("AdventureBackpacks", "Vapok.Common.Tools.BoneReorder");
            Type ab = ModTypes.Find("AdventureBackpacks", "AdventureBackpacks.AdventureBackpacks")
                ?? ModTypes.FindAny("AdventureBackpacks.AdventureBackpacks", "AdventureBackpacks.Plugin");
            MethodInfo equipmentChanged = ModTypes.DeclaredMethod(bone, "ApplyOnEquipmentChanged")
                ?? ModTypes.FirstMethod(ab, "ApplyOnEquipmentChanged");
            // Returning here is harmless because this hook is the last step of Apply; the warning
            // appears only when the mod seems installed.
            if (equipmentChanged == null)
            {
                if (ab != null || bone != null)
                    ModTypes.LogMissing("BackpackMeshToggle", "ApplyOnEquipmentChanged");
                return;
            }
            Patch(harmony, equipmentChanged, "AfterVis", equipmentChanged.DeclaringType.Name + ".ApplyOnEquipmentChanged");
        }

        /// <summary>
        /// Attaches the named static method of this class as a postfix. Failures are logged with
        /// the label and not rethrown, so one bad target does not stop the remaining patches.
        /// </summary>
        static void Patch(Harmony harmony, MethodInfo method, string postfix, string label)
        {
            if (method == null) return;
            try
            {
                harmony.Patch(method, postfix: new HarmonyMethod(typeof(BackpackMeshToggle), postfix));
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError("[SeneaL HUD Layout] BackpackMeshToggle: " + label + " " + ex.Message);
            }
        }

        /// <summary>
        /// An unbound config counts as shown, so the mesh stays visible by default.
        /// </summary>
        static bool Shown()
        {
            return ShowBackpackMesh == null || ShowBackpackMesh.Value;
        }

        /// <summary>
        /// Forced because the patched method may just have re-enabled the backpack renderers.
        /// </summary>
        static void AfterVis()
        {
            ApplyMesh(true);
        }

        /// <summary>
        /// Harmony injects __instance by name; it is unused here. Exceptions are swallowed so the
        /// host layout method is never broken.
        /// </summary>
        static void AfterLayout(object __instance)
        {
            try { PlaceFromOpenUi(); }
            catch { }
        }

        /// <summary>
        /// __0 is the patched Tick's first argument, bound by position; placement only runs while
        /// it is true.
        /// </summary>
        static void AfterTick(object __instance, bool __0)
        {
            try
            {
                if (__instance == null || !__0) return;
                PlaceFromOpenUi();
            }
            catch { }
        }

        static void AfterContainer(object __instance)
        {
            try { PlaceFromContainer(__instance); }
            catch { }
        }

        /// <summary>
        /// Not forced, so ApplyMesh throttles this call unless the player or the wanted state
        /// changed.
        /// </summary>
        public static void Tick()
        {
            try { ApplyMesh(false); }
            catch { }
        }

        static void HideButton()
        {
            if (_btn != null && _btn.gameObject.activeSelf)
                _btn.gameObject.SetActive(false);
        }

        static void PlaceFromOpenUi()
        {
            // When no suitable container view is found, the button is hidden rather than left in a
            // stale spot.
            if (PlaceFromContainer(FindContainerView(InventoryGui.instance)))
                return;
            HideButton();
        }

        /// <summary>
        /// Returns true only when the button was placed. The slot text stands in for a missing
        /// title. A view that is not docked must show a pack name in its title.
        /// </summary>
        static bool PlaceFromContainer(object cv)
        {
            if (cv == null) return false;
            TextMeshProUGUI title = AsTmp(Field(cv, _title));
            TextMeshProUGUI slots = AsTmp(Field(cv, _sub));
            if (title == null) title = slots;
            if (title == null || !title.gameObject.activeInHierarchy || IsActionBar(title.transform))
                return false;
            if (!Docked(cv) && !LooksLikePackName(title.text))
                return false;
            PlaceButton(title, slots);
            return true;
        }

        /// <summary>
        /// True only when the field exists and holds a boxed true; a missing field or a non-bool
        /// value reads as not docked.
        /// </summary>
        static bool Docked(object cv)
        {
            return _docked != null && cv != null
                && _docked.GetValue(cv) is bool && (bool)_docked.GetValue(cv);
        }

        /// <summary>
        /// Searches the inventory GUI first, then the HUD root, including inactive objects. A
        /// docked view wins at once; otherwise the last active view with a pack-like title is
        /// returned. The type must derive from Component for GetComponentsInChildren(Type).
        /// </summary>
        static object FindContainerView(InventoryGui gui)
        {
            if (_containerView == null || !typeof(Component).IsAssignableFrom(_containerView))
                return null;
            Component[] arr = null;
            if (gui != null)
                arr = gui.GetComponentsInChildren(_containerView, true);
            if (arr == null || arr.Length == 0)
            {
                Hud hud = Hud.instance;
                if (hud != null && hud.m_rootObject != null)
                    arr = hud.m_rootObject.GetComponentsInChildren(_containerView, true);
            }
            if (arr == null || arr.Length == 0) return null;

            object pack = null;
            for (int i = 0; i < arr.Length; i++)
            {
                Component c = arr[i];
                TextMeshProUGUI title = AsTmp(Field(c, _title));
                if (title == null || !title.gameObject.activeInHierarchy || IsActionBar(title.transform))
                    continue;
                if (Docked(c)) return c;
                if (LooksLikePackName(title.text))
                    pack = c;
            }
            return pack;
        }

        /// <summary>
        /// Checks the transform and up to 11 ancestors (12 in all) for hotbar-style names, matched
        /// case-insensitively.
        /// </summary>
        static bool IsActionBar(Transform t)
        {
            for (int i = 0; i < 12 && t != null; t = t.parent, i++)
            {
                string n = t.name ?? "";
                if (n.IndexOf("HotKey", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("hotkey", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("QuickUse", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("GamepadGrid", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns null when either the instance or the reflected field is null.
        /// </summary>
        static object Field(object inst, FieldInfo field)
        {
            return inst != null && field != null ? field.GetValue(inst) : null;
        }

        /// <summary>
        /// Accepts a TMP text, a Component or a GameObject; the last two are searched through their
        /// children, inactive ones included.
        /// </summary>
        static TextMeshProUGUI AsTmp(object o)
        {
            TextMeshProUGUI t = o as TextMeshProUGUI;
            if (t != null) return t;
            Component c = o as Component;
            if (c != null) return c.GetComponentInChildren<TextMeshProUGUI>(true);
            GameObject go = o as GameObject;
            return go != null ? go.GetComponentInChildren<TextMeshProUGUI>(true) : null;
        }

        /// <summary>
        /// The button sits just right of the wider of the title and slot texts. Example: title x=10
        /// and width 90 give 100; slots x=110 and width 30 give 140; the button x is 146. If the
        /// title height is 24 at y=0, the button y is -6.
        /// </summary>
        static void PlaceButton(TextMeshProUGUI title, TextMeshProUGUI slots)
        {
            if (title == null)
            {
                if (_btn != null && _btn.gameObject.activeSelf)
                    _btn.gameObject.SetActive(false);
                return;
            }
            // The button's active state mirrors the title's, so it vanishes with the container.
            bool visible = title.gameObject.activeInHierarchy;
            // Creates the button under the title's parent, or moves it there; returns false for a
            // hotbar parent.
            if (!EnsureButton(title.rectTransform.parent as RectTransform))
                return;

            if (_btn.gameObject.activeSelf != visible)
                _btn.gameObject.SetActive(visible);
            if (!visible) return;

            // Forces a mesh rebuild so preferredWidth reflects the current text before it is
            // measured.
            title.ForceMeshUpdate();
            RectTransform tr = title.rectTransform;
            Vector2 pos0 = tr.anchoredPosition;
            float rightEdge = pos0.x + Mathf.Max(8f, title.preferredWidth);
            // When the view has no _sub text, a sibling "n/m" text on the same row is used.
            if (slots == null) slots = SiblingSlotCount(title);
            // slots equals title when the title fell back to the slot text, so it must not be
            // measured twice.
            if (slots != null && slots != title)
            {
                slots.ForceMeshUpdate();
                RectTransform sr = slots.rectTransform;
                rightEdge = Mathf.Max(rightEdge,
                    sr.anchoredPosition.x + Mathf.Max(8f, slots.preferredWidth));
            }

            _btn.anchorMin = tr.anchorMin;
            _btn.anchorMax = tr.anchorMax;
            _btn.pivot = new Vector2(0f, 0.5f);
            _btn.anchoredPosition = new Vector2(rightEdge + Pad, pos0.y - tr.sizeDelta.y * 0.25f);

            // Brighter colors mark the shown state; dimmer ones mark the hidden state.
            Color shown = new Color(0.7f, 0.62f, 0.42f, 0.9f);
            Color hidden = new Color(0.48f, 0.45f, 0.38f, 0.75f);
            Color capOn = new Color(0.55f, 0.48f, 0.34f, 0.82f);
            Color capOff = new Color(0.42f, 0.4f, 0.34f, 0.7f);

            if (_icon != null) _icon.color = Shown() ? shown : hidden;
            if (_caption != null)
            {
                string capText = Shown() ? "Hide Backpack" : "Show Backpack";
                if (_caption.text != capText) _caption.text = capText;
                _caption.color = Shown() ? capOn : capOff;
                // Copies the title's font and material so the caption matches the container
                // header.
                if (title.font != null)
                {
                    _caption.font = title.font;
                    if (title.fontSharedMaterial != null)
                        _caption.fontSharedMaterial = title.fontSharedMaterial;
                }
                _caption.ForceMeshUpdate();
                float capW = Mathf.Max(48f, _caption.preferredWidth);
                // Example: caption width 80 gives 4+18+4+80+4 = 110. The 48 floor gives at least
                // 78.
                _btn.sizeDelta = new Vector2(Inner + Icon + Inner + capW + Inner, Height);
            }
        }

        /// <summary>
        /// Scans every TMP text under the title's parent and skips the button's own caption. Only
        /// texts within 12 units of the title's y are considered, and the first one that parses as
        /// a slot count is returned.
        /// </summary>
        static TextMeshProUGUI SiblingSlotCount(TextMeshProUGUI title)
        {
            Transform parent = title.transform.parent;
            if (parent == null) return null;
            float y0 = title.rectTransform.anchoredPosition.y;
            TextMeshProUGUI[] texts = parent.GetComponentsInChildren<TextMeshProUGUI>(true);
            for (int i = 0; i < texts.Length; i++)
            {
                TextMeshProUGUI t = texts[i];
                if (t == null || t == title || !t.gameObject.activeInHierarchy || IsOurs(t.transform)) continue;
                if (Mathf.Abs(t.rectTransform.anchoredPosition.y - y0) > 12f) continue;
                if (IsSlotCount(t.text)) return t;
            }
            return null;
        }

        /// <summary>
        /// Example: "12/24" is true; "30/50" fails the cap of 48; "/5", "5/" and "-1/4" are false.
        /// Whitespace around either number is trimmed.
        /// </summary>
        static bool IsSlotCount(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            int slash = text.IndexOf('/');
            if (slash <= 0 || slash >= text.Length - 1) return false;
            int used, cap;
            if (!int.TryParse(text.Substring(0, slash).Trim(), out used)) return false;
            if (!int.TryParse(text.Substring(slash + 1).Trim(), out cap)) return false;
            return used >= 0 && cap > 0 && cap <= 48 && used <= cap;
        }

        /// <summary>
        /// Case-insensitive substring test on pack keywords; null or empty text is false.
        /// </summary>
        static bool LooksLikePackName(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            return text.IndexOf("backpack", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("satchel", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("knappsack", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("wetpack", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("sherpa", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("wisppack", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("haversack", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("cinderward", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Looks at the transform and up to 7 ancestors for the button's name, so its child texts
        /// count as ours.
        /// </summary>
        static bool IsOurs(Transform t)
        {
            for (int i = 0; i < 8 && t != null; t = t.parent, i++)
            {
                if (t.name == ButtonName) return true;
            }
            return false;
        }

        /// <summary>
        /// Removes duplicate buttons left under the inventory GUI or the HUD. Object.Destroy takes
        /// effect at the end of the frame.
        /// </summary>
        static void DestroyStrays()
        {
            DestroyStraysUnder(InventoryGui.instance != null ? InventoryGui.instance.transform : null);
            Hud hud = Hud.instance;
            if (hud != null && hud.m_rootObject != null)
                DestroyStraysUnder(hud.m_rootObject.transform);
        }

        static void DestroyStraysUnder(Transform root)
        {
            if (root == null) return;
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            {
                if (t == null || t.name != ButtonName) continue;
                // The current button is kept, so EnsureButton must assign _btn before calling
                // this.
                if (_btn != null && t == _btn) continue;
                UnityEngine.Object.Destroy(t.gameObject);
            }
        }

        /// <summary>
        /// Reuses the button only when it already sits under this parent with a caption. A parent
        /// change destroys the old button and resets all three fields. Any same-named child of the
        /// new parent is removed before a new one is built.
        /// </summary>
        static bool EnsureButton(RectTransform parent)
        {
            if (parent == null || IsActionBar(parent)) return false;
            if (_btn != null && _btn.parent != parent)
            {
                UnityEngine.Object.Destroy(_btn.gameObject);
                _btn = null;
                _caption = null;
                _icon = null;
            }
            if (_btn != null && _btn.parent == parent && _caption != null)
                return true;

            Transform exist = parent.Find(ButtonName);
            if (exist != null)
                UnityEngine.Object.Destroy(exist.gameObject);

            // The background image is the click target, and clicking calls Toggle.
            GameObject go = new GameObject(ButtonName,
                typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);
            _btn = go.GetComponent<RectTransform>();
            _btn.sizeDelta = new Vector2(140f, Height);

            Image bg = go.GetComponent<Image>();
            bg.color = new Color(0.12f, 0.11f, 0.09f, 0.7f);
            bg.raycastTarget = true;

            Button b = go.GetComponent<Button>();
            b.targetGraphic = bg;
            b.onClick.AddListener(Toggle);

            // The icon is pinned left-middle, Inner units from the left edge.
            GameObject iconGo = new GameObject("icon", typeof(RectTransform), typeof(Image));
            iconGo.transform.SetParent(go.transform, false);
            RectTransform ir = iconGo.GetComponent<RectTransform>();
            ir.anchorMin = new Vector2(0f, 0.5f);
            ir.anchorMax = new Vector2(0f, 0.5f);
            ir.pivot = new Vector2(0f, 0.5f);
            ir.anchoredPosition = new Vector2(Inner, 0f);
            ir.sizeDelta = new Vector2(Icon, Icon);
            _icon = iconGo.GetComponent<Image>();
            _icon.raycastTarget = false;
            _icon.preserveAspect = true;
            // Exceptions from the icon lookups are swallowed. With no sprite the icon image is
            // disabled, and only the caption remains.
            Sprite sp = null;
            try
            {
                sp = SeneaLUI.Theme.Icons.Get("backpack")
                    ?? SeneaLUI.Theme.Icons.Get("cape")
                    ?? TalmeVikIcons.Get("cape");
            }
            catch { }
            _icon.sprite = sp;
            _icon.enabled = sp != null;

            // The caption stretches over the button, offset 26 units from the left past the icon
            // and inset 4 from the right.
            GameObject capGo = new GameObject("t", typeof(RectTransform));
            capGo.transform.SetParent(go.transform, false);
            _caption = capGo.AddComponent<TextMeshProUGUI>();
            TmpFont.Ensure();
            TmpFont.Apply(_caption);
            _caption.fontSize = 12f;
            _caption.alignment = TextAlignmentOptions.MidlineLeft;
            _caption.textWrappingMode = TextWrappingModes.NoWrap;
            _caption.overflowMode = TextOverflowModes.Overflow;
            _caption.raycastTarget = false;
            _caption.text = "Hide Backpack";
            RectTransform cr = _caption.rectTransform;
            cr.anchorMin = new Vector2(0f, 0f);
            cr.anchorMax = new Vector2(1f, 1f);
            cr.offsetMin = new Vector2(Inner + Icon + Inner, 0f);
            cr.offsetMax = new Vector2(-Inner, 0f);

            // Runs after _btn points at the new button, so that button survives.
            DestroyStrays();
            return true;
        }

        /// <summary>
        /// Writes the flipped value back to the config entry and forces a mesh pass, so the change
        /// shows at once.
        /// </summary>
        public static void Toggle()
        {
            if (ShowBackpackMesh == null) return;
            ShowBackpackMesh.Value = !ShowBackpackMesh.Value;
            ApplyMesh(true);
        }

        /// <summary>
        /// Hides or shows renderers under the player's VisEquipment whose own name, or one of up to
        /// 7 ancestors, looks like a pack or contains the equipped backpack prefab name. Unforced
        /// calls with an unchanged state run only when frameCount is a multiple of 8, e.g. frames 8
        /// and 16. That pass corrects renderers re-enabled elsewhere.
        /// </summary>
        static void ApplyMesh(bool force)
        {
            bool show = Shown();
            Player p = Player.m_localPlayer;
            // Unity's bool conversion also treats a destroyed player as absent.
            if (!p)
            {
                if (_playerId != 0) _playerId = 0;
                return;
            }
            int id = p.GetInstanceID();
            if (id != _playerId)
            {
                _playerId = id;
                // A new player instance gets a forced full pass, whatever state was applied
                // before.
                _appliedShow = !show;
                force = true;
            }
            if (!force && show == _appliedShow && (UnityEngine.Time.frameCount % 8 != 0))
                return;
            _appliedShow = show;

            VisEquipment vis = p.GetComponentInChildren<VisEquipment>(true);
            if (vis == null) return;

            string backpackPrefab = EquippedBackpackPrefab(p);
            Renderer[] renderers = vis.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer r = renderers[i];
                // Layer 5 is Unity's built-in UI layer, so UI renderers under the player are left
                // alone.
                if (r == null || r.gameObject.layer == 5) continue;
                if (!NameLooksLikeBackpack(r.transform) && !NameContains(r.transform, backpackPrefab)) continue;
                if (r.enabled != show) r.enabled = show;
            }

            // Shoulder and utility slot instances are handled too, but only when their prefab
            // names look like a backpack.
            HideSlotVisuals(vis, "m_shoulderItem", "m_shoulderItemInstances", show);
            HideSlotVisuals(vis, "m_utilityItem", "m_utilityItemInstances", show);
        }

        /// <summary>
        /// Returns the drop prefab name of the first equipped item whose prefab or shared name
        /// looks like a pack. The match may come from the shared name while the prefab is null;
        /// that null makes NameContains match nothing.
        /// </summary>
        static string EquippedBackpackPrefab(Player player)
        {
            Inventory inv = player.GetInventory();
            if (inv == null) return null;

            List<ItemDrop.ItemData> items = inv.GetAllItems();
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData item = items[i];
                if (item == null || !item.m_equipped) continue;
                string prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
                string name = item.m_shared != null ? item.m_shared.m_name : null;
                if (LooksLikePackName(prefab) || LooksLikePackName(name)
                    || (!string.IsNullOrEmpty(prefab) && prefab.IndexOf("backpack", StringComparison.OrdinalIgnoreCase) >= 0)
                    || (!string.IsNullOrEmpty(name) && name.IndexOf("backpack", StringComparison.OrdinalIgnoreCase) >= 0))
                    return prefab;
            }
            return null;
        }

        /// <summary>
        /// Reads the slot's prefab-name string and its instances field by reflection. The instances
        /// may be one GameObject or an enumerable of them, and non-GameObject entries become null
        /// and are skipped.
        /// </summary>
        static void HideSlotVisuals(VisEquipment vis, string itemField, string instField, bool show)
        {
            FieldInfo itemFi = ModTypes.Field(typeof(VisEquipment), itemField);
            FieldInfo instFi = ModTypes.Field(typeof(VisEquipment), instField);
            string prefab = itemFi != null ? itemFi.GetValue(vis) as string : null;
            if (string.IsNullOrEmpty(prefab)) return;
            if (prefab.IndexOf("backpack", StringComparison.OrdinalIgnoreCase) < 0 && !LooksLikePackName(prefab))
                return;

            object inst = instFi != null ? instFi.GetValue(vis) : null;
            GameObject single = inst as GameObject;
            if (single != null) { SetRenderers(single, show); return; }
            IEnumerable en = inst as IEnumerable;
            if (en != null)
            {
                foreach (object o in en)
                    SetRenderers(o as GameObject, show);
            }
        }

        /// <summary>
        /// Null renderers and UI-layer renderers are skipped; enabled is written only when it
        /// differs.
        /// </summary>
        static void SetRenderers(GameObject go, bool show)
        {
            if (go == null) return;
            Renderer[] rs = go.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < rs.Length; i++)
            {
                if (rs[i] == null || rs[i].gameObject.layer == 5) continue;
                if (rs[i].enabled != show) rs[i].enabled = show;
            }
        }

        /// <summary>
        /// A null or empty token never matches, so a missing equipped prefab name adds no
        /// renderers.
        /// </summary>
        static bool NameContains(Transform t, string token)
        {
            if (string.IsNullOrEmpty(token)) return false;
            for (int i = 0; i < 8 && t != null; t = t.parent, i++)
            {
                string n = t.name;
                if (!string.IsNullOrEmpty(n) && n.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Checks the transform and up to 7 ancestors, so mesh children under a named backpack root
        /// are caught.
        /// </summary>
        static bool NameLooksLikeBackpack(Transform t)
        {
            for (int i = 0; i < 8 && t != null; t = t.parent, i++)
            {
                if (LooksLikePackName(t.name)
                    || (!string.IsNullOrEmpty(t.name)
                        && t.name.IndexOf("backpack", StringComparison.OrdinalIgnoreCase) >= 0))
                    return true;
            }
            return false;
        }
    }
}
