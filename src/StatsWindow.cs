/*
 * Builds a draggable character-stats panel under the inventory GUI and keeps it up to date. The
 * panel opens through a tab added to the CharacterTabs API, found by reflection, or through a
 * hotkey. Apply registers the tab and patches TabsView.Layout so the tab's slot moves to the end.
 * Tick retries registration, handles the hotkey, closes the panel when the inventory hides, runs
 * the title-bar drag and refreshes the panel every 0.75 s. EnsureWindow builds the object tree
 * once. Each Refresh refills the shared _rows list from the local player, then repaints the
 * existing row objects in place or destroys and rebuilds them. The window position and size are
 * kept in PlayerPrefs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CyveTix
{
    // Character stats window for the shared vanilla/SeneaL inventory panel.
    //
    // UI structure (built once on demand, hidden until the tab is opened):
    //   CyveTix_Stats (RectTransform + dark panel background)
    //     fill     - inset body fill behind the content area
    //     titleBar - drag handle + "Character Stats" label
    //     close    - x button in the corner
    //     header   - portrait frame, player name, spec line
    //     view     - masked ScrollRect viewport (list + scrollbar)
    internal static class StatsWindow
    {
        /// <summary>
        /// Passed to CharacterTabs.Add as the tab id. TabExtIndex compares the registered tab's Id
        /// property against this same value, so if the two differ the reorder postfix does nothing.
        /// </summary>
        private const string TabId = "teltebex_stats";
        /// <summary>
        /// Name of the root GameObject created under the InventoryGui transform.
        /// </summary>
        private const string WindowName = "CyveTix_Stats";
        /// <summary>
        /// PlayerPrefs key under which SaveRect writes the "x|y|w|h" string and from which
        /// ApplySavedRect reads it.
        /// </summary>
        private const string PrefRect = "CyveTix_StatsRect";

        // Header geometry. The window is portrait-layout (420 x 520): a square
        // character portrait on the left, name/spec text on the right, and a
        // vertical scroll column for all stat rows underneath.
        private const float HeaderPadExtra = 25f;
        /// <summary>
        /// Cast to int and used as the left padding of the header row group, both in BuildHeader
        /// and again in ApplyPanelChrome.
        /// </summary>
        private const float HeaderPortraitLeftPad = 14f;
        /// <summary>
        /// Side of the square portrait frame. The portrait image is inset 3 px on each side, which
        /// leaves a 39.6 px square for the texture.
        /// </summary>
        private const float PortraitOuter = 45.6f;
        /// <summary>
        /// Height of the header block under the 36 px title bar. The rule is placed at -36 - 118 =
        /// -154 px from the window top.
        /// </summary>
        private const float HeaderBodyHeight = 118f;
        /// <summary>
        /// Feeds HeaderStackHeight, so changing it also moves the top edge of the scroll viewport
        /// and the scrollbar.
        /// </summary>
        private const float HeaderRuleHeight = 1f;
        /// <summary>
        /// Counted only through HeaderStackHeight. It is the space between the rule and the top of
        /// the scroll viewport.
        /// </summary>
        private const float HeaderBottomGap = 6f;
        /// <summary>
        /// Also sets the size of the × glyph on the close button.
        /// </summary>
        private const float SectionFontSize = 18f; // section header font
        /// <summary>
        /// TryPaintExistingRows compares a section icon's width against this value, within 0.5 px,
        /// when it decides whether section rows can be reused.
        /// </summary>
        private const float SectionIconPx = 14f;   // section header icon sprite size

        /// <summary>
        /// Null until EnsureWindow succeeds. Its activeSelf is what the rest of the class treats as
        /// "shown".
        /// </summary>
        private static GameObject _window;
        /// <summary>
        /// RectTransform of _window. DragTick moves its anchoredPosition, and SaveRect and
        /// ApplySavedRect persist its position and sizeDelta.
        /// </summary>
        private static RectTransform _root;
        /// <summary>
        /// Hit area that DragTick tests on mouse-down to start a drag.
        /// </summary>
        private static RectTransform _titleBar;
        /// <summary>
        /// Kept so that ApplyPanelChrome can restyle the header, and find the portrait frame under
        /// it, without searching by name.
        /// </summary>
        private static RectTransform _headerBlock;
        /// <summary>
        /// Kept so that ApplyPanelChrome can recolour and resize the rule.
        /// </summary>
        private static RectTransform _headerRule;
        /// <summary>
        /// Content of the ScrollRect. When the layout is reused, child i of this transform displays
        /// _rows[i].
        /// </summary>
        private static RectTransform _list;
        /// <summary>
        /// Set in EnsureWindow. Refresh reads and restores its normalized position across a
        /// rebuild.
        /// </summary>
        private static ScrollRect _scroll;
        /// <summary>
        /// Cached by EnsureFontTabs. It stays null if no match was found, so the search runs again
        /// on later calls.
        /// </summary>
        private static Transform _fontTabs;
        /// <summary>
        /// Cached once found. Its font and shared material are copied onto the title label.
        /// </summary>
        private static TMP_Text _panelTitleSample;
        /// <summary>
        /// Resolved lazily by EnsureFonts. While it is null, every font application tries to
        /// resolve it again.
        /// </summary>
        private static TMP_FontAsset _bodyFont;
        /// <summary>
        /// Taken from the panel title sample when one exists, otherwise from the serif font or from
        /// _bodyFont.
        /// </summary>
        private static TMP_FontAsset _titleFont;
        private static TextMeshProUGUI _title;
        private static TextMeshProUGUI _headerName;
        private static TextMeshProUGUI _headerSpec;
        /// <summary>
        /// RawImage inside the portrait frame. It is either textured with white tint or left
        /// without a texture and tinted with a dark placeholder colour.
        /// </summary>
        private static RawImage _portrait;
        /// <summary>
        /// Non-null once any portrait has been shown. RefreshHeader then keeps that image while a
        /// new request is pending instead of falling back to the placeholder.
        /// </summary>
        private static Texture2D _portraitTex;
        /// <summary>
        /// Set by both open paths and cleared by Close and by the disabled branch of Tick. The
        /// tab's Active delegate requires this flag and an active window.
        /// </summary>
        private static bool _open;
        /// <summary>
        /// Becomes true only after CharacterTabs.Add returned a non-null tab, so Tick retries until
        /// then.
        /// </summary>
        private static bool _registered;
        /// <summary>
        /// Unscaled time at which Tick next calls Refresh. Each Refresh moves it 0.75 s ahead, so
        /// game time scale does not slow the updates.
        /// </summary>
        private static float _nextRefresh;

        // Drag state for the manual window-move fallback (Tick() drives this).
        private static bool _dragging;
        /// <summary>
        /// Pointer position minus the window's anchoredPosition at press time, in the parent's
        /// local space. Subtracting it while dragging keeps the grabbed point under the cursor.
        /// </summary>
        private static Vector2 _dragOffset;

        // The registered SeneaL.API.CharacterTab instance, kept so AfterTabsLayout can
        // recognise this tab in TabsView.Layout's _order list.
        private static object _tab;

        // Fixed height (px) of the two header rows taken out of the scroll viewport:
        // the portrait/name row (118) + the rule below it (1) + one bottom gap (6).
        // Derived from the layout constants above -- change those, not this.
        private static float HeaderStackHeight => HeaderBodyHeight + HeaderRuleHeight + HeaderBottomGap;

        /// <summary>
        /// Registration and patching both resolve their types by name. When TabsView or its Layout
        /// method cannot be found, no patch is applied, and the panel still opens through the
        /// hotkey.
        /// </summary>
        public static void Apply(Harmony harmony)
        {
            TryRegisterTab();
            var tabsType = AccessTools.TypeByName("SeneaLUI.Inv.TabsView");
            var tabsLayout = tabsType != null ? AccessTools.Method(tabsType, "Layout") : null;
            if (tabsLayout != null)
                harmony.Patch(tabsLayout, postfix: new HarmonyMethod(typeof(StatsWindow), nameof(AfterTabsLayout)));
        }

        // After TabsView.Layout has built its _order list, move the
        // Stats tab's slot to the end so it lands last.
        private static void AfterTabsLayout(object __instance)
        {
            // Returns at once when the option is off or no tab was registered, which leaves the
            // layout order as TabsView built it.
            if (!Enabled() || _tab == null) return;
            // _order is a non-public field read by reflection. If it is missing or is not an
            // IList<int>, the postfix returns without changes.
            var orderField = AccessTools.Field(__instance.GetType(), "_order");
            if (orderField == null) return;
            var order = orderField.GetValue(__instance) as IList<int>;
            if (order == null) return;
            int ext = TabExtIndex();
            if (ext < 0) return;
            // The slot value is 7 plus the tab's index in CharacterTabs.All. For example, ext = 2
            // makes the code look for the value 9.
            int slot = 7 + ext;
            // Moves that value from wherever it sits to the end: an order of [0, 9, 1, 2] becomes
            // [0, 1, 2, 9]. If the value is absent, the list is left alone.
            int index = order.IndexOf(slot);
            if (index < 0) return;
            order.RemoveAt(index);
            order.Add(slot);
        }

        /// <summary>
        /// Returns -1 in each of these cases: a type or the All property does not resolve, the
        /// stored tab's Id is not TabId, or the stored object is not in the list. Matching uses
        /// reference equality against _tab.
        /// </summary>
        private static int TabExtIndex()
        {
            var tabType = AccessTools.TypeByName("SeneaL.API.CharacterTab");
            if (tabType == null || _tab == null) return -1;
            var idProp = AccessTools.Property(tabType, "Id");
            if (idProp?.GetValue(_tab) as string != TabId) return -1;
            var tabsType = AccessTools.TypeByName("SeneaL.API.CharacterTabs");
            var allProp = tabsType != null ? AccessTools.Property(tabsType, "All") : null;
            if (allProp == null) return -1;
            // All is read as a static property, so the target is null. The result must implement
            // the non-generic IList.
            var all = allProp.GetValue(null, null) as IList;
            if (all == null) return -1;
            for (int i = 0; i < all.Count; i++)
                if (all[i] == _tab) return i;
            return -1;
        }

        /// <summary>
        /// A missing config entry counts as disabled, so both tab registration and the hotkey stay
        /// off until the entry exists and is true.
        /// </summary>
        private static bool Enabled()
        {
            var entry = CyveTixPlugin.StatsTab;
            return entry != null && entry.Value;
        }

        // Guarded against re-registration (_registered): may be called from both
        // Apply() and Tick(). On failure, retried next Tick.
        private static void TryRegisterTab()
        {
            // Returns early both when already registered and when disabled. Turning the option on
            // later lets a Tick register the tab.
            if (_registered || !Enabled()) return;
            var tabsType = AccessTools.TypeByName("SeneaL.API.CharacterTabs");
            var tabType = AccessTools.TypeByName("SeneaL.API.CharacterTab");
            if (tabsType == null || tabType == null) return;
            // Only the overload taking (string, string, Func<string>, Action) is accepted. With
            // any other signature the method returns before registering, and the next Tick tries
            // again.
            var addMethod = AccessTools.Method(tabsType, "Add",
                new[] { typeof(string), typeof(string), typeof(Func<string>), typeof(Action) });
            if (addMethod == null) return;

            // The caption and the open action are passed as delegates. The open action repeats the
            // hotkey's open sequence, but it does not require the inventory to be visible.
            Func<string> title = () => "Stats";
            // Order matters: build, restyle, mark open, show, raise to the top, restore the rect
            // saved by the last Close, then do a forced refresh that scrolls to the top.
            Action open = () =>
            {
                if (!Enabled()) return;
                EnsureWindow();
                ApplyPanelChrome();
                _open = true;
                _window.SetActive(true);
                // Being the last sibling under the inventory GUI makes the panel draw above the
                // other children.
                _window.transform.SetAsLastSibling();
                ApplySavedRect();
                Refresh(force: true);
            };

            // Invoke wraps any exception from Add. The warning is logged and _registered stays
            // false, so each later Tick retries and may log again.
            try
            {
                // Args: mod key, tab id, title provider, open callback
                _tab = addMethod.Invoke(null, new object[] { CyveTixPlugin.GUID, TabId, title, open });
            }
            catch (Exception e)
            {
                Debug.LogWarning("[SeneaL HUD Layout] Could not register Stats tab: " + e.Message);
                return;
            }
            // A null return also leaves _registered false, so registration is retried on the next
            // Tick.
            if (_tab == null) return;

            // SetProp skips each property that is missing or read-only one at a time, so an absent
            // optional property does not stop the others.
            SetProp(tabType, "IconName", "user-circle");
            SetProp(tabType, "Order", 100);
            SetProp(tabType, "Tip", (Func<string>)(() => "Vitals, defense, buffs, and skills"));
            // Visible and Active are set as delegates, so each call re-evaluates Enabled() and the
            // window's current state instead of reading a value fixed here.
            SetProp(tabType, "Visible", (Func<bool>)(() => Enabled()));
            SetProp(tabType, "Active", (Func<bool>)(() => _open && _window != null && _window.activeSelf));
            // Reached only with a non-null tab. The property writes above do not affect this flag.
            _registered = true;
        }

        /// <summary>
        /// Writes to the stored _tab, so it must be called after _tab has been assigned.
        /// </summary>
        private static void SetProp(Type tabType, string name, object value)
        {
            var p = AccessTools.Property(tabType, name);
            if (p != null && p.CanWrite) p.SetValue(_tab, value, null);
        }

        // ---------- per-frame maintenance ----------

        public static void Tick()
        {
            // When the option is off, the window is hidden directly rather than through Close, so
            // SaveRect is not called on this path.
            if (!Enabled())
            {
                if (_window != null && _window.activeSelf) _window.SetActive(false);
                _open = false;
                return;
            }
            if (!_registered) TryRegisterTab();

            // Hotkey toggles the panel
            var hotkey = CyveTixPlugin.StatsHotkey != null
                ? CyveTixPlugin.StatsHotkey.Value
                : default;
            // Without a config entry the shortcut is the default struct, whose MainKey is
            // KeyCode.None, so the hotkey check is skipped.
            if (hotkey.MainKey != KeyCode.None && hotkey.IsDown())
            {
                // A press while the panel is shown closes it. Otherwise the panel opens only if
                // the inventory is visible, so the hotkey does nothing outside the inventory.
                if (_open && _window != null && _window.activeSelf)
                {
                    Close();
                }
                else if (InventoryGui.IsVisible())
                {
                    EnsureWindow();
                    ApplyPanelChrome();
                    _open = true;
                    _window.SetActive(true);
                    _window.transform.SetAsLastSibling();
                    ApplySavedRect();
                    Refresh(force: true);
                }
            }

            // Inventory closed -> hide the panel too
            bool invOpen = InventoryGui.instance != null && InventoryGui.IsVisible();
            // InventoryGui.instance is checked before IsVisible. Hiding goes through Close, so the
            // current position is saved.
            if (_window != null && _window.activeSelf && !invOpen) Close();

            // Dragging and timed refreshes run only while the panel is shown.
            if (_window == null || !_window.activeSelf) return;
            DragTick();
            // A non-forced refresh keeps the user's scroll position.
            if (Time.unscaledTime >= _nextRefresh) Refresh(force: false);
        }

        /// <summary>
        /// Shared by the close button, the hotkey and the inventory-hidden check. It saves the rect
        /// before hiding so the next open restores it.
        /// </summary>
        private static void Close()
        {
            _open = false;
            if (_window != null)
            {
                SaveRect();
                _window.SetActive(false);
            }
        }

        // Cheap manual window drag by the title bar.
        private static void DragTick()
        {
            if (_titleBar == null) return;
            // A drag starts only on a mouse-down inside the title bar rectangle. The check passes
            // no camera, the same as the conversions below.
            if (Input.GetMouseButtonDown(0) && RectTransformUtility.RectangleContainsScreenPoint(_titleBar, Input.mousePosition))
            {
                _dragging = true;
                var parent = _root.parent as RectTransform;
                // The pointer is mapped into the parent's local space. The current
                // anchoredPosition is then subtracted so that only the grab offset is stored.
                RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, Input.mousePosition, null, out _dragOffset);
                _dragOffset -= _root.anchoredPosition;
            }
            if (_dragging)
            {
                // Releasing the button ends the drag and saves the new position right away.
                if (!Input.GetMouseButton(0)) { _dragging = false; SaveRect(); return; }
                // For example, with a grab offset of (20, -10) and the pointer at local (300,
                // 100), anchoredPosition becomes (280, 110).
                if (RectTransformUtility.ScreenPointToLocalPointInRectangle(_root.parent as RectTransform, Input.mousePosition, null, out var local))
                    _root.anchoredPosition = local - _dragOffset;
            }
        }

        // ---------- build ----------

        private static void EnsureWindow()
        {
            // Builds only once. With no InventoryGui yet it returns and leaves _window null, so a
            // later call can retry.
            if (_window != null) return;
            if (InventoryGui.instance == null) return;

            // The panel is parented under the inventory GUI, so it follows that GUI's canvas and
            // hierarchy.
            var host = InventoryGui.instance.transform;

            _window = new GameObject(WindowName);
            _window.transform.SetParent(host, false);
            _root = _window.AddComponent<RectTransform>();
            _root.anchorMin = new Vector2(0.5f, 0.5f);
            _root.anchorMax = new Vector2(0.5f, 0.5f);
            _root.pivot = new Vector2(0.5f, 0.5f);
            // Default size of 420 x 520, centred. ApplySavedRect may later replace both the
            // position and the size.
            _root.sizeDelta = new Vector2(420f, 520f);

            // The root image supplies the border colour. The "fill" child, inset 1 px on every
            // side, covers it and leaves a 1 px gold edge.
            var bg = _window.AddComponent<Image>();
            bg.sprite = CharacterExtras.Plate();
            bg.color = new Color(0.62f, 0.48f, 0.28f, 1f); // gold border
            bg.raycastTarget = true;

            var fill = new GameObject("fill");
            fill.transform.SetParent(_root, false);
            // Kept as the first sibling so it renders behind every element added after it.
            fill.transform.SetAsFirstSibling();
            var fillRt = fill.AddComponent<RectTransform>();
            fillRt.anchorMin = Vector2.zero;
            fillRt.anchorMax = Vector2.one;
            fillRt.offsetMin = new Vector2(1f, 1f);
            fillRt.offsetMax = new Vector2(-1f, -1f);
            var fillImg = fill.AddComponent<Image>();
            fillImg.sprite = CharacterExtras.Plate();
            fillImg.color = StatsBodyFill();
            // Both the root and fill images are raycast targets, so clicks anywhere on the panel
            // are caught by it.
            fillImg.raycastTarget = true;

            _titleBar = new GameObject("titleBar").AddComponent<RectTransform>();
            _titleBar.SetParent(_root, false);
            _titleBar.anchorMin = new Vector2(0f, 1f);
            _titleBar.anchorMax = new Vector2(1f, 1f);
            _titleBar.pivot = new Vector2(0.5f, 1f);
            // A 36 px strip across the top. The same 36 px appears in the header, rule, viewport
            // and scrollbar offsets, so they must all change together.
            _titleBar.sizeDelta = new Vector2(0f, 36f);
            _titleBar.anchoredPosition = Vector2.zero;
            var tbImg = _titleBar.gameObject.AddComponent<Image>();
            tbImg.color = TitleFill;
            tbImg.raycastTarget = true;

            // title text (drag handle + window name)
            var titleGo = new GameObject("t");
            titleGo.transform.SetParent(_titleBar, false);
            var titleRt = titleGo.AddComponent<RectTransform>();
            titleRt.anchorMin = Vector2.zero;
            titleRt.anchorMax = Vector2.one;
            titleRt.offsetMin = new Vector2(12f, 0f);
            // The 36 px right inset keeps the title clear of the 28 px close button placed 4 px in
            // from the corner.
            titleRt.offsetMax = new Vector2(-36f, 0f);
            _title = titleGo.AddComponent<TextMeshProUGUI>();
            _title.text = "Character Stats";
            _title.fontSize = 16f;
            _title.fontStyle = FontStyles.Bold;
            _title.alignment = TextAlignmentOptions.Left;
            _title.color = new Color(0.93f, 0.82f, 0.52f, 1f);

            // The close button, header and rule are placed by their own anchors, not by a layout
            // group, so their offsets are all absolute.
            AddCloseButton(_root);
            BuildHeader(_root);
            BuildHeaderRule(_root);

            // Scroll area for the list
            var view = new GameObject("view");
            view.transform.SetParent(_root, false);
            var viewRt = view.AddComponent<RectTransform>();
            viewRt.anchorMin = new Vector2(0f, 0f);
            viewRt.anchorMax = new Vector2(1f, 1f);
            viewRt.offsetMin = new Vector2(10f, 10f);
            // Top edge at 36 + 125 = 161 px below the window top. The 28 px right margin leaves
            // room for the scrollbar, which spans 24 to 6 px from the right edge.
            viewRt.offsetMax = new Vector2(-28f, -(36f + HeaderStackHeight));
            var viewImg = view.AddComponent<Image>();
            viewImg.color = StatsBodyFill();
            // The Mask clips rows to the viewport. It needs a Graphic on the same object, which
            // the Image provides, and showMaskGraphic false keeps that image from being drawn.
            var mask = view.AddComponent<Mask>();
            mask.showMaskGraphic = false;

            var listGo = new GameObject("list");
            listGo.transform.SetParent(viewRt, false);
            _list = listGo.AddComponent<RectTransform>();
            _list.anchorMin = new Vector2(0f, 1f);
            _list.anchorMax = new Vector2(1f, 1f);
            // The list is anchored and pivoted at the top, so growth in height extends downward
            // from the viewport's top edge.
            _list.pivot = new Vector2(0.5f, 1f);
            _list.anchoredPosition = Vector2.zero;
            _list.sizeDelta = new Vector2(0f, 0f);
            // Rows get the full width and their preferred heights. The ContentSizeFitter then
            // sizes the list to the total height, which is what the ScrollRect scrolls over.
            var vlg = listGo.AddComponent<VerticalLayoutGroup>();
            vlg.childControlHeight = true;
            vlg.childControlWidth = true;
            vlg.childForceExpandHeight = false;
            vlg.childForceExpandWidth = true;
            vlg.spacing = 1f;
            vlg.padding = new RectOffset(4, 4, 6, 10);
            var fitter = listGo.AddComponent<ContentSizeFitter>();
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // Clamped movement stops overscroll past either end. The sensitivity multiplies each
            // mouse-wheel step.
            _scroll = view.AddComponent<ScrollRect>();
            _scroll.viewport = viewRt;
            _scroll.content = _list;
            _scroll.horizontal = false;
            _scroll.movementType = ScrollRect.MovementType.Clamped;
            _scroll.scrollSensitivity = 48f;
            // The scrollbar is parented to the root, not the viewport, so it stays in place while
            // the content moves.
            _scroll.verticalScrollbar = AddScrollbar(_root);
            _scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;

            // These labels were created by BuildHeader and AddCloseButton above, so font
            // assignment has to come after those calls.
            ApplyTitleFont(_title);
            ApplyBodyFont(_headerName);
            ApplyBodyFont(_headerSpec);
            // Found by the path close/x, matching the names used in AddCloseButton.
            var close = _root.Find("close/x")?.GetComponent<TextMeshProUGUI>();
            if (close != null) ApplyBodyFont(close);

            // Built hidden. Only the open paths in Tick and the tab callback activate it.
            _window.SetActive(false);
            ApplySavedRect();
            ApplyPanelChrome();
        }

        /// <summary>
        /// Portrait + name/spec header block between title bar and scroll list.
        /// </summary>
        /// <param name="root">Window root transform (built in EnsureWindow, not null).</param>
        private static void BuildHeader(RectTransform root)
        {
            var blockGo = new GameObject("header");
            blockGo.transform.SetParent(root, false);
            _headerBlock = blockGo.AddComponent<RectTransform>();
            var blockImg = blockGo.AddComponent<Image>();
            blockImg.color = HeaderFill;
            blockImg.raycastTarget = false;
            // Top-anchored at -36, directly under the title bar, stretched to full width and 118
            // px tall.
            _headerBlock.anchorMin = new Vector2(0f, 1f);
            _headerBlock.anchorMax = new Vector2(1f, 1f);
            _headerBlock.pivot = new Vector2(0.5f, 1f);
            _headerBlock.anchoredPosition = new Vector2(0f, -36f);
            _headerBlock.sizeDelta = new Vector2(0f, HeaderBodyHeight);

            var rowGroup = blockGo.AddComponent<HorizontalLayoutGroup>();
            // Padding is left 14, right 4, top 31, bottom 29. ApplyPanelChrome writes the same
            // numbers again, so change both places together.
            rowGroup.padding = new RectOffset(
                (int)HeaderPortraitLeftPad,
                4,
                31,
                29);
            rowGroup.spacing = 12f;
            rowGroup.childAlignment = TextAnchor.MiddleLeft;
            rowGroup.childControlWidth = true;
            rowGroup.childControlHeight = true;
            rowGroup.childForceExpandWidth = false;
            rowGroup.childForceExpandHeight = false;
            var blockLe = blockGo.AddComponent<LayoutElement>();
            blockLe.minHeight = HeaderBodyHeight;

            // Fixed square frame. Its LayoutElement minimum and preferred sizes with zero flex
            // keep the row group from stretching it.
            var frameGo = new GameObject("portraitFrame");
            frameGo.transform.SetParent(_headerBlock, false);
            var frame = frameGo.AddComponent<RectTransform>();
            frame.sizeDelta = new Vector2(PortraitOuter, PortraitOuter);
            var frameImg = frameGo.AddComponent<Image>();
            frameImg.sprite = CharacterExtras.Plate();
            frameImg.color = new Color(0.72f, 0.52f, 0.22f, 1f);
            var frameLe = frameGo.AddComponent<LayoutElement>();
            frameLe.preferredWidth = PortraitOuter;
            frameLe.preferredHeight = PortraitOuter;
            frameLe.minWidth = PortraitOuter;
            frameLe.minHeight = PortraitOuter;
            frameLe.flexibleWidth = 0f;
            frameLe.flexibleHeight = 0f;

            var imgGo = new GameObject("portrait");
            imgGo.transform.SetParent(frame, false);
            var imgRt = imgGo.AddComponent<RectTransform>();
            imgRt.anchorMin = Vector2.zero;
            imgRt.anchorMax = Vector2.one;
            // A 3 px inset on each side lets the frame's sprite colour show as a border around the
            // portrait.
            imgRt.offsetMin = new Vector2(3f, 3f);
            imgRt.offsetMax = new Vector2(-3f, -3f);
            _portrait = imgGo.AddComponent<RawImage>();
            _portrait.color = Color.white;
            _portrait.raycastTarget = false;
            // FitInParent keeps the texture's aspect ratio inside the square. SetPortraitTexture
            // updates the ratio for each new texture.
            var fit = imgGo.AddComponent<AspectRatioFitter>();
            fit.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
            fit.aspectRatio = 1f;

            var textGo = new GameObject("textCol");
            textGo.transform.SetParent(_headerBlock, false);
            var textCol = textGo.AddComponent<VerticalLayoutGroup>();
            textCol.spacing = 4f;
            textCol.childAlignment = TextAnchor.UpperLeft;
            textCol.childControlWidth = true;
            textCol.childForceExpandWidth = true;
            var textLe = textGo.AddComponent<LayoutElement>();
            // A flexible width of 1 lets the name and spec column take all the row width left
            // after the portrait and spacing.
            textLe.flexibleWidth = 1f;

            var nameGo = new GameObject("name");
            nameGo.transform.SetParent(textGo.transform, false);
            _headerName = nameGo.AddComponent<TextMeshProUGUI>();
            _headerName.fontSize = 20f;
            _headerName.fontStyle = FontStyles.Bold;
            _headerName.alignment = TextAlignmentOptions.TopLeft;
            _headerName.color = new Color(0.96f, 0.88f, 0.58f, 1f);
            // Placeholder dash until RefreshHeader writes the player's name.
            _headerName.text = "—";
            var nameLe = nameGo.AddComponent<LayoutElement>();
            nameLe.minHeight = 26f;

            var specGo = new GameObject("spec");
            specGo.transform.SetParent(textGo.transform, false);
            _headerSpec = specGo.AddComponent<TextMeshProUGUI>();
            _headerSpec.fontSize = 14f;
            _headerSpec.fontStyle = FontStyles.Italic;
            _headerSpec.alignment = TextAlignmentOptions.TopLeft;
            _headerSpec.color = new Color(0.92f, 0.62f, 0.28f, 1f);
            // Starts empty. RefreshHeader hides this object entirely whenever the spec text is
            // empty.
            _headerSpec.text = "";
            var specLe = specGo.AddComponent<LayoutElement>();
            specLe.minHeight = 20f;
        }

        /// <summary>
        /// Thin gold band below the header inset (full panel width).
        /// Sits between the portrait block and the stat scroll list.
        /// </summary>
        /// <param name="root">Window root transform (built in EnsureWindow, not null).</param>
        private static void BuildHeaderRule(RectTransform root)
        {
            var ruleGo = new GameObject("headerRule");
            ruleGo.transform.SetParent(root, false);
            _headerRule = ruleGo.AddComponent<RectTransform>();
            _headerRule.anchorMin = new Vector2(0f, 1f);
            _headerRule.anchorMax = new Vector2(1f, 1f);
            _headerRule.pivot = new Vector2(0.5f, 1f);
            // Placed directly under the header block at -154 px, spanning the full width,
            // HeaderRuleHeight tall, with a translucent gold tint.
            _headerRule.anchoredPosition = new Vector2(0f, -36f - HeaderBodyHeight);
            _headerRule.sizeDelta = new Vector2(0f, HeaderRuleHeight);
            var ruleImg = ruleGo.AddComponent<Image>();
            ruleImg.sprite = CharacterExtras.Plate();
            ruleImg.color = new Color(0.62f, 0.48f, 0.28f, 0.42f);
            ruleImg.raycastTarget = false;
        }

        /// <summary>
        /// Turns CraftPanelInnerFill into a neutral grey. It takes Rec. 601 luminance, moves it 72%
        /// of the way toward 0.11, clamps it to 0.08–0.20 and raises blue by 2%. For example, (0.3,
        /// 0.3, 0.3, 0.8) gives luminance 0.3, then 0.3 + 0.72 × (0.11 - 0.3) = 0.1632, so the
        /// result is (0.1632, 0.1632, 0.1665, 0.86).
        /// </summary>
        private static Color StatsBodyFill()
        {
            var p = CharacterExtras.CraftPanelInnerFill();
            float lum = 0.299f * p.r + 0.587f * p.g + 0.114f * p.b;
            float v = Mathf.Clamp(Mathf.Lerp(lum, 0.11f, 0.72f), 0.08f, 0.20f);
            return new Color(v, v, v * 1.02f, Mathf.Clamp01(p.a + 0.06f));
        }

        /// <summary>Sets portrait frame size only.</summary>
        private static void ApplyPortraitFrameSize(RectTransform frameRt)
        {
            // Accepts null, for the case where the portrait frame cannot be found by name.
            if (frameRt == null) return;
            frameRt.sizeDelta = new Vector2(PortraitOuter, PortraitOuter);
            if (frameRt.TryGetComponent<LayoutElement>(out var le))
            {
                le.preferredWidth = PortraitOuter;
                le.preferredHeight = PortraitOuter;
                le.minWidth = PortraitOuter;
                le.minHeight = PortraitOuter;
            }
        }

        /// <summary>
        /// Reapplies colours, sizes and padding to existing objects found through fields or by
        /// child name ("fill", "view", "portraitFrame"). Both open paths call it, so the body
        /// colour is recomputed from StatsBodyFill each time the panel opens.
        /// </summary>
        private static void ApplyPanelChrome()
        {
            if (_root == null) return;
            var body = StatsBodyFill();
            var fillTr = _root.Find("fill");
            if (fillTr != null && fillTr.TryGetComponent<Image>(out var fillImg))
                fillImg.color = body;
            var viewTr = _root.Find("view");
            if (viewTr != null && viewTr.TryGetComponent<Image>(out var viewImg))
                viewImg.color = body;
            if (_headerBlock != null)
            {
                _headerBlock.sizeDelta = new Vector2(0f, HeaderBodyHeight);
                if (_headerBlock.TryGetComponent<Image>(out var blockImg))
                    blockImg.color = HeaderFill;
                if (_headerBlock.TryGetComponent<HorizontalLayoutGroup>(out var rowGroup))
                    rowGroup.padding = new RectOffset(
                        (int)HeaderPortraitLeftPad,
                        4,
                        31,
                        29);
                ApplyPortraitFrameSize(_headerBlock.Find("portraitFrame") as RectTransform);
            }
            if (_titleBar != null && _titleBar.TryGetComponent<Image>(out var titleImg))
                titleImg.color = TitleFill;
            if (_headerRule != null && _headerRule.TryGetComponent<Image>(out var ruleImg))
            {
                ruleImg.sprite = CharacterExtras.Plate();
                ruleImg.color = new Color(0.62f, 0.48f, 0.28f, 0.42f);
                _headerRule.sizeDelta = new Vector2(0f, HeaderRuleHeight);
            }
        }

        private static Scrollbar AddScrollbar(RectTransform window)
        {
            // The top edge sits at 36 + 125 + 4 = 165 px from the window top, 4 px lower than the
            // viewport. The bottom inset is 12 px against the viewport's 10.
            var barGo = new GameObject("scroll");
            barGo.transform.SetParent(window, false);
            var barRt = barGo.AddComponent<RectTransform>();
            barRt.anchorMin = new Vector2(1f, 0f);
            barRt.anchorMax = new Vector2(1f, 1f);
            barRt.pivot = new Vector2(1f, 1f);
            barRt.offsetMin = new Vector2(-24f, 12f);
            barRt.offsetMax = new Vector2(-6f, -(36f + HeaderStackHeight + 4f));
            var barImg = barGo.AddComponent<Image>();
            barImg.color = ScrollTrackFill;

            var area = new GameObject("area");
            area.transform.SetParent(barRt, false);
            var areaRt = area.AddComponent<RectTransform>();
            areaRt.anchorMin = Vector2.zero;
            areaRt.anchorMax = Vector2.one;
            // The handle moves inside an area inset 3 px from the track, so the track colour shows
            // around it.
            areaRt.offsetMin = new Vector2(3f, 3f);
            areaRt.offsetMax = new Vector2(-3f, -3f);

            var handle = new GameObject("handle");
            handle.transform.SetParent(areaRt, false);
            var handleRt = handle.AddComponent<RectTransform>();
            handleRt.anchorMin = Vector2.zero;
            handleRt.anchorMax = Vector2.one;
            handleRt.sizeDelta = Vector2.zero;
            var handleImg = handle.AddComponent<Image>();
            handleImg.sprite = CharacterExtras.Plate();
            handleImg.color = new Color(0.78f, 0.55f, 0.22f, 0.98f);

            var bar = barGo.AddComponent<Scrollbar>();
            bar.handleRect = handleRt;
            bar.targetGraphic = handleImg;
            // With bottom-to-top direction a scroll value of 1 means the top, which matches
            // verticalNormalizedPosition = 1 in ScrollToTop.
            bar.direction = Scrollbar.Direction.BottomToTop;
            return bar;
        }

        /// <summary>
        /// Caches Valheim's inventory font tabs host (tabs/orn/t and friends).
        /// </summary>
        private static void EnsureFontTabs()
        {
            // Searches every descendant of InventoryGui, inactive ones included, for an object
            // named "tabs" that has a "gear" child. The first match is cached.
            if (_fontTabs != null || InventoryGui.instance == null) return;
            var all = InventoryGui.instance.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i].name != "tabs") continue;
                if (all[i].Find("gear") == null) continue;
                _fontTabs = all[i];
                return;
            }
        }

        /// <summary>Source label for panel titles (tabs > orn > t).</summary>
        private static TMP_Text PanelTitleSample()
        {
            // The sample is looked up each call until found. After that the cached label is
            // returned even if the tabs lookup would now differ.
            EnsureFontTabs();
            if (_panelTitleSample != null) return _panelTitleSample;
            if (_fontTabs != null)
            {
                var tabLabel = _fontTabs.Find("orn/t");
                if (tabLabel != null)
                    _panelTitleSample = tabLabel.GetComponent<TMP_Text>();
            }
            return _panelTitleSample;
        }

        private static void EnsureFonts()
        {
            // The current unscaled time is passed to ChatFont.Resolve with each font name.
            double now = Time.unscaledTimeAsDouble;
            // Resolved only while null, so a failed lookup is retried on each later call.
            if (_bodyFont == null)
                _bodyFont = ChatFont.Resolve("Valheim-AveriaSansLibre", now);
            // The title font is chosen in this order: the inventory tab label's font, then the
            // named serif font, then the body font.
            if (_titleFont != null) return;
            var sample = PanelTitleSample();
            if (sample != null && sample.font != null)
            {
                _titleFont = sample.font;
                return;
            }
            _titleFont = ChatFont.Resolve("Valheim-AveriaSerifLibre", now) ?? _bodyFont;
        }

        /// <summary>Panel title font (matches the inventory tabs' orn > t label).</summary>
        private static void ApplyTitleFont(TextMeshProUGUI label)
        {
            // Copies the tab label's font and shared material directly when available, so the
            // title matches that label even when _titleFont came from a fallback.
            if (label == null) return;
            EnsureFonts();
            var sample = PanelTitleSample();
            if (sample != null && sample.font != null)
            {
                label.font = sample.font;
                if (sample.fontSharedMaterial != null)
                    label.fontSharedMaterial = sample.fontSharedMaterial;
                return;
            }
            ApplyFontAsset(label, _titleFont);
        }

        /// <summary>Stat rows and portrait meta (always Averia body font).</summary>
        private static void ApplyBodyFont(TextMeshProUGUI label)
        {
            if (label == null) return;
            EnsureFonts();
            ApplyFontAsset(label, _bodyFont);
        }

        /// <summary>
        /// Uses the font's own material when it has one, so the text is not rendered with a
        /// material from another font asset.
        /// </summary>
        private static void ApplyFontAsset(TextMeshProUGUI label, TMP_FontAsset font)
        {
            if (label == null || font == null) return;
            label.font = font;
            if (font.material != null) label.fontSharedMaterial = font.material;
        }

        /// <summary>
        /// Clears velocity so leftover inertia does not move the list again, then sets the
        /// normalized position and the list's y offset together.
        /// </summary>
        private static void ScrollToTop()
        {
            if (_scroll == null || _list == null) return;
            _scroll.velocity = Vector2.zero;
            _scroll.verticalNormalizedPosition = 1f;
            _list.anchoredPosition = new Vector2(_list.anchoredPosition.x, 0f);
        }

        private static void AddCloseButton(RectTransform window)
        {
            var go = new GameObject("close");
            go.transform.SetParent(window, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(1f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(1f, 1f);
            // A 28 px square placed 4 px inside the top-right corner, overlapping the title bar's
            // right end.
            rt.sizeDelta = new Vector2(28f, 28f);
            rt.anchoredPosition = new Vector2(-4f, -4f);

            var img = go.AddComponent<Image>();
            img.sprite = CharacterExtras.Plate();
            img.color = new Color(0.62f, 0.48f, 0.28f, 0.95f);

            var btn = go.AddComponent<Button>();
            btn.targetGraphic = img;
            // Clicking the button runs Close, which saves the rect before hiding.
            btn.onClick.AddListener(Close);

            var xGo = new GameObject("x");
            xGo.transform.SetParent(go.transform, false);
            var xRt = xGo.AddComponent<RectTransform>();
            xRt.anchorMin = Vector2.zero;
            xRt.anchorMax = Vector2.one;
            var xText = xGo.AddComponent<TextMeshProUGUI>();
            xText.text = "×";
            xText.fontSize = SectionFontSize;
            xText.alignment = TextAlignmentOptions.Center;
            xText.color = new Color(0.93f, 0.82f, 0.52f, 1f);
            xText.raycastTarget = false;
        }

        // ---------- refresh ----------

        private static void Refresh(bool force)
        {
            // Does nothing before the window exists. The next refresh is scheduled before the
            // player check, so with no local player the refresh is retried every 0.75 s.
            if (_list == null) return;
            _nextRefresh = Time.unscaledTime + 0.75f;

            var player = Player.m_localPlayer;
            if (player == null) return;

            // The title text and font are reapplied on every refresh.
            _title.text = "Character Stats";
            ApplyTitleFont(_title);

            RefreshHeader(player, force);
            // Collect rebuilds _rows before any painting, and everything below reads that list.
            Collect(player);

            // A non-forced refresh repaints in place when the row structure still matches. A
            // forced one does the same but also jumps to the top. Only when repainting fails are
            // all children destroyed and rebuilt.
            if (!force && TryPaintExistingRows()) return;

            if (force && TryPaintExistingRows())
            {
                ScrollToTop();
                return;
            }

            float keepScroll = _scroll != null ? _scroll.verticalNormalizedPosition : 1f;
            // DestroyImmediate removes children at once, walking from the last index so the
            // remaining indices stay valid. Deferred Destroy would still count the old rows during
            // the rebuild and layout below.
            for (int i = _list.childCount - 1; i >= 0; i--)
                UnityEngine.Object.DestroyImmediate(_list.GetChild(i).gameObject);

            for (int i = 0; i < _rows.Count; i++)
                AddRow(_rows[i]);

            // Forcing the layout lets the ContentSizeFitter set the list height now, so the scroll
            // position restored next applies to the new height, not the old one.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_list);
            Canvas.ForceUpdateCanvases();
            if (force)
                ScrollToTop();
            else if (_scroll != null)
                _scroll.verticalNormalizedPosition = keepScroll;
        }

        /// <summary>
        /// Matches children to _rows by index. A different count, a missing child path or a wrong
        /// icon size returns false, and the caller rebuilds. A false result can come after earlier
        /// rows were already updated; the rebuild replaces them anyway.
        /// </summary>
        private static bool TryPaintExistingRows()
        {
            if (_list.childCount != _rows.Count) return false;
            for (int i = 0; i < _rows.Count; i++)
            {
                var child = _list.GetChild(i);
                var row = _rows[i];
                if (row.Kind == RowKind.Header)
                {
                    // These paths follow the names AddRow and AddSectionIcon give:
                    // section/h/labelGroup with "heading" and "icon/g" inside.
                    var labelGroup = child.Find("h/labelGroup");
                    if (labelGroup == null) return false;
                    var label = labelGroup.Find("heading")?.GetComponent<TextMeshProUGUI>();
                    if (label == null) return false;
                    var iconTr = labelGroup.Find("icon");
                    if (iconTr == null || iconTr.Find("g") == null) return false;
                    // Section headers built without an icon (TalmeVikIcons.Get returned null) or
                    // with a different SectionIconPx fail here, so such a list is rebuilt on every
                    // refresh.
                    if (!(iconTr is RectTransform iconSizeRt) || Mathf.Abs(iconSizeRt.sizeDelta.x - SectionIconPx) > 0.5f) return false;
                    // Text is assigned only when it differs, so unchanged labels are not marked
                    // dirty for a new mesh on each refresh.
                    if (label.text != row.Label) label.text = row.Label;
                    if (iconTr != null)
                    {
                        var le = iconTr.GetComponent<LayoutElement>();
                        if (le != null)
                        {
                            le.preferredWidth = SectionIconPx;
                            le.preferredHeight = SectionIconPx;
                            le.minWidth = SectionIconPx;
                            le.minHeight = SectionIconPx;
                        }
                    }
                    continue;
                }
                // Data, status and detail rows are all found by their "label" and "value"
                // children. Their kind only affects the colour written below.
                var labelTr = child.Find("label");
                var valueTr = child.Find("value");
                var labelTmp = labelTr != null ? labelTr.GetComponent<TextMeshProUGUI>() : null;
                var valueTmp = valueTr != null ? valueTr.GetComponent<TextMeshProUGUI>() : null;
                if (labelTmp == null || valueTmp == null) return false;
                string labelText = DisplayLabel(row.Label);
                if (labelTmp.text != labelText) labelTmp.text = labelText;
                string v = FormatRowValue(row);
                if (valueTmp.text != v) valueTmp.text = v;
                var color = ValueColor(row.Kind);
                if (valueTmp.color != color) valueTmp.color = color;
            }
            return true;
        }

        /// <summary>
        /// Status-effect titles, status details and everything else each get their own value
        /// colour.
        /// </summary>
        private static Color ValueColor(RowKind kind)
        {
            switch (kind)
            {
                case RowKind.StatusEffect: return ValueStatusTitle;
                case RowKind.StatusDetail: return ValueStatusDetail;
                default: return ValueDefault;
            }
        }

        /// <summary>
        /// Appends a colon unless one is already there, so "Health" becomes "Health:". Empty labels
        /// stay empty, which lets continuation rows show a blank label.
        /// </summary>
        private static string DisplayLabel(string label)
        {
            if (string.IsNullOrEmpty(label)) return "";
            return label[label.Length - 1] == ':' ? label : label + ":";
        }

        /// <summary>
        /// Null shows a dash. An empty value shows blank when the row has a label, as with
        /// RowLabelOnly rows, and a dash when both are empty.
        /// </summary>
        private static string FormatRowValue(StatRow row)
        {
            if (row.Value == null) return "—";
            if (row.Value.Length == 0)
                return !string.IsNullOrEmpty(row.Label) ? "" : "—";
            return row.Value;
        }

        /// <summary>
        /// A label row with a blank value, used as the heading line before a group of status rows
        /// that have no labels.
        /// </summary>
        private static void RowLabelOnly(string label)
        {
            _rows.Add(new StatRow { Kind = RowKind.Data, Label = label, Value = "" });
        }

        /// <summary>
        /// Called on every refresh. The name and spec always update, but the portrait only updates
        /// when the portrait option allows it.
        /// </summary>
        private static void RefreshHeader(Player player, bool forcePortrait)
        {
            if (_headerName == null) return;
            _headerName.text = player.GetPlayerName();
            ApplyBodyFont(_headerName);

            // The spec line is hidden when empty, so the name keeps the column to itself.
            string spec = StatsTalentFocus.Describe(player);
            if (_headerSpec != null)
            {
                _headerSpec.text = string.IsNullOrEmpty(spec) ? "" : spec;
                _headerSpec.gameObject.SetActive(!string.IsNullOrEmpty(spec));
                ApplyBodyFont(_headerSpec);
            }

            // A missing config entry counts as on.
            bool portraitOn = CyveTixPlugin.StatsPortrait == null || CyveTixPlugin.StatsPortrait.Value;
            if (_portrait == null) return;

            // With portraits off, the texture is cleared and a dark tint shown. _portraitTex is
            // left as it was.
            if (!portraitOn)
            {
                _portrait.texture = null;
                _portrait.color = new Color(0.15f, 0.12f, 0.08f, 1f);
                return;
            }

            // Character portrait
            if (StatsCharacterPortrait.TryGet(player, out var tex))
            {
                SetPortraitTexture(tex);
                return;
            }
            // When Request returns true, SetPortraitTexture is handed over as the callback. Until
            // any texture has been shown, the slot shows a dark placeholder; otherwise the
            // previous portrait stays visible.
            if (StatsCharacterPortrait.Request(player, SetPortraitTexture))
            {
                if (_portraitTex == null)
                {
                    _portrait.texture = null;
                    _portrait.color = new Color(0.18f, 0.14f, 0.1f, 1f);
                }
                return;
            }

            // No character portrait request possible: own Steam art only
            if (StatsSteamPortrait.TryGetLocal(out var steam))
            {
                SetPortraitTexture(steam);
                return;
            }
            if (_portraitTex == null)
            {
                _portrait.texture = null;
                _portrait.color = new Color(0.18f, 0.14f, 0.1f, 1f);
            }
        }

        /// <summary>Shows the texture in the portrait slot and fits its aspect.</summary>
        private static void SetPortraitTexture(Texture2D tex)
        {
            // Both the RawImage and the texture must be non-null. A null texture leaves the
            // current display untouched.
            if (_portrait == null || tex == null) return;
            // A previously shown texture is destroyed when replaced, unless it is the same object
            // or is named TalmeVik_CharPortrait. Textures passed in under any other name become
            // owned by this window.
            if (_portraitTex != null && _portraitTex != tex && _portraitTex.name != "TalmeVik_CharPortrait")
                UnityEngine.Object.Destroy(_portraitTex);
            _portraitTex = tex;
            _portrait.texture = tex;
            _portrait.color = Color.white;
            var fit = _portrait.GetComponent<AspectRatioFitter>();
            // A 256 x 128 texture gives ratio 2, and FitInParent then fits it inside the square.
            // The height check avoids dividing by zero.
            if (fit != null && tex.height > 0)
                fit.aspectRatio = (float)tex.width / tex.height;
        }

        /// <summary>
        /// Creates one child under _list for a row. TryPaintExistingRows looks up the object names
        /// used here, so renaming one makes every refresh fall back to a full rebuild.
        /// </summary>
        private static void AddRow(StatRow row)
        {
            if (row.Kind == RowKind.Header)
            {
                // Section row: a stretched container centering an icon + heading group.
                var hGo = new GameObject("section");
                // Section rows are 34 px tall. The heading group inside is centred horizontally.
                hGo.transform.SetParent(_list, false);
                var hLe = hGo.AddComponent<LayoutElement>();
                hLe.minHeight = 34f;
                hLe.preferredHeight = 34f;

                var containerGo = new GameObject("h");
                containerGo.transform.SetParent(hGo.transform, false);
                // The container stretches over the section row and force-expands its children's
                // width. The label group beneath has zero flex, so the icon and heading sit as a
                // centred cluster.
                var containerHlg = containerGo.AddComponent<HorizontalLayoutGroup>();
                containerHlg.spacing = 0f;
                containerHlg.childAlignment = TextAnchor.MiddleCenter;
                containerHlg.childControlWidth = true;
                containerHlg.childControlHeight = true;
                containerHlg.childForceExpandWidth = true;
                containerHlg.childForceExpandHeight = false;
                containerHlg.padding = new RectOffset(0, 0, 4, 4);
                var containerRt = containerGo.transform as RectTransform;
                containerRt.anchorMin = Vector2.zero;
                containerRt.anchorMax = Vector2.one;
                containerRt.offsetMin = Vector2.zero;
                containerRt.offsetMax = Vector2.zero;

                var labelGroupGo = new GameObject("labelGroup");
                labelGroupGo.transform.SetParent(containerGo.transform, false);
                var labelGroupHlg = labelGroupGo.AddComponent<HorizontalLayoutGroup>();
                labelGroupHlg.spacing = 3f;
                labelGroupHlg.childAlignment = TextAnchor.MiddleCenter;
                labelGroupHlg.childControlWidth = true;
                labelGroupHlg.childControlHeight = true;
                labelGroupHlg.childForceExpandWidth = false;
                labelGroupHlg.childForceExpandHeight = false;
                var labelGroupLe = labelGroupGo.AddComponent<LayoutElement>();
                labelGroupLe.flexibleWidth = 0f;
                labelGroupLe.flexibleHeight = 0f;

                // The icon object is created only when the sprite resolves. Without it
                // TryPaintExistingRows refuses to reuse the row.
                AddSectionIcon(labelGroupGo.transform, row.Icon);

                var labelGo = new GameObject("heading");
                labelGo.transform.SetParent(labelGroupGo.transform, false);
                var label = labelGo.AddComponent<TextMeshProUGUI>();
                label.text = row.Label;
                label.fontSize = SectionFontSize;
                label.fontStyle = FontStyles.Bold;
                label.color = SectionTitleColor;
                label.alignment = TextAlignmentOptions.Left;
                // Headings do not wrap, so a long title widens the group instead of adding lines.
                label.textWrappingMode = TextWrappingModes.NoWrap;
                var headingLe = labelGo.AddComponent<LayoutElement>();
                headingLe.flexibleWidth = 0f;
                headingLe.preferredHeight = 22f;
                headingLe.minHeight = 20f;
                ApplyBodyFont(label);
                return;
            }

            var go = new GameObject("row");
            go.transform.SetParent(_list, false);
            var le = go.AddComponent<LayoutElement>();
            var hlg = go.AddComponent<HorizontalLayoutGroup>();
            hlg.childControlWidth = true;
            hlg.childControlHeight = true;
            hlg.childForceExpandWidth = false;
            hlg.childForceExpandHeight = false;
            hlg.spacing = 6f;
            hlg.padding = new RectOffset(4, 2, 0, 0);
            hlg.childAlignment = TextAnchor.MiddleLeft;
            // Data rows are at least 20 px tall. The label keeps its own width, and the value
            // column below wraps long text.
            le.minHeight = 20f;

            var labelTr = new GameObject("label");
            labelTr.transform.SetParent(go.transform, false);
            labelTr.AddComponent<RectTransform>();
            var labelLabel = labelTr.AddComponent<TextMeshProUGUI>();
            labelLabel.text = DisplayLabel(row.Label);
            labelLabel.fontSize = 13f;
            labelLabel.color = new Color(0.75f, 0.68f, 0.55f, 1f);
            labelLabel.alignment = TextAlignmentOptions.Left;
            labelLabel.enableWordWrapping = false;
            var labelLe = labelTr.AddComponent<LayoutElement>();
            // The label never grows (zero flexible width) but stays at least 40 px wide. The
            // value, with flexible width 1, takes the rest of the row.
            labelLe.flexibleWidth = 0f;
            labelLe.minWidth = 40f;
            ApplyBodyFont(labelLabel);

            var valueTr = new GameObject("value");
            valueTr.transform.SetParent(go.transform, false);
            valueTr.AddComponent<RectTransform>();
            var valueLabel = valueTr.AddComponent<TextMeshProUGUI>();
            valueLabel.text = FormatRowValue(row);
            // Status detail lines use 12 px text against 13 px elsewhere, which sets them apart
            // under their effect name.
            valueLabel.fontSize = row.Kind == RowKind.StatusDetail ? 12f : 13f;
            valueLabel.color = ValueColor(row.Kind);
            valueLabel.alignment = TextAlignmentOptions.Left;
            valueLabel.enableWordWrapping = true;
            var valueLe = valueTr.AddComponent<LayoutElement>();
            valueLe.flexibleWidth = 1f;
            ApplyBodyFont(valueLabel);
        }

        /// <summary>
        /// Refills _rows in a fixed order of five sections. The order decides child indices, so a
        /// changing number of foods, effects or powers changes the count and forces a rebuild.
        /// </summary>
        private static void Collect(Player player)
        {
            _rows.Clear();

            Section("Vitals", "flame");
            Row("Health", Pair(player.GetHealth(), player.GetMaxHealth()));
            Row("Stamina", Pair(player.GetStamina(), player.GetMaxStamina()));
            Row("Eitr", Pair(player.GetEitr(), player.GetMaxEitr()));
            Row("Health regen", HealthRegenPerSecond(player));
            Row("Stamina regen", StaminaRegenPerSecond(player));
            Row("Eitr regen", EitrRegenPerSecond(player));

            Section("Defense", "shield");
            Row("Total armor", F1(player.GetBodyArmor()));
            Row("Move speed", MoveSpeed(player));
            AddResists(player);
            Row("Block", F0(BlockPower(player)));

            Section("Inventory & mobility", "weight");
            // For example, 87.5 kg carried of 300 reads "87.5 / 300 kg".
            Row("Weight", Pair(player.GetInventory().GetTotalWeight(), player.GetMaxCarryWeight(), "kg"));
            Row("Encumbered", player.IsEncumbered() ? "Yes" : "No");

            Section("Buffs & status", "spark");
            AddFoods(player);
            AddStatusEffects(player);
            AddGuardian(player);

            Section("Skills", "swords");
            AddWeaponSkills(player);
            Row("Blocking", SkillLevel(player, Skills.SkillType.Blocking));
            Row("Run", SkillLevel(player, Skills.SkillType.Run));
            Row("Jump", SkillLevel(player, Skills.SkillType.Jump));
            Row("Dodge", SkillLevel(player, Skills.SkillType.Dodge));
        }

        /// <summary>
        /// Skips the icon entirely when TalmeVikIcons.Get returns null, leaving the heading alone
        /// in its group.
        /// </summary>
        private static void AddSectionIcon(Transform parent, string iconName)
        {
            var sprite = TalmeVikIcons.Get(iconName);
            if (sprite == null) return;

            var iconGo = new GameObject("icon");
            iconGo.transform.SetParent(parent, false);
            var iconRt = iconGo.AddComponent<RectTransform>();
            iconRt.sizeDelta = new Vector2(SectionIconPx, SectionIconPx);
            var iconLe = iconGo.AddComponent<LayoutElement>();
            iconLe.ignoreLayout = false;
            iconLe.preferredWidth = SectionIconPx;
            iconLe.preferredHeight = SectionIconPx;
            iconLe.minWidth = SectionIconPx;
            iconLe.minHeight = SectionIconPx;
            iconLe.flexibleWidth = 0f;
            iconLe.flexibleHeight = 0f;

            var imgGo = new GameObject("g");
            imgGo.transform.SetParent(iconGo.transform, false);
            var imgRt = imgGo.AddComponent<RectTransform>();
            imgRt.anchorMin = new Vector2(0.5f, 0.5f);
            imgRt.anchorMax = new Vector2(0.5f, 0.5f);
            imgRt.pivot = new Vector2(0.5f, 0.5f);
            imgRt.sizeDelta = new Vector2(SectionIconPx, SectionIconPx);
            var img = imgGo.AddComponent<Image>();
            img.sprite = sprite;
            img.preserveAspect = true;
            img.color = SectionIconColor;
            img.raycastTarget = false;
            // SetNativeSize resets the size to the sprite's pixel size. The next line forces it
            // back to the 14 px square, and preserveAspect keeps the sprite undistorted inside.
            img.SetNativeSize();
            imgRt.sizeDelta = new Vector2(SectionIconPx, SectionIconPx);
        }

        private static void Section(string title, string icon = null)
        {
            // Section rows carry the icon name. Their empty Value is not displayed.
            _rows.Add(new StatRow { Kind = RowKind.Header, Label = title, Value = "", Icon = icon });
        }

        private static void Row(string label, string value)
        {
            // A null value becomes a dash, so every data row shows something.
            _rows.Add(new StatRow { Kind = RowKind.Data, Label = label, Value = value ?? "—" });
        }

        private static void RowStatus(string value)
        {
            // Status rows have empty labels, so DisplayLabel shows nothing and the text sits in
            // the value column.
            _rows.Add(new StatRow { Kind = RowKind.StatusEffect, Label = "", Value = value ?? "—" });
        }

        private static void RowStatusDetail(string value)
        {
            _rows.Add(new StatRow { Kind = RowKind.StatusDetail, Label = "", Value = value ?? "—" });
        }

        /// <summary>
        /// Both numbers go through F0. For example, (87.5, 300, "kg") gives "87.5 / 300 kg", and
        /// with no suffix there is no trailing space.
        /// </summary>
        private static string Pair(float current, float max, string suffix = "")
        {
            string s = suffix.Length > 0 ? " " + suffix : "";
            return F0(current) + " / " + F0(max) + s;
        }

        /// <summary>
        /// Formats with invariant culture, at most one decimal and no trailing ".0": 12.34 becomes
        /// "12.3" and 5 becomes "5".
        /// </summary>
        private static string F0(float v) { return v.ToString("0.#", CultureInfo.InvariantCulture); }
        private static string F1(float v) { return v.ToString("0.#", CultureInfo.InvariantCulture); }

        private static string MoveSpeed(Player player)
        {
            // A modifier of -0.05 shows "-5%". Zero and positive values get an explicit plus, so 0
            // shows "+0%".
            float pct = player.GetEquipmentMovementModifier() * 100f;
            string sign = pct >= 0f ? "+" : "";
            return sign + pct.ToString("0.#", CultureInfo.InvariantCulture) + "%";
        }

        // ---------- regen ----------

        private static string HealthRegenPerSecond(Player player)
        {
            float food = 0f;
            foreach (Player.Food f in player.GetFoods())
                if (f?.m_item?.m_shared != null) food += f.m_item.m_shared.m_foodRegen;
            float mult = 1f;
            player.GetSEMan().ModifyHealthRegen(ref mult);
            food *= mult;
            const float ticksPerSecond = 10f;
            if (!(food > 0.01f)) return "—";
            return F1(food / ticksPerSecond) + " / s";
        }

        private static string StaminaRegenPerSecond(Player player)
        {
            // A maximum below 1 shows a dash, which also keeps the stamina/max division below well
            // defined.
            float max = player.GetMaxStamina();
            if (max < 1f) return "—";
            float stamina = player.GetStamina();
            // Base regen plus extra in proportion to the missing fraction. With base 6, stamina 50
            // of 100, time multiplier 1 and status and game rates of 1, the result is 6 + 0.5 × 6
            // = 9, shown as "9 / s".
            float rate = player.m_staminaRegen
                         + (1f - stamina / max) * player.m_staminaRegen * player.m_staminaRegenTimeMultiplier;
            float seMultiplier = 1f;
            player.GetSEMan().ModifyStaminaRegen(ref seMultiplier);
            rate *= seMultiplier * Game.m_staminaRegenRate;
            return F1(rate) + " / s";
        }

        private static string EitrRegenPerSecond(Player player)
        {
            float max = player.GetMaxEitr();
            if (max < 1f) return "—";
            float eitr = player.GetEitr();
            // Doubles the base regen at zero eitr and tapers to the base at full. Base 2 at 0 of
            // 40 gives 4, and an equipment modifier of +0.25 then makes it 5.
            float rate = player.m_eiterRegen + (1f - eitr / max) * player.m_eiterRegen;
            float seMultiplier = 1f;
            player.GetSEMan().ModifyEitrRegen(ref seMultiplier);
            rate *= seMultiplier * (1f + player.GetEquipmentEitrRegenModifier());
            return F1(rate) + " / s";
        }

        // ---------- resists / blocking ----------

        private static void AddResists(Player player)
        {
            // names and types are parallel arrays read by the same index, so they must keep the
            // same length and order.
            var mods = player.GetDamageModifiers();
            string[] names = { "Slash", "Pierce", "Blunt", "Fire", "Frost", "Lightning", "Poison", "Spirit" };
            HitData.DamageType[] types =
            {
                HitData.DamageType.Slash,
                HitData.DamageType.Pierce,
                HitData.DamageType.Blunt,
                HitData.DamageType.Fire,
                HitData.DamageType.Frost,
                HitData.DamageType.Lightning,
                HitData.DamageType.Poison,
                HitData.DamageType.Spirit
            };
            var resist = new List<string>();
            var weak = new List<string>();
            for (int i = 0; i < types.Length; i++)
            {
                HitData.DamageModifier mod = mods.GetModifier(types[i]);
                // Only resistant, very resistant and immune go into the first list, and only weak
                // and very weak into the second. Other modifiers appear in neither.
                if (mod == HitData.DamageModifier.Resistant
                    || mod == HitData.DamageModifier.VeryResistant
                    || mod == HitData.DamageModifier.Immune)
                    resist.Add(names[i] + " (" + ModLabel(mod) + ")");
                else if (mod == HitData.DamageModifier.Weak || mod == HitData.DamageModifier.VeryWeak)
                    weak.Add(names[i] + " (" + ModLabel(mod) + ")");
            }
            // Entries are joined with commas, for example "Fire (Resistant), Poison (Very
            // resistant)". An empty list shows a dash.
            Row("Resistances", resist.Count > 0 ? string.Join(", ", resist) : "—");
            Row("Weaknesses", weak.Count > 0 ? string.Join(", ", weak) : "—");
        }

        private static string ModLabel(HitData.DamageModifier mod)
        {
            switch (mod)
            {
                case HitData.DamageModifier.Immune: return "Immune";
                case HitData.DamageModifier.VeryResistant: return "Very resistant";
                case HitData.DamageModifier.Resistant: return "Resistant";
                case HitData.DamageModifier.Weak: return "Weak";
                case HitData.DamageModifier.VeryWeak: return "Very weak";
                // Any other modifier falls back to its enum name.
                default: return mod.ToString();
            }
        }

        private static ItemDrop.ItemData FindShield(Player player)
        {
            // Returns the first equipped item whose type is Shield, or null.
            foreach (var item in player.GetInventory().GetEquippedItems())
                if (item?.m_shared != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
                    return item;
            return null;
        }

        private static float BlockPower(Player player)
        {
            // The first equipped shield found supplies its block power. Without a shield the
            // Blocking skill level is shown.
            var shield = FindShield(player);
            return shield != null
                ? shield.GetBaseBlockPower()
                : player.GetSkillLevel(Skills.SkillType.Blocking);
        }

        // ---------- foods / status ----------

        private static void AddFoods(Player player)
        {
            // A null or empty food list gives a single "Food" row with a dash.
            var foods = player.GetFoods();
            if (foods == null || foods.Count == 0)
            {
                Row("Food", "—");
                return;
            }
            for (int i = 0; i < foods.Count; i++)
            {
                var f = foods[i];
                if (f?.m_item == null) continue;
                string n = f.m_item.m_shared.m_name;
                string time = FormatTime(f.m_time);
                // Only the row at index 0 carries the "Food" label. Later foods have blank labels
                // so they read as one group. Each value is the localized name, two spaces, then
                // the remaining time.
                Row(i == 0 ? "Food" : "", Localization.instance.Localize(n) + "  " + time);
            }
        }

        private static void AddStatusEffects(Player player)
        {
            // An empty or null list gives a single dash row.
            var list = player.GetSEMan().GetStatusEffects();
            if (list == null || list.Count == 0)
            {
                Row("Status effects", "—");
                return;
            }

            int shown = 0;
            for (int i = 0; i < list.Count; i++)
            {
                var se = list[i];
                if (se == null || string.IsNullOrEmpty(se.m_name)) continue;
                if (se.m_name.IndexOf("guardian", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                // Guardian power effects are listed in their own section below.
                if (se.m_name.StartsWith("PassivePowers", StringComparison.OrdinalIgnoreCase)) continue;
                // Times of 0.5 s or less, including effects with no timer, are left out of the
                // line.
                float time = StatusTime(se);
                string t = time > 0.5f ? FormatTime(time) : "";
                string name = Localization.instance != null ? Localization.instance.Localize(se.m_name) : se.m_name;
                string detailLine = name + (t.Length > 0 ? "  " + t : "");
                // The "Status effects" label row is added just before the first effect that passes
                // the filters. If every effect is filtered out, the single dash row below appears
                // instead.
                if (shown == 0) RowLabelOnly("Status effects");
                RowStatus(detailLine);
                var details = StatusEffectDetails(se, name);
                for (int d = 0; d < details.Count; d++)
                    RowStatusDetail("· " + details[d]);
                shown++;
            }

            if (shown == 0)
                Row("Status effects", "—");
        }

        private static void AddGuardian(Player player)
        {
            // The current power and its cooldown come back through out parameters. A cooldown over
            // 0.5 s shows as, for example, "2m 5s CD"; anything less shows "Ready".
            player.GetGuardianPowerHUD(out StatusEffect current, out float cd);
            string name = current != null && !string.IsNullOrEmpty(current.m_name)
                ? (Localization.instance != null ? Localization.instance.Localize(current.m_name) : current.m_name)
                : "";
            string status = cd > 0.5f ? FormatTime(cd) + " CD" : "Ready";
            Row("Forsaken power", name.Length > 0 ? name + " · " + status : status);
            AddGuardianPowers(player);
        }

        /// <summary>
        /// Shows PassivePowers active/passive state plus localized effect descriptions.
        /// </summary>
        private static void AddGuardianPowers(Player player)
        {
            // Needs the PassivePowers type and the m_guardianPower field. Without them the section
            // is skipped without a placeholder row.
            if (player == null || PassiveModType == null || GuardianPowerField == null) return;
            var display = CyveTixPlugin.StatsGuardianPowers;
            if (display != null && !display.Value) return;

            var owned = new List<string>();
            // The player's powers are read as one comma-separated string. Blank entries are
            // dropped after trimming.
            string powers = GuardianPowerField.GetValue(player) as string;
            if (!string.IsNullOrEmpty(powers))
            {
                var parts = powers.Split(',');
                for (int i = 0; i < parts.Length; i++)
                {
                    string key = parts[i].Trim();
                    if (key.Length > 0) owned.Add(key);
                }
            }

            // The number of rows defaults to 2, or comes from the config clamped to 1–7. It is
            // raised to the owned count and then capped at 7. Config 2 with three owned powers
            // gives 3 rows; config 3 with one owned gives one power row and two dash rows.
            int maximum = 2;
            var maxField = PassiveMaxPowers != null ? PassiveMaxPowers.GetValue(null) as ConfigEntry<int> : null;
            if (maxField != null) maximum = Mathf.Clamp(maxField.Value, 1, 7);
            maximum = Mathf.Max(maximum, owned.Count);
            if (maximum > 7) maximum = 7;

            if (owned.Count == 0)
            {
                Row("Guardian powers", "—");
                return;
            }
            RowLabelOnly("Guardian powers");
            for (int i = 0; i < maximum; i++)
            {
                if (i >= owned.Count)
                {
                    Row("", "—");
                    continue;
                }
                string key = owned[i];
                // Each owned power gets a status row with name and state, followed by detail rows
                // with its passive descriptions.
                RowStatus(GuardianPowerName(key) + " · " + GuardianPowerState(player, key));
                var descriptions = GuardianPowerDescriptions(key, "passive");
                for (int d = 0; d < descriptions.Count; d++)
                    RowStatusDetail("· " + descriptions[d]);
            }
        }

        private static string GuardianPowerName(string key)
        {
            // Looks up the status effect by the stable hash of the key. When no effect or name is
            // found, the raw key is shown.
            var se = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(key.GetStableHashCode()) : null;
            if (se == null || string.IsNullOrEmpty(se.m_name)) return key;
            return Localization.instance != null ? Localization.instance.Localize(se.m_name) : se.m_name;
        }

        private static string GuardianPowerState(Player player, string key)
        {
            // The active and depleted effects are found under the names "PassivePowers <key>" and
            // "PassivePowers Depletion <key>". Active is checked first, so an active power is
            // never reported as depleted.
            float active = GuardianPowerEffectTime(player, "PassivePowers " + key);
            if (active > 0.5f)
                return "Active " + FormatTime(active);

            float cooldown = GuardianPowerEffectTime(player, "PassivePowers Depletion " + key);
            if (cooldown > 0.5f)
                return "Depleted " + FormatTime(cooldown);

            return "Passive";
        }

        private static float GuardianPowerEffectTime(Player player, string effectName)
        {
            if (player == null) return 0f;
            var effect = player.GetSEMan().GetStatusEffect(effectName.GetStableHashCode());
            return StatusTime(effect);
        }

        private static List<string> GuardianPowerDescriptions(string powerName, string type)
        {
            var lines = new List<string>();
            // Returns an empty list when the config dictionary or localization is missing.
            if (PassiveBossConfigs == null || Localization.instance == null) return lines;
            try
            {
                var all = PassiveBossConfigs.GetValue(null) as IDictionary;
                if (all == null || !all.Contains(powerName)) return lines;
                object boss = all[powerName];
                if (boss == null) return lines;
                var configs = Member(boss, "Configs") as IEnumerable;
                if (configs == null) return lines;
                // The type argument chooses which field of each config holds the number. Only
                // positive values with a non-empty description produce a line.
                string boxedField = type == "active" ? "BoxedActive" : "BoxedPassive";
                foreach (object c in configs)
                {
                    if (c == null) continue;
                    int value = ToInt(Member(c, boxedField));
                    if (value <= 0) continue;
                    string desc = Member(c, "Desc") as string;
                    if (string.IsNullOrEmpty(desc)) continue;
                    // The "$powers_type_<type>: " token is prefixed to the description, and the
                    // value is passed as the localization argument.
                    string localized = Localization.instance.Localize("$powers_type_" + type + ": " + desc, value.ToString(CultureInfo.InvariantCulture));
                    if (!string.IsNullOrEmpty(localized)) lines.Add(localized);
                }
            }
            catch (Exception) { /* ignore */ }
            return lines;
        }

        /// <summary>Field/property reader for the nested Config classes.</summary>
        private static object Member(object target, string name)
        {
            if (target == null) return null;
            var type = target.GetType();
            var f = type.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (f != null) return f.GetValue(target);
            var p = type.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            return p != null ? p.GetValue(target, null) : null;
        }

        private static int ToInt(object value)
        {
            // Null converts to 0, and any value Convert cannot turn into an int also gives 0.
            try { return Convert.ToInt32(value, CultureInfo.InvariantCulture); } catch (Exception) { return 0; }
        }

        // ---------- weapon skills ----------

        private static readonly Skills.SkillType[] AllWeaponSkills =
        {
            Skills.SkillType.Swords,
            Skills.SkillType.Knives,
            Skills.SkillType.Clubs,
            Skills.SkillType.Polearms,
            Skills.SkillType.Spears,
            Skills.SkillType.Axes,
            Skills.SkillType.Bows,
            Skills.SkillType.Crossbows,
            Skills.SkillType.Unarmed,
            Skills.SkillType.ElementalMagic,
            Skills.SkillType.BloodMagic
        };

        private static void AddWeaponSkills(Player player)
        {
            for (int i = 0; i < AllWeaponSkills.Length; i++)
            {
                var skill = AllWeaponSkills[i];
                Row(SkillName(skill), WeaponSkillValue(player, skill));
            }
        }

        private static string WeaponSkillValue(Player player, Skills.SkillType skill)
        {
            // Levels of 0.001 or less show a dash, unlike SkillLevel, which shows "0".
            float level = player.GetSkillLevel(skill);
            return level > 0.001f ? F0(level) : "—";
        }

        private static string SkillName(Skills.SkillType skill)
        {
            // Only these three have custom names. Any other skill shows its enum name as written.
            switch (skill)
            {
                case Skills.SkillType.WoodCutting: return "Woodcutting";
                case Skills.SkillType.ElementalMagic: return "Elemental magic";
                case Skills.SkillType.BloodMagic: return "Blood magic";
                default: return skill.ToString();
            }
        }

        /// <summary>
        /// Shows the level through F0 even at zero, so Blocking, Run, Jump and Dodge always show a
        /// number.
        /// </summary>
        private static string SkillLevel(Player player, Skills.SkillType skill)
        {
            return F0(player.GetSkillLevel(skill));
        }

        // ---------- cached reflection (rows refresh every 0.75s on Stats tab) ----------
        private static readonly FieldInfo StatusEffectTimeField =
            AccessTools.Field(typeof(StatusEffect), "m_time");
        /// <summary>
        /// The player's power list is read as a string from this field.
        /// </summary>
        private static readonly FieldInfo GuardianPowerField =
            AccessTools.Field(typeof(Player), "m_guardianPower");
        // PassivePowers soft dependency: the type and its two static fields are
        // resolved once here, not on every refresh.
        private static readonly Type PassiveModType       = ModTypes.Find("PassivePowers", "PassivePowers.PassivePowers");
        /// <summary>
        /// A static dictionary keyed by power name, read in GuardianPowerDescriptions.
        /// </summary>
        private static readonly FieldInfo PassiveBossConfigs = PassiveModType != null ? AccessTools.Field(PassiveModType, "activeBossConfigs") : null;
        /// <summary>
        /// Read as a ConfigEntry&lt;int&gt;. When it is missing or of another type,
        /// AddGuardianPowers keeps its default of 2.
        /// </summary>
        private static readonly FieldInfo PassiveMaxPowers   = PassiveModType != null ? AccessTools.Field(PassiveModType, "maximumBossPowers") : null;

        /// <summary>
        /// The header and title bar reuse the scrollbar track colour, so all three dark strips
        /// match.
        /// </summary>
        private static readonly Color ScrollTrackFill = new Color(0.07f, 0.05f, 0.03f, 0.92f);
        private static readonly Color HeaderFill = ScrollTrackFill;
        private static readonly Color TitleFill = ScrollTrackFill;
        private static readonly Color SectionTitleColor = new Color(0.9f, 0.78f, 0.48f, 1f);
        /// <summary>Section header icons: dark charcoal.</summary>
        private static readonly Color SectionIconColor = new Color(0.05f, 0.05f, 0.05f, 1f);
        private static readonly Color ValueDefault = new Color(0.96f, 0.92f, 0.82f, 1f);
        private static readonly Color ValueStatusTitle = new Color(0.93f, 0.84f, 0.62f, 1f);
        private static readonly Color ValueStatusDetail = new Color(0.68f, 0.64f, 0.54f, 0.95f);

        // ---------- state ----------

        private enum RowKind { Header, Data, StatusEffect, StatusDetail }

        /// <summary>
        /// One row to display. Icon is used only by Header rows, and Label/Value feed the label and
        /// value texts of the others.
        /// </summary>
        private struct StatRow
        {
            public RowKind Kind;
            public string Label;
            public string Value;
            public string Icon;
        }

        /// <summary>
        /// Reused across refreshes. Collect clears it, and the painters read it by index against
        /// _list's children.
        /// </summary>
        private static readonly List<StatRow> _rows = new List<StatRow>();

        // ---------- window geometry persistence ----------

        internal static string Format(float x, float y, float w, float h)
        {
            return x.ToString(CultureInfo.InvariantCulture) + "|"
                   + y.ToString(CultureInfo.InvariantCulture) + "|"
                   + w.ToString(CultureInfo.InvariantCulture) + "|"
                   + h.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Accepts exactly four fields and requires all of them to parse. On failure it returns
        /// false, and the caller then ignores the outputs.
        /// </summary>
        internal static bool TryParse(string raw, out float x, out float y, out float w, out float h)
        {
            x = y = w = h = 0f;
            if (string.IsNullOrEmpty(raw)) return false;
            var parts = raw.Split('|');
            if (parts.Length != 4) return false;
            return float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y)
                && float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out w)
                && float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out h);
        }

        private static void SaveRect()
        {
            if (_root == null) return;
            // Stores the current anchoredPosition and sizeDelta, then flushes PlayerPrefs to disk
            // right away.
            PlayerPrefs.SetString(PrefRect, Format(
                _root.anchoredPosition.x, _root.anchoredPosition.y,
                _root.sizeDelta.x, _root.sizeDelta.y));
            PlayerPrefs.Save();
        }

        private static void ApplySavedRect()
        {
            if (_root == null) return;
            // With no saved string or a malformed one, the current position and size stay as they
            // are.
            if (TryParse(PlayerPrefs.GetString(PrefRect, ""), out float x, out float y, out float w, out float h))
            {
                _root.anchoredPosition = new Vector2(x, y);
                // The size is held to at least 320 x 360, so a saved width of 200 restores as 320.
                _root.sizeDelta = new Vector2(Mathf.Max(320f, w), Mathf.Max(360f, h));
            }
        }

        // SE m_time is not public; it is read through the cached field.
        private static float StatusTime(StatusEffect se)
        {
            // Effects with no positive ttl count as timeless and return 0, so callers show no
            // time.
            if (se == null || se.m_ttl <= 0f) return 0f;
            // Remaining time is ttl minus elapsed, clamped at zero. With ttl 300 and m_time 120 it
            // is 180 s, which FormatTime shows as "3m 0s".
            float elapsed = StatusEffectTimeField?.GetValue(se) is float f ? f : 0f;
            return Mathf.Max(0f, se.m_ttl - elapsed);
        }

        private static string FormatTime(float seconds)
        {
            // An hour or more gives "h m", a minute or more gives "m s", and anything shorter
            // rounds up to whole seconds: 3725 gives "1h 2m", 125 gives "2m 5s", 4.2 gives "5s".
            // Negative input gives an empty string.
            if (seconds < 0f) return "";
            if (seconds >= 3600f)
                return Mathf.FloorToInt(seconds / 3600f) + "h " + Mathf.FloorToInt((seconds % 3600f) / 60f) + "m";
            if (seconds >= 60f)
                return Mathf.FloorToInt(seconds / 60f) + "m " + Mathf.FloorToInt(seconds % 60f) + "s";
            return Mathf.CeilToInt(seconds) + "s";
        }

        /// <summary>
        /// Appends SE tooltip lines as muted detail.
        /// Data comes from StatusEffect.GetTooltipString() / m_tooltip, filtered for
        /// duplicate lines and lines that only repeat the effect's name.
        /// </summary>
        private static List<string> StatusEffectDetails(StatusEffect se, string localizedName)
        {
            var lines = new List<string>();
            if (se == null) return lines;

            string raw = null;
            try { raw = se.GetTooltipString(); }
            catch (Exception) { /* tooltip build can throw on odd SEs; fall through to m_tooltip */ }

            // An empty or whitespace tooltip string falls back to m_tooltip. When both are empty,
            // no details are returned.
            if (string.IsNullOrWhiteSpace(raw) && !string.IsNullOrEmpty(se.m_tooltip))
                raw = se.m_tooltip;
            if (string.IsNullOrWhiteSpace(raw)) return lines;

            // Localization runs before tag stripping, so any markup added by localization is
            // removed as well.
            if (Localization.instance != null)
                raw = Localization.instance.Localize(raw);

            // Line endings are normalized so that CRLF, CR and LF all split into the same separate
            // lines.
            raw = StripRichText(raw).Replace("\r\n", "\n").Replace('\r', '\n');
            string[] parts = raw.Split('\n');
            string name = localizedName ?? "";

            for (int i = 0; i < parts.Length; i++)
            {
                string line = parts[i].Trim();
                if (line.Length == 0) continue;
                if (name.Length > 0)
                {
                    if (string.Equals(line, name, StringComparison.OrdinalIgnoreCase)) continue;
                    // A leading repeat of the effect name is removed only when followed by ':' or
                    // ','. With name "Rested", "Rested: Comfort 5" becomes "Comfort 5", while
                    // "Restedness" is kept as is.
                    if (line.StartsWith(name, StringComparison.OrdinalIgnoreCase))
                    {
                        if (line.Length == name.Length || line[name.Length] == ':' || line[name.Length] == ',')
                        {
                            line = line.Substring(name.Length).TrimStart(':', ',', ' ', '-');
                            if (line.Length == 0) continue;
                        }
                    }
                }
                // Duplicates are dropped by an exact, case-sensitive match against lines already
                // kept.
                if (!lines.Contains(line)) lines.Add(line);
            }
            return lines;
        }

        private static string StripRichText(string text)
        {
            // Returns the input unchanged when it contains no '<'.
            if (string.IsNullOrEmpty(text) || text.IndexOf('<') < 0) return text;
            var sb = new StringBuilder(text.Length);
            bool inTag = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // Everything from '<' up to the next '>' is dropped, brackets included, so
                // "<b>Fire</b> 5" becomes "Fire 5". A '>' outside a tag is kept, and text after a
                // '<' with no closing '>' is dropped.
                if (c == '<') { inTag = true; continue; }
                if (c == '>' && inTag) { inTag = false; continue; }
                if (!inTag) sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
