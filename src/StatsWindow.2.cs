using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CyveTix
{
    internal static class StatsWindow
    {
        private const string TabId = "teltebex_stats";
        private const string WindowName = "CyveTix_Stats";
        private const string PrefRect = "CyveTix_StatsRect";
        private static readonly Color ScrollTrackFill = new Color(0.07f, 0.05f, 0.03f, 0.92f);
        private static readonly Color HeaderFill = ScrollTrackFill;
        private static readonly Color TitleFill = ScrollTrackFill;
        private static readonly Color SectionTitleColor = new Color(0.9f, 0.78f, 0.48f, 1f);
        private static readonly Color SectionIconColor = new Color(0.05f, 0.05f, 0.05f, 1f);
        private const float HeaderPadExtra = 25f;
        private const float HeaderPortraitLeftPad = 14f;
        private const float PortraitOuter = 45.6f;
        private const float HeaderBodyHeight = 118f;
        private const float HeaderRuleHeight = 1f;
        private const float HeaderBottomGap = 6f;
        private const float SectionFontSize = 18f;
        private const float SectionIconPx = 14f;

        /// <summary>
        /// 118 + 1 + 6 = 125 px. This height is stacked under the 36 px title bar, so content
        /// starts 161 px from the top.
        /// </summary>
        private static float HeaderStackHeight
        {
            get { return HeaderBodyHeight + HeaderRuleHeight + HeaderBottomGap; }
        }
        private static GameObject _window;
        private static RectTransform _root;
        private static RectTransform _titleBar;
        private static RectTransform _headerBlock;
        private static RectTransform _headerRule;
        private static RectTransform _list;
        private static ScrollRect _scroll;
        private static Transform _fontTabs;
        private static TMP_Text _panelTitleSample;
        private static TMP_FontAsset _bodyFont;
        private static TMP_FontAsset _titleFont;
        private static TextMeshProUGUI _title;
        private static TextMeshProUGUI _headerName;
        private static TextMeshProUGUI _headerSpec;
        private static RawImage _portrait;
        private static Texture2D _portraitTex;
        private static bool _open;
        private static bool _registered;
        private static float _nextRefresh;
        private static bool _dragging;
        private static Vector2 _dragOffset;
        private static object _tab;
        public static void Apply(Harmony harmony)
        {
            TryRegisterTab();
            Type tabs = AccessTools.TypeByName("SeneaLUI.Inv.TabsView");
            MethodInfo layout = tabs != null
                ? AccessTools.Method(tabs, "Layout")
                : null;
            if (layout != null)
            {
                harmony.Patch(layout,
                    postfix: new HarmonyMethod(typeof(StatsWindow), nameof(AfterTabsLayout)));
            }
        }

        private static void AfterTabsLayout(object __instance)
        {
            // Layout is left unchanged when the feature is off or the tab was never registered.
            if (!Enabled() || _tab == null)
            {
                return;
            }

            FieldInfo field = AccessTools.Field(__instance.GetType(), "_order");
            if (field == null)
            {
                return;
            }

            IList<int> order = field.GetValue(__instance) as IList<int>;
            if (order == null)
            {
                return;
            }

            // A negative index means the tab was not found, so the order is left as is.
            int extIndex = TabExtIndex();
            if (extIndex < 0)
            {
                return;
            }

            // Extension tabs appear in _order as negative values: the tab at index i in
            // CharacterTabs.All is stored as -(i + 1). Index 0 becomes -1 and index 2 becomes -3.
            // Non-negative entries are the other tabs.
            int nativeOrderValue = -(extIndex + 1);
            // Remove the entry before inserting it, so repeated Layout calls never leave two
            // copies. If the value is absent, Remove does nothing.
            order.Remove(nativeOrderValue);

            // Find the end of the leading run of negative entries. The loop stops at the first
            // non-negative value. If every entry is negative, it ends at order.Count. For example,
            // [-2, 0, 1] gives 1, and the insert then yields [-2, -1, 0, 1].
            int staticEnd = 0;
            for (int i = 0; i < order.Count; i++)
            {
                if (order[i] >= 0)
                {
                    staticEnd = i;
                    break;
                }
                staticEnd = i + 1;
            }

            order.Insert(Mathf.Clamp(staticEnd, 0, order.Count), nativeOrderValue);
        }

        private static int TabExtIndex()
        {
            Type ct = AccessTools.TypeByName("TalmeVik.API.CharacterTab");
            if (ct == null || _tab == null)
            {
                return -1;
            }

            // Confirms the stored object is still this plugin's tab before searching for its
            // position.
            if (AccessTools.Property(ct, "Id")?.GetValue(_tab) as string != TabId)
            {
                return -1;
            }

            Type tabs = AccessTools.TypeByName("TalmeVik.API.CharacterTabs");
            PropertyInfo allProp = tabs != null ? AccessTools.Property(tabs, "All") : null;
            if (allProp == null)
            {
                return -1;
            }

            IList all = allProp.GetValue(null, null) as IList;
            if (all == null)
            {
                return -1;
            }

            for (int i = 0; i < all.Count; i++)
            {
                // Compared by reference, because the index must be this exact tab's position in
                // All.
                if (ReferenceEquals(all[i], _tab))
                {
                    return i;
                }
            }

            return -1;
        }
        private static bool Enabled()
        {
            return CyveTixPlugin.StatsTab != null && CyveTixPlugin.StatsTab.Value;
        }

        /// <summary>
        /// Registers the Stats tab through the public TalmeVik.API contract
        /// (CharacterTabs.Add).
        /// </summary>
        private static void TryRegisterTab()
        {
            // Runs at most once successfully. Tick calls this again while _registered is false, so
            // a failed or early attempt is retried.
            if (_registered || !Enabled())
            {
                return;
            }
            Type tabs = AccessTools.TypeByName("TalmeVik.API.CharacterTabs");
            Type tabType = AccessTools.TypeByName("TalmeVik.API.CharacterTab");
            if (tabs == null || tabType == null)
            {
                return;
            }

            // The Add overload is selected by its exact parameter list (string, string,
            // Func<string>, Action). If none matches, nothing is registered.
            MethodInfo add = AccessTools.Method(tabs, "Add",
                new[] { typeof(string), typeof(string), typeof(Func<string>), typeof(Action) });
            if (add == null)
            {
                return;
            }

            Func<string> labelGetter = () => "Stats";
            Action onClick = () =>
            {
                if (!Enabled())
                {
                    return;
                }
                EnsureWindow();
                ApplyPanelChrome();
                _open = true;
                _window.SetActive(true);
                _window.transform.SetAsLastSibling();
                ApplySavedRect();
                Refresh(force: true);
            };

            try
            {
                // The arguments follow that order: owner id, tab id, label getter, click action.
                _tab = add.Invoke(null, new object[] { "pelsavex.CyveTix", TabId, labelGetter, onClick });
            }
            catch (Exception ex)
            {
                // Registration errors are logged and leave _registered false, so Tick attempts
                // registration again.
                Debug.LogWarning("[TalmeVik HUD Layout] Could not register Stats tab: " + ex.Message);
                return;
            }
            if (_tab == null)
            {
                return;
            }

            // Optional tab properties are set through reflection. Any missing or read-only
            // property is skipped by SetProp.
            SetProp(tabType, "IconName", "user-circle");
            SetProp(tabType, "Order", 12);
            SetProp(tabType, "Tip", (Func<string>)(() => "Vitals, defense, buffs, and skills"));
            SetProp(tabType, "Visible", (Func<bool>)(() => Enabled()));
            // Reports the tab as active only while the window actually exists and is showing.
            SetProp(tabType, "Active", (Func<bool>)(() => _open && _window != null && _window.activeSelf));
            _registered = true;
        }

        private static void SetProp(Type tabType, string name, object value)
        {
            PropertyInfo prop = AccessTools.Property(tabType, name);
            if (prop != null && prop.CanWrite)
            {
                prop.SetValue(_tab, value, null);
            }
        }

        public static void Tick()
        {
            // While the feature is disabled, the window is hidden and marked closed on every Tick.
            // Nothing else runs.
            if (!Enabled())
            {
                if (_window != null && _window.activeSelf)
                {
                    _window.SetActive(false);
                }

                _open = false;
                return;
            }

            if (!_registered)
            {
                TryRegisterTab();
            }

            // Without a hotkey setting, default(KeyboardShortcut) has MainKey None, so the hotkey
            // check below never fires.
            KeyboardShortcut key = CyveTixPlugin.StatsHotkey != null
                ? CyveTixPlugin.StatsHotkey.Value
                : default(KeyboardShortcut);
            // The hotkey toggles the window. It opens only while the inventory is visible.
            if (key.MainKey != KeyCode.None && key.IsDown())
            {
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

            // The window closes itself, saving its position, as soon as the inventory is no longer
            // shown.
            bool invOpen = InventoryGui.instance != null && InventoryGui.IsVisible();
            if (_window != null && _window.activeSelf && !invOpen)
            {
                Close();
            }

            if (_window == null || !_window.activeSelf)
            {
                return;
            }

            DragTick();
            // Updates are throttled: Refresh sets _nextRefresh 0.75 s ahead.
            if (Time.unscaledTime >= _nextRefresh)
            {
                Refresh(force: false);
            }
        }

        /// <summary>
        /// Closing always saves the position first, so the next open restores it.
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

        private static void DragTick()
        {
            if (_titleBar == null)
            {
                return;
            }

            // When the drag starts, store the pointer position relative to the window's anchored
            // position, so the window does not jump. With the pointer at (100, 50) and the window
            // at (80, 40), the offset is (20, 10). Moving the pointer to (150, 50) puts the window
            // at (130, 40).
            if (Input.GetMouseButtonDown(0)
                && RectTransformUtility.RectangleContainsScreenPoint(_titleBar, Input.mousePosition))
            {
                _dragging = true;
                // A null camera is what ScreenPointToLocalPointInRectangle expects for a
                // screen-space overlay canvas.
                RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    _root.parent as RectTransform, Input.mousePosition, null, out _dragOffset);
                _dragOffset -= _root.anchoredPosition;
            }

            if (!_dragging)
            {
                return;
            }

            // Releasing the button ends the drag and persists the new position at once.
            if (!Input.GetMouseButton(0))
            {
                _dragging = false;
                SaveRect();
                return;
            }

            Vector2 local;
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    _root.parent as RectTransform, Input.mousePosition, null, out local))
            {
                _root.anchoredPosition = local - _dragOffset;
            }
        }

        private static void EnsureWindow()
        {
            // Built once, and only after the inventory GUI exists.
            if (_window != null || InventoryGui.instance == null)
            {
                return;
            }

            // No full-screen blocker: gear/result stay usable while this floats.
            Transform apiParent = InventoryGui.instance.transform;
            // Parented to the inventory GUI, so it is shown and hidden with it. 420×520 is the
            // default size; a saved rectangle overrides it.
            GameObject win = new GameObject(WindowName, typeof(RectTransform), typeof(Image));
            win.transform.SetParent(apiParent, false);
            _root = (RectTransform)win.transform;
            _root.anchorMin = new Vector2(0.5f, 0.5f);
            _root.anchorMax = new Vector2(0.5f, 0.5f);
            _root.pivot = new Vector2(0.5f, 0.5f);
            _root.sizeDelta = new Vector2(420f, 520f);
            Image border = win.GetComponent<Image>();
            border.sprite = CharacterExtras.Plate();
            border.color = new Color(0.62f, 0.48f, 0.28f, 1f);
            border.raycastTarget = true;
            _window = win;

            GameObject fill = new GameObject("fill", typeof(RectTransform), typeof(Image));
            fill.transform.SetParent(_root, false);
            // The fill is inset 1 px on every side over the window's own bronze image, so a 1 px
            // border shows around it. Being first sibling keeps it behind every other child.
            fill.transform.SetAsFirstSibling();
            RectTransform fillRt = (RectTransform)fill.transform;
            fillRt.anchorMin = Vector2.zero;
            fillRt.anchorMax = Vector2.one;
            fillRt.offsetMin = new Vector2(1f, 1f);
            fillRt.offsetMax = new Vector2(-1f, -1f);
            Image fillImg = fill.GetComponent<Image>();
            fillImg.sprite = CharacterExtras.Plate();
            fillImg.color = StatsBodyFill();
            fillImg.raycastTarget = true;

            _titleBar = new GameObject("titleBar", typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
            _titleBar.SetParent(_root, false);
            _titleBar.anchorMin = new Vector2(0f, 1f);
            _titleBar.anchorMax = new Vector2(1f, 1f);
            _titleBar.pivot = new Vector2(0.5f, 1f);
            _titleBar.sizeDelta = new Vector2(0f, 36f);
            _titleBar.anchoredPosition = Vector2.zero;
            Image tb = _titleBar.GetComponent<Image>();
            tb.color = TitleFill;
            tb.raycastTarget = true;

            GameObject tGo = new GameObject("t", typeof(RectTransform));
            tGo.transform.SetParent(_titleBar, false);
            RectTransform tRt = (RectTransform)tGo.transform;
            tRt.anchorMin = Vector2.zero;
            tRt.anchorMax = Vector2.one;
            tRt.offsetMin = new Vector2(12f, 0f);
            tRt.offsetMax = new Vector2(-36f, 0f);
            _title = tGo.AddComponent<TextMeshProUGUI>();
            _title.fontSize = 16f;
            _title.fontStyle = FontStyles.Bold;
            _title.alignment = TextAlignmentOptions.Left;
            _title.color = new Color(0.93f, 0.82f, 0.52f, 1f);
            _title.text = "Character Stats";

            AddCloseButton(_root);

            BuildHeader(_root);
            BuildHeaderRule(_root);

            // Mask + ScrollRect.
            GameObject view = new GameObject("view", typeof(RectTransform), typeof(Image), typeof(Mask));
            view.transform.SetParent(_root, false);
            RectTransform viewRt = (RectTransform)view.transform;
            viewRt.anchorMin = new Vector2(0f, 0f);
            viewRt.anchorMax = new Vector2(1f, 1f);
            viewRt.offsetMin = new Vector2(10f, 10f);
            // The top inset is 36 + 125 = 161 px, below the title bar and header. The right inset
            // of 28 px leaves room for the scrollbar, which spans from -24 to -6.
            viewRt.offsetMax = new Vector2(-28f, -(36f + HeaderStackHeight));
            view.GetComponent<Image>().color = StatsBodyFill();
            // The mask still clips the list; only the mask's own graphic is hidden.
            view.GetComponent<Mask>().showMaskGraphic = false;

            GameObject listGo = new GameObject("list", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            listGo.transform.SetParent(viewRt, false);
            _list = (RectTransform)listGo.transform;
            _list.anchorMin = new Vector2(0f, 1f);
            _list.anchorMax = new Vector2(1f, 1f);
            _list.pivot = new Vector2(0.5f, 1f);
            _list.anchoredPosition = Vector2.zero;
            _list.sizeDelta = new Vector2(0f, 0f);
            VerticalLayoutGroup vlg = listGo.GetComponent<VerticalLayoutGroup>();
            vlg.childControlHeight = true;
            vlg.childControlWidth = true;
            vlg.childForceExpandHeight = false;
            vlg.childForceExpandWidth = true;
            vlg.spacing = 1f;
            vlg.padding = new RectOffset(4, 4, 6, 10);
            // The list grows to its preferred height, which gives the ScrollRect content taller
            // than the viewport to scroll.
            listGo.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            _scroll = view.AddComponent<ScrollRect>();
            _scroll.viewport = viewRt;
            _scroll.content = _list;
            _scroll.horizontal = false;
            _scroll.movementType = ScrollRect.MovementType.Clamped;
            _scroll.scrollSensitivity = 48f;
            _scroll.verticalScrollbar = AddScrollbar(_root);
            _scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;

            ApplyTitleFont(_title);
            ApplyBodyFont(_headerName);
            ApplyBodyFont(_headerSpec);
            TextMeshProUGUI closeX = _root.Find("close/x")?.GetComponent<TextMeshProUGUI>();
            if (closeX != null)
            {
                ApplyBodyFont(closeX);
            }

            // Created hidden; the open paths activate it and apply the saved rectangle again.
            win.SetActive(false);
            ApplySavedRect();
            ApplyPanelChrome();
        }

        private static void BuildHeader(RectTransform root)
        {
            // Portrait | text column.
            GameObject block = new GameObject("header", typeof(RectTransform), typeof(Image),
                typeof(HorizontalLayoutGroup), typeof(LayoutElement));
            block.transform.SetParent(root, false);
            _headerBlock = (RectTransform)block.transform;
            Image bg = block.GetComponent<Image>();
            bg.color = HeaderFill;
            bg.raycastTarget = false;
            _headerBlock.anchorMin = new Vector2(0f, 1f);
            _headerBlock.anchorMax = new Vector2(1f, 1f);
            _headerBlock.pivot = new Vector2(0.5f, 1f);
            // Placed directly under the 36 px title bar.
            _headerBlock.anchoredPosition = new Vector2(0f, -36f);
            _headerBlock.sizeDelta = new Vector2(0f, HeaderBodyHeight);
            HorizontalLayoutGroup hrow = block.GetComponent<HorizontalLayoutGroup>();
            // Padding of 14 left, 4 right, 31 top and 29 bottom leaves 118 − 60 = 58 px of height.
            // The 45.6 px portrait fits in that.
            hrow.padding = new RectOffset(
                (int)HeaderPortraitLeftPad,
                4,
                (int)(HeaderPadExtra + 6f),
                (int)(HeaderPadExtra + 4f));
            hrow.spacing = 12f;
            hrow.childAlignment = TextAnchor.MiddleLeft;
            hrow.childControlWidth = true;
            hrow.childControlHeight = true;
            hrow.childForceExpandWidth = false;
            hrow.childForceExpandHeight = false;
            block.GetComponent<LayoutElement>().minHeight = HeaderBodyHeight;

            GameObject frame = new GameObject("portraitFrame", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
            frame.transform.SetParent(_headerBlock, false);
            RectTransform frameRt = (RectTransform)frame.transform;
            frameRt.sizeDelta = new Vector2(PortraitOuter, PortraitOuter);
            Image frameImg = frame.GetComponent<Image>();
            frameImg.sprite = CharacterExtras.Plate();
            frameImg.color = new Color(0.72f, 0.52f, 0.22f, 1f);
            LayoutElement frameLe = frame.GetComponent<LayoutElement>();
            frameLe.preferredWidth = PortraitOuter;
            frameLe.preferredHeight = PortraitOuter;
            frameLe.minWidth = PortraitOuter;
            frameLe.minHeight = PortraitOuter;
            frameLe.flexibleWidth = 0f;
            frameLe.flexibleHeight = 0f;

            GameObject pGo = new GameObject("portrait", typeof(RectTransform), typeof(RawImage));
            pGo.transform.SetParent(frameRt, false);
            RectTransform pRt = (RectTransform)pGo.transform;
            pRt.anchorMin = Vector2.zero;
            pRt.anchorMax = Vector2.one;
            pRt.offsetMin = new Vector2(3f, 3f);
            pRt.offsetMax = new Vector2(-3f, -3f);
            _portrait = pGo.GetComponent<RawImage>();
            _portrait.color = Color.white;
            _portrait.raycastTarget = false;
            AspectRatioFitter fit = pGo.AddComponent<AspectRatioFitter>();
            fit.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
            fit.aspectRatio = 1f;

            GameObject textCol = new GameObject("textCol", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(LayoutElement));
            textCol.transform.SetParent(_headerBlock, false);
            VerticalLayoutGroup vCol = textCol.GetComponent<VerticalLayoutGroup>();
            // Breathing room between the Name/Spec lines.
            vCol.spacing = 4f;
            vCol.childAlignment = TextAnchor.UpperLeft;
            vCol.childControlWidth = true;
            vCol.childForceExpandWidth = true;
            textCol.GetComponent<LayoutElement>().flexibleWidth = 1f;

            GameObject nameGo = new GameObject("name", typeof(RectTransform));
            nameGo.transform.SetParent(textCol.transform, false);
            _headerName = nameGo.AddComponent<TextMeshProUGUI>();
            _headerName.fontSize = 20f;
            _headerName.fontStyle = FontStyles.Bold;
            _headerName.alignment = TextAlignmentOptions.TopLeft;
            _headerName.color = new Color(0.96f, 0.88f, 0.58f, 1f);
            _headerName.text = "—";
            nameGo.AddComponent<LayoutElement>().minHeight = 26f;

            GameObject specGo = new GameObject("spec", typeof(RectTransform));
            specGo.transform.SetParent(textCol.transform, false);
            _headerSpec = specGo.AddComponent<TextMeshProUGUI>();
            _headerSpec.fontSize = 14f;
            _headerSpec.fontStyle = FontStyles.Italic;
            _headerSpec.alignment = TextAlignmentOptions.TopLeft;
            _headerSpec.color = new Color(0.92f, 0.62f, 0.28f, 1f);
            _headerSpec.text = "";
            specGo.AddComponent<LayoutElement>().minHeight = 20f;
        }

        private static void BuildHeaderRule(RectTransform root)
        {
            GameObject rule = new GameObject("headerRule", typeof(RectTransform), typeof(Image));
            rule.transform.SetParent(root, false);
            _headerRule = (RectTransform)rule.transform;
            _headerRule.anchorMin = new Vector2(0f, 1f);
            _headerRule.anchorMax = new Vector2(1f, 1f);
            _headerRule.pivot = new Vector2(0.5f, 1f);
            // The rule sits at -(36 + 118) = -154, directly under the header block.
            _headerRule.anchoredPosition = new Vector2(0f, -(36f + HeaderBodyHeight));
            _headerRule.sizeDelta = new Vector2(0f, HeaderRuleHeight);
            Image img = rule.GetComponent<Image>();
            img.sprite = CharacterExtras.Plate();
            img.color = new Color(0.62f, 0.48f, 0.28f, 0.42f);
            img.raycastTarget = false;
        }

        private static Color StatsBodyFill()
        {
            Color craft = CharacterExtras.CraftPanelInnerFill();
            // Rec. 601 luma weights turn the crafting panel fill into one brightness value.
            float l = (0.299f * craft.r + 0.587f * craft.g + 0.114f * craft.b);
            // Pull the luminance 72% of the way toward 0.11, then clamp to 0.08–0.20. A luminance
            // of 0.2 gives 0.2 + (0.11 − 0.2) × 0.72 ≈ 0.135.
            float v = Mathf.Clamp(Mathf.Lerp(l, 0.11f, 0.72f), 0.08f, 0.20f);
            // Blue is 2% above red and green, and alpha is 0.06 above the craft panel's, capped at
            // 1.
            return new Color(v, v, v * 1.02f, Mathf.Clamp01(craft.a + 0.06f));
        }

        private static void ApplyPortraitFrameSize(RectTransform frameRt)
        {
            if (frameRt == null)
            {
                return;
            }

            frameRt.sizeDelta = new Vector2(PortraitOuter, PortraitOuter);
            LayoutElement le;
            if (frameRt.TryGetComponent(out le))
            {
                le.preferredWidth = PortraitOuter;
                le.preferredHeight = PortraitOuter;
                le.minWidth = PortraitOuter;
                le.minHeight = PortraitOuter;
            }
        }

        private static void ApplyPanelChrome()
        {
            if (_root == null)
            {
                return;
            }

            Color body = StatsBodyFill();
            Transform fillTf = _root.Find("fill");
            Image fillImg;
            if (fillTf != null && fillTf.TryGetComponent(out fillImg))
            {
                fillImg.color = body;
            }

            Transform viewTf = _root.Find("view");
            Image viewImg;
            if (viewTf != null && viewTf.TryGetComponent(out viewImg))
            {
                viewImg.color = body;
            }

            if (_headerBlock != null)
            {
                _headerBlock.sizeDelta = new Vector2(0f, HeaderBodyHeight);
                Image hbImg;
                if (_headerBlock.TryGetComponent(out hbImg))
                {
                    hbImg.color = HeaderFill;
                }

                HorizontalLayoutGroup hrow;
                if (_headerBlock.TryGetComponent(out hrow))
                {
                    hrow.padding = new RectOffset(
                        (int)HeaderPortraitLeftPad,
                        4,
                        (int)(HeaderPadExtra + 6f),
                        (int)(HeaderPadExtra + 4f));
                }

                ApplyPortraitFrameSize(_headerBlock.Find("portraitFrame") as RectTransform);
            }

            Image titleImg;
            if (_titleBar != null && _titleBar.TryGetComponent(out titleImg))
            {
                titleImg.color = TitleFill;
            }

            if (_headerRule != null)
            {
                Image ruleImg;
                if (_headerRule.TryGetComponent(out ruleImg))
                {
                    ruleImg.sprite = CharacterExtras.Plate();
                    ruleImg.color = new Color(0.62f, 0.48f, 0.28f, 0.42f);
                    _headerRule.sizeDelta = new Vector2(0f, HeaderRuleHeight);
                }
            }
        }

        private static Scrollbar AddScrollbar(RectTransform window)
        {
            GameObject sb = new GameObject("scroll", typeof(RectTransform), typeof(Image));
            sb.transform.SetParent(window, false);
            RectTransform sbRt = (RectTransform)sb.transform;
            sbRt.anchorMin = new Vector2(1f, 0f);
            sbRt.anchorMax = new Vector2(1f, 1f);
            sbRt.pivot = new Vector2(1f, 1f);
            sbRt.offsetMin = new Vector2(-24f, 12f);
            // The scrollbar top is inset 36 + 125 + 4 = 165 px, 4 px below the viewport top. Its
            // bottom is 12 px from the window bottom.
            sbRt.offsetMax = new Vector2(-6f, -(36f + HeaderStackHeight + 4f));
            sb.GetComponent<Image>().color = ScrollTrackFill;

            GameObject area = new GameObject("area", typeof(RectTransform));
            area.transform.SetParent(sbRt, false);
            RectTransform areaRt = (RectTransform)area.transform;
            areaRt.anchorMin = Vector2.zero;
            areaRt.anchorMax = Vector2.one;
            areaRt.offsetMin = new Vector2(3f, 3f);
            areaRt.offsetMax = new Vector2(-3f, -3f);

            GameObject handle = new GameObject("handle", typeof(RectTransform), typeof(Image));
            handle.transform.SetParent(areaRt, false);
            RectTransform handleRt = (RectTransform)handle.transform;
            handleRt.anchorMin = Vector2.zero;
            handleRt.anchorMax = Vector2.one;
            handleRt.sizeDelta = Vector2.zero;
            Image handleImg = handle.GetComponent<Image>();
            handleImg.sprite = CharacterExtras.Plate();
            // Valheim plate atlas is mostly black with dark bronze rim.
            // A dark fill reads as "no thumb" against the dark track.
            handleImg.color = new Color(0.78f, 0.55f, 0.22f, 0.98f);

            Scrollbar bar = sb.AddComponent<Scrollbar>();
            bar.handleRect = handleRt;
            bar.targetGraphic = handleImg;
            // BottomToTop makes a normalized value of 1 mean the top, matching
            // verticalNormalizedPosition = 1 in ScrollToTop.
            bar.direction = Scrollbar.Direction.BottomToTop;
            return bar;
        }

        private static void EnsureFontTabs()
        {
            if (_fontTabs != null || InventoryGui.instance == null)
            {
                return;
            }

            Transform[] all = InventoryGui.instance.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
            {
                // The game's tab strip is recognised by the name "tabs" with a "gear" child. The
                // first match is cached.
                if (all[i].name == "tabs" && all[i].Find("gear") != null)
                {
                    _fontTabs = all[i];
                    return;
                }
            }
        }
        private static TMP_Text PanelTitleSample()
        {
            EnsureFontTabs();
            if (_panelTitleSample != null)
            {
                return _panelTitleSample;
            }

            if (_fontTabs != null)
            {
                // The label at "orn/t" under that strip serves as the title font sample. The
                // result is cached once found.
                Transform lbl = _fontTabs.Find("orn/t");
                if (lbl != null)
                {
                    _panelTitleSample = lbl.GetComponent<TMP_Text>();
                }
            }

            return _panelTitleSample;
        }

        private static void EnsureFonts()
        {
            double now = Time.unscaledTimeAsDouble;
            if (_bodyFont == null)
            {
                _bodyFont = ChatFont.Resolve("Valheim-AveriaSansLibre", now);
            }

            if (_titleFont != null)
            {
                return;
            }

            // The title font prefers the panel sample's font, then the serif asset, then the body
            // font.
            TMP_Text sample = PanelTitleSample();
            if (sample != null && sample.font != null)
            {
                _titleFont = sample.font;
                return;
            }

            _titleFont = ChatFont.Resolve("Valheim-AveriaSerifLibre", now) ?? _bodyFont;
        }

        private static void ApplyTitleFont(TextMeshProUGUI label)
        {
            if (label == null)
            {
                return;
            }

            EnsureFonts();
            TMP_Text sample = PanelTitleSample();
            if (sample != null && sample.font != null)
            {
                // The sample's material is copied too, so the title matches the panel's outline
                // and shading.
                label.font = sample.font;
                if (sample.fontSharedMaterial != null)
                {
                    label.fontSharedMaterial = sample.fontSharedMaterial;
                }
                return;
            }

            ApplyFontAsset(label, _titleFont);
        }

        private static void ApplyBodyFont(TextMeshProUGUI label)
        {
            if (label == null)
            {
                return;
            }

            EnsureFonts();
            ApplyFontAsset(label, _bodyFont);
        }

        private static void ApplyFontAsset(TextMeshProUGUI label, TMP_FontAsset font)
        {
            if (label == null || font == null)
            {
                return;
            }

            // A null font leaves the label's current font unchanged.
            label.font = font;
            if (font.material != null)
            {
                label.fontSharedMaterial = font.material;
            }
        }

        private static void ScrollToTop()
        {
            if (_scroll == null || _list == null)
            {
                return;
            }

            _scroll.velocity = Vector2.zero;
            _scroll.verticalNormalizedPosition = 1f;
            // The list's y position is reset as well, so the top shows even before the ScrollRect
            // next updates.
            _list.anchoredPosition = new Vector2(_list.anchoredPosition.x, 0f);
        }

        private static void AddCloseButton(RectTransform window)
        {
            GameObject btn = new GameObject("close", typeof(RectTransform), typeof(Image), typeof(Button));
            btn.transform.SetParent(window, false);
            RectTransform rt = (RectTransform)btn.transform;
            rt.anchorMin = new Vector2(1f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(1f, 1f);
            rt.sizeDelta = new Vector2(28f, 28f);
            rt.anchoredPosition = new Vector2(-4f, -4f);
            Image img = btn.GetComponent<Image>();
            img.sprite = CharacterExtras.Plate();
            img.color = new Color(0.62f, 0.48f, 0.28f, 0.95f);
            Button b = btn.GetComponent<Button>();
            b.targetGraphic = img;
            b.onClick.AddListener(Close);

            GameObject xGo = new GameObject("x", typeof(RectTransform));
            TextMeshProUGUI x = xGo.AddComponent<TextMeshProUGUI>();
            x.transform.SetParent(btn.transform, false);
            x.rectTransform.anchorMin = Vector2.zero;
            x.rectTransform.anchorMax = Vector2.one;
            x.text = "×";
            // Square plate + ~18px glyph so `×` reads well; match section glyph.
            x.fontSize = SectionFontSize;
            x.alignment = TextAlignmentOptions.Center;
            x.color = new Color(0.93f, 0.82f, 0.52f, 1f);
            x.raycastTarget = false;
        }

        private static void Refresh(bool force)
        {
            if (_list == null)
            {
                return;
            }

            // The next refresh is scheduled before the player check, so when there is no local
            // player, Tick retries in 0.75 s instead of every frame.
            _nextRefresh = Time.unscaledTime + 0.75f;

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            // The title text and font are reapplied on every refresh, so a font found later than
            // window creation is still picked up.
            _title.text = "Character Stats";
            ApplyTitleFont(_title);
            RefreshHeader(player, force);

            Collect(player);

            // Normal refreshes reuse the existing row objects when the row layout still matches,
            // so the list does not flicker every 0.75 s.
            if (!force && TryPaintExistingRows())
            {
                return;
            }

            // A forced refresh also reuses rows when it can, but always jumps back to the top.
            if (force && TryPaintExistingRows())
            {
                ScrollToTop();
                return;
            }

            // Remember the scroll position before the rebuild, so a periodic rebuild does not move
            // the view.
            float keepY = _scroll != null ? _scroll.verticalNormalizedPosition : 1f;
            for (int i = _list.childCount - 1; i >= 0; i--)
            {
                // DestroyImmediate makes childCount reach zero now. That lets new rows take
                // indices 0..n-1, which TryPaintExistingRows relies on. Deferred Destroy would
                // leave the old rows counted until the end of the frame.
                UnityEngine.Object.DestroyImmediate(_list.GetChild(i).gameObject);
            }

            for (int i = 0; i < _rows.Count; i++)
            {
                AddRow(_rows[i]);
            }

            // Force the layout and the canvas to update now, so the scroll position set below
            // applies to the new content height.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_list);
            Canvas.ForceUpdateCanvases();
            if (force)
            {
                ScrollToTop();
            }
            else if (_scroll != null)
            {
                _scroll.verticalNormalizedPosition = keepY;
            }
        }

        private static bool TryPaintExistingRows()
        {
            // A different row count means the structure changed, for example when the number of
            // foods or status effects changed. Returning false forces a full rebuild.
            if (_list.childCount != _rows.Count)
            {
                return false;
            }

            // Rows are matched by position: child i must correspond to _rows[i]. Any missing
            // expected child returns false, which falls back to a rebuild.
            for (int i = 0; i < _rows.Count; i++)
            {
                Transform rowTf = _list.GetChild(i);
                RowKind rowKind = _rows[i].Kind;

                if (rowKind == RowKind.Header)
                {
                    Transform h = rowTf.Find("h/labelGroup");
                    if (h == null)
                    {
                        return false;
                    }

                    TextMeshProUGUI heading = h.Find("heading")?.GetComponent<TextMeshProUGUI>();
                    if (heading == null)
                    {
                        return false;
                    }

                    Transform iconTf = h.Find("icon");
                    if (iconTf == null || iconTf.Find("g") == null)
                    {
                        return false;
                    }

                    RectTransform iconRt = iconTf as RectTransform;
                    // A header whose icon host is not SectionIconPx wide (within 0.5) is treated
                    // as stale. The false return forces a rebuild with the current size.
                    if (iconRt == null || Mathf.Abs(iconRt.sizeDelta.x - SectionIconPx) > 0.5f)
                    {
                        return false;
                    }

                    if (heading.text != _rows[i].Label)
                    {
                        heading.text = _rows[i].Label;
                    }

                    if (iconTf != null)
                    {
                        LayoutElement ile = iconTf.GetComponent<LayoutElement>();
                        if (ile != null)
                        {
                            ile.preferredWidth = SectionIconPx;
                            ile.preferredHeight = SectionIconPx;
                            ile.minWidth = SectionIconPx;
                            ile.minHeight = SectionIconPx;
                        }
                    }

                    continue;
                }

                TextMeshProUGUI label = rowTf.Find("label")?.GetComponent<TextMeshProUGUI>();
                TextMeshProUGUI value = rowTf.Find("value")?.GetComponent<TextMeshProUGUI>();
                if (label == null || value == null)
                {
                    return false;
                }

                string shown = DisplayLabel(_rows[i].Label);
                if (label.text != shown)
                {
                    label.text = shown;
                }

                string nextVal = FormatRowValue(_rows[i]);
                if (value.text != nextVal)
                {
                    value.text = nextVal;
                }
            }

            return true;
        }

        /// <summary>
        /// Appends one colon unless the label already ends with one. "Health" becomes "Health:",
        /// and an empty label stays empty so continuation rows have no caption.
        /// </summary>
        private static string DisplayLabel(string label)
        {
            if (string.IsNullOrEmpty(label))
            {
                return "";
            }

            if (label[label.Length - 1] == ':')
            {
                return label;
            }

            return label + ":";
        }

        /// <summary>
        /// A null value shows a dash. An empty value with a label stays blank, which produces a
        /// label-only line such as the "Status effects" heading row. An empty value with no label
        /// shows a dash.
        /// </summary>
        private static string FormatRowValue(StatRow row)
        {
            if (row.Value == null)
            {
                return "—";
            }

            if (row.Value.Length == 0)
            {
                return string.IsNullOrEmpty(row.Label) ? "—" : "";
            }

            return row.Value;
        }

        private static void RowLabelOnly(string label)
        {
            _rows.Add(new StatRow { Kind = RowKind.Data, Label = label, Value = "" });
        }
        private static void RefreshHeader(Player player, bool forcePortrait)
        {
            if (_headerName == null)
            {
                return;
            }

            _headerName.text = player.GetPlayerName();
            ApplyBodyFont(_headerName);

            string spec = StatsTalentFocus.Describe(player);
            if (_headerSpec != null)
            {
                _headerSpec.text = string.IsNullOrEmpty(spec) ? "" : spec;
                // Hiding an empty spec line lets the header's text column collapse to the name
                // alone.
                _headerSpec.gameObject.SetActive(!string.IsNullOrEmpty(spec));
                ApplyBodyFont(_headerSpec);
            }

            // With no config entry, the portrait is shown.
            bool showPortrait = CyveTixPlugin.StatsPortrait == null
                || CyveTixPlugin.StatsPortrait.Value;

            if (_portrait == null)
            {
                return;
            }

            if (!showPortrait)
            {
                _portrait.texture = null;
                _portrait.color = new Color(0.15f, 0.12f, 0.08f, 1f);
                return;
            }

            // Only reload the portrait when forced, not on the 0.75s refresh tick.
            if (!forcePortrait && _portraitTex != null)
            {
                return;
            }

            Texture2D tex;
            if (StatsSteamPortrait.TryGetLocal(out tex))
            {
                // The previous texture is destroyed only when a different one replaces it.
                // Receiving the same texture again keeps it alive.
                if (_portraitTex != null && _portraitTex != tex)
                {
                    UnityEngine.Object.Destroy(_portraitTex);
                }

                _portraitTex = tex;
                _portrait.texture = tex;
                _portrait.color = Color.white;
                AspectRatioFitter fit = _portrait.GetComponent<AspectRatioFitter>();
                // Match the fitter to the texture's shape. A texture with zero height is skipped
                // to avoid dividing by zero.
                if (fit != null && tex.height > 0)
                {
                    fit.aspectRatio = tex.width / (float)tex.height;
                }
            }
            else if (_portraitTex == null)
            {
                _portrait.texture = null;
                _portrait.color = new Color(0.18f, 0.14f, 0.1f, 1f);
            }
        }

        private static void AddRow(StatRow row)
        {
            if (row.Kind == RowKind.Header)
            {
                GameObject group = new GameObject("section", typeof(RectTransform), typeof(LayoutElement));
                group.transform.SetParent(_list, false);
                LayoutElement gle = group.GetComponent<LayoutElement>();
                // Extra vertical pad above each category title.
                const float sectionPadTop = 4f;
                // Section height is 30 + 4 = 34 px.
                float secMin = 30f + sectionPadTop;
                gle.minHeight = secMin;
                gle.preferredHeight = secMin;

                GameObject h = new GameObject("h", typeof(RectTransform), typeof(HorizontalLayoutGroup));
                h.transform.SetParent(group.transform, false);
                HorizontalLayoutGroup hRow = h.GetComponent<HorizontalLayoutGroup>();
                hRow.spacing = 0f;
                hRow.childAlignment = TextAnchor.MiddleCenter;
                hRow.childControlWidth = true;
                hRow.childControlHeight = true;
                hRow.childForceExpandWidth = true;
                hRow.childForceExpandHeight = false;
                // Headers sit below the root's top breathing space so they
                // don't touch the dark header strip (Name/Spec) above.
                hRow.padding = new RectOffset(0, 0, (int)sectionPadTop, 4);
                RectTransform hRt = (RectTransform)h.transform;
                hRt.anchorMin = Vector2.zero;
                hRt.anchorMax = Vector2.one;
                hRt.offsetMin = Vector2.zero;
                hRt.offsetMax = Vector2.zero;

                GameObject labelGroup = new GameObject("labelGroup", typeof(RectTransform), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
                labelGroup.transform.SetParent(h.transform, false);
                HorizontalLayoutGroup lg = labelGroup.GetComponent<HorizontalLayoutGroup>();
                // Glyph beside the word, not taking a full column.
                lg.spacing = 3f;
                lg.childAlignment = TextAnchor.MiddleCenter;
                lg.childControlWidth = true;
                lg.childControlHeight = true;
                lg.childForceExpandWidth = false;
                lg.childForceExpandHeight = false;
                LayoutElement lge = labelGroup.GetComponent<LayoutElement>();
                lge.flexibleWidth = 0f;
                lge.flexibleHeight = 0f;

                AddSectionIcon(labelGroup.transform, row.Icon);

                // The heading object's name "heading" and its place under h/labelGroup are what
                // TryPaintExistingRows looks up.
                GameObject textGo = new GameObject("heading", typeof(RectTransform));
                textGo.transform.SetParent(labelGroup.transform, false);
                TextMeshProUGUI heading = textGo.AddComponent<TextMeshProUGUI>();
                heading.text = row.Label;
                heading.fontSize = SectionFontSize;
                heading.fontStyle = FontStyles.Bold;
                heading.color = SectionTitleColor;
                heading.alignment = TextAlignmentOptions.Left;
                heading.textWrappingMode = TextWrappingModes.NoWrap;
                LayoutElement leh = textGo.AddComponent<LayoutElement>();
                // Width follows the label (+padding), not stretch to fill the
                // list. Keeps icon | gap | text tight so the glyph is not
                // stranded on the far left of a full-width column.
                leh.flexibleWidth = 0f;
                const float sectionHeight = 22f;
                leh.preferredHeight = sectionHeight;
                leh.minHeight = 20f;
                ApplyBodyFont(heading);
                return;
            }

            GameObject go = new GameObject("row", typeof(RectTransform), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
            go.transform.SetParent(_list, false);
            HorizontalLayoutGroup hlg = go.GetComponent<HorizontalLayoutGroup>();
            hlg.childControlWidth = true;
            hlg.childControlHeight = true;
            hlg.childForceExpandWidth = false;
            hlg.childForceExpandHeight = false;
            hlg.spacing = 6f;
            hlg.padding = new RectOffset(4, 2, 0, 0);
            hlg.childAlignment = TextAnchor.MiddleLeft;
            go.GetComponent<LayoutElement>().minHeight = 20f;

            // The children "label" and "value" are found by name when rows are repainted.
            GameObject lab = new GameObject("label", typeof(RectTransform));
            lab.transform.SetParent(go.transform, false);
            TextMeshProUGUI l = lab.AddComponent<TextMeshProUGUI>();
            l.text = DisplayLabel(row.Label);
            l.fontSize = 13f;
            l.color = new Color(0.75f, 0.68f, 0.55f, 1f);
            l.alignment = TextAlignmentOptions.Left;
            l.enableWordWrapping = false;
            LayoutElement ll = lab.AddComponent<LayoutElement>();
            ll.flexibleWidth = 0f;
            ll.minWidth = 40f;
            ApplyBodyFont(l);

            GameObject val = new GameObject("value", typeof(RectTransform));
            val.transform.SetParent(go.transform, false);
            TextMeshProUGUI v = val.AddComponent<TextMeshProUGUI>();
            v.text = FormatRowValue(row);
            v.fontSize = 13f;
            v.color = new Color(0.96f, 0.92f, 0.82f, 1f);
            v.alignment = TextAlignmentOptions.Left;
            // Only the value wraps; a long resistance list grows the row downward while the label
            // stays on one line.
            v.enableWordWrapping = true;
            LayoutElement vl = val.AddComponent<LayoutElement>();
            vl.flexibleWidth = 1f;
            ApplyBodyFont(v);
        }

        private static void Collect(Player player)
        {
            // The row list is rebuilt from scratch on every refresh. Its order here decides child
            // order in the list.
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
            // Armor value of the equipped shield, falling back to the
            // Blocking skill level when no shield is worn.
            Row("Block", F0(BlockPower(player)));

            Section("Inventory & mobility", "weight");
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

        private static void AddSectionIcon(Transform parent, string iconName)
        {
            // An unknown icon name returns early, leaving the header without an "icon" child.
            // TryPaintExistingRows then reports a mismatch, so that header is rebuilt on every
            // refresh.
            Sprite sprite = TalmeVikIcons.Get(iconName);
            if (sprite == null)
            {
                return;
            }

            const float iconPx = 14f;
            GameObject iconHost = new GameObject("icon", typeof(RectTransform), typeof(LayoutElement));
            iconHost.transform.SetParent(parent, false);
            ((RectTransform)iconHost.transform).sizeDelta = new Vector2(iconPx, iconPx);
            LayoutElement il = iconHost.GetComponent<LayoutElement>();
            il.ignoreLayout = false;
            il.preferredWidth = iconPx;
            il.preferredHeight = iconPx;
            il.minWidth = iconPx;
            il.minHeight = iconPx;
            il.flexibleWidth = 0f;
            il.flexibleHeight = 0f;

            GameObject go = new GameObject("g", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(iconHost.transform, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(iconPx, iconPx);
            Image img = go.GetComponent<Image>();
            img.sprite = sprite;
            img.preserveAspect = true;
            img.color = SectionIconColor;
            img.raycastTarget = false;
            img.SetNativeSize();
            rt.sizeDelta = new Vector2(iconPx, iconPx);
        }
        private static void Section(string title, string icon = null)
        {
            _rows.Add(new StatRow { Kind = RowKind.Header, Label = title, Value = "", Icon = icon });
        }

        private static void Row(string label, string value)
        {
            // A null value is stored as a dash.
            _rows.Add(new StatRow { Kind = RowKind.Data, Label = label, Value = value ?? "—" });
        }

        private static string Pair(float current, float max, string suffix = "")
        {
            // Pair(12.5f, 300f, "kg") gives "12.5 / 300 kg". With no suffix, no trailing space is
            // added.
            string s = suffix.Length > 0 ? " " + suffix : "";
            return F0(current) + " / " + F0(max) + s;
        }

        private static string F0(float v)
        {
            // "0.#" keeps at most one decimal and drops a trailing zero, so 12.34 gives "12.3" and
            // 7 gives "7". The invariant culture always uses a dot.
            return v.ToString("0.#", CultureInfo.InvariantCulture);
        }

        private static string F1(float v)
        {
            return v.ToString("0.#", CultureInfo.InvariantCulture);
        }

        private static string MoveSpeed(Player player)
        {
            float pct = player.GetEquipmentMovementModifier() * 100f;
            // A positive or zero value gets a leading "+". A modifier of -0.05 gives "-5%", and 0
            // gives "+0%".
            return (pct >= 0f ? "+" : "") + pct.ToString("0.#", CultureInfo.InvariantCulture) + "%";
        }

        private static string HealthRegenPerSecond(Player player)
        {
            float food = 0f;
            foreach (Player.Food f in player.GetFoods())
            {
                if (f?.m_item?.m_shared != null)
                {
                    food += f.m_item.m_shared.m_foodRegen;
                }
            }

            float mult = 1f;
            player.GetSEMan().ModifyHealthRegen(ref mult);
            food *= mult;
            if (food <= 0.01f)
            {
                return "—";
            }

            // Sums m_foodRegen over all foods, scales by the status-effect multiplier, then
            // divides by 10. For example, 6 + 4 = 10 with a multiplier of 1 gives "1 / s". A total
            // of 0.01 or less is shown as a dash.
            return F1(food / 10f) + " / s";
        }

        private static string StaminaRegenPerSecond(Player player)
        {
            float max = player.GetMaxStamina();
            if (max < 1f)
            {
                return "—";
            }

            float stam = player.GetStamina();
            // Regen increases as stamina drops. With m_staminaRegen 6, multiplier 1, stamina 50 of
            // 100, and mod and Game.m_staminaRegenRate both 1, this is 6 + 0.5 * 6 * 1 = 9, shown
            // as "9 / s".
            float rate = player.m_staminaRegen
                + (1f - stam / max) * player.m_staminaRegen * player.m_staminaRegenTimeMultiplier;
            float mod = 1f;
            player.GetSEMan().ModifyStaminaRegen(ref mod);
            return F1(rate * (mod * Game.m_staminaRegenRate)) + " / s";
        }

        private static string EitrRegenPerSecond(Player player)
        {
            float max = player.GetMaxEitr();
            if (max < 1f)
            {
                return "—";
            }

            float eitr = player.GetEitr();
            // Same shape as stamina, without the time multiplier. With regen 2 and eitr 25 of 100,
            // this is 2 + 0.75 * 2 = 3.5 before the status and equipment factors.
            float rate = player.m_eiterRegen + (1f - eitr / max) * player.m_eiterRegen;
            float mod = 1f;
            player.GetSEMan().ModifyEitrRegen(ref mod);
            return F1(rate * mod * (1f + player.GetEquipmentEitrRegenModifier())) + " / s";
        }

        private static void AddResists(Player player)
        {
            HitData.DamageModifiers mods = player.GetDamageModifiers();
            // names and types are parallel arrays. Index i of one must label index i of the other,
            // so they must keep the same order and length.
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

            List<string> resists = new List<string>();
            List<string> weak = new List<string>();
            for (int i = 0; i < types.Length; i++)
            {
                HitData.DamageModifier mod = mods.GetModifier(types[i]);
                // Only resistant or weak modifiers are listed. Normal and other modifiers are left
                // out of both rows.
                if (mod == HitData.DamageModifier.Resistant
                    || mod == HitData.DamageModifier.VeryResistant
                    || mod == HitData.DamageModifier.Immune)
                {
                    resists.Add(names[i] + " (" + ModLabel(mod) + ")");
                }
                else if (mod == HitData.DamageModifier.Weak || mod == HitData.DamageModifier.VeryWeak)
                {
                    weak.Add(names[i] + " (" + ModLabel(mod) + ")");
                }
            }

            Row("Resistances", resists.Count > 0 ? string.Join(", ", resists) : "—");
            Row("Weaknesses", weak.Count > 0 ? string.Join(", ", weak) : "—");
        }

        private static string ModLabel(HitData.DamageModifier mod)
        {
            switch (mod)
            {
                case HitData.DamageModifier.Immune:
                    return "Immune";
                case HitData.DamageModifier.VeryResistant:
                    return "Very resistant";
                case HitData.DamageModifier.Resistant:
                    return "Resistant";
                case HitData.DamageModifier.Weak:
                    return "Weak";
                case HitData.DamageModifier.VeryWeak:
                    return "Very weak";
                default:
                    return mod.ToString();
            }
        }

        /// <summary>Equipped shield, if any.</summary>
        private static ItemDrop.ItemData FindShield(Player player)
        {
            foreach (ItemDrop.ItemData item in player.GetInventory().GetEquippedItems())
            {
                // Returns the first equipped item of type Shield. Null items and items without
                // shared data are skipped.
                if (item?.m_shared != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
                {
                    return item;
                }
            }

            return null;
        }

        /// <summary>Prefer shield armor; otherwise Blocking skill level.</summary>
        private static float BlockPower(Player player)
        {
            ItemDrop.ItemData shield = FindShield(player);
            if (shield != null)
            {
                // The shield's armor is used when a shield is equipped. Otherwise the Blocking
                // skill level is returned. The two values share one "Block" row.
                return shield.GetArmor();
            }

            return player.GetSkillLevel(Skills.SkillType.Blocking);
        }

        private static void AddFoods(Player player)
        {
            List<Player.Food> foods = player.GetFoods();
            if (foods == null || foods.Count == 0)
            {
                Row("Food", "—");
                return;
            }

            for (int i = 0; i < foods.Count; i++)
            {
                Player.Food food = foods[i];
                // Entries with no item are skipped, so the first listed food can have a blank
                // label if foods[0] is empty.
                if (food?.m_item == null)
                {
                    continue;
                }

                string name = food.m_item.m_shared.m_name;
                string time = FormatTime(food.m_time);
                // Only the first food carries the "Food" label. Later foods use an empty label and
                // read as continuation lines beneath it.
                Row(i == 0 ? "Food" : "", Localization.instance.Localize(name) + "  " + time);
            }
        }

        private static void AddStatusEffects(Player player)
        {
            List<StatusEffect> statuses = player.GetSEMan().GetStatusEffects();
            if (statuses == null || statuses.Count == 0)
            {
                Row("Status effects", "—");
                return;
            }

            int shown = 0;
            for (int i = 0; i < statuses.Count; i++)
            {
                StatusEffect se = statuses[i];
                if (se == null || string.IsNullOrEmpty(se.m_name))
                {
                    continue;
                }

                // Guardian power is shown on its own line below.
                if (se.m_name.IndexOf("guardian", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    continue;
                }

                float left = StatusTime(se);
                // Under half a second left, the time is dropped rather than showing "1s".
                string time = left > 0.5f ? FormatTime(left) : "";
                string line = (Localization.instance != null ? Localization.instance.Localize(se.m_name) : se.m_name)
                    + (time.Length > 0 ? "  " + time : "");
                // The "Status effects" caption row is added once, just before the first effect
                // that is actually listed, so skipped entries never leave a caption with nothing
                // under it.
                if (shown == 0)
                {
                    RowLabelOnly("Status effects");
                }

                Row("", line);
                shown++;
            }

            // Every effect may have been filtered out (unnamed or guardian); the dash row keeps
            // the section from being empty.
            if (shown == 0)
            {
                Row("Status effects", "—");
            }
        }

        private static void AddGuardian(Player player)
        {
            StatusEffect power;
            float cooldown;
            player.GetGuardianPowerHUD(out power, out cooldown);
            if (power == null)
            {
                Row("Forsaken power", "—");
                return;
            }

            // A cooldown above 0.5 s is shown as time plus "CD". Anything lower counts as ready.
            string cd = cooldown > 0.5f ? FormatTime(cooldown) + " CD" : "Ready";
            string name = Localization.instance != null
                ? Localization.instance.Localize(power.m_name)
                : power.m_name;
            Row("Forsaken power", name + " · " + cd);
        }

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
                Skills.SkillType sk = AllWeaponSkills[i];
                Row(SkillName(sk), WeaponSkillValue(player, sk));
            }
        }

        private static string WeaponSkillValue(Player player, Skills.SkillType skill)
        {
            float level = player.GetSkillLevel(skill);
            // A level at or near zero shows a dash, so untrained weapon skills stand out from
            // trained ones.
            if (level <= 0.001f)
            {
                return "—";
            }

            return F0(level);
        }

        private static string SkillName(Skills.SkillType skill)
        {
            switch (skill)
            {
                case Skills.SkillType.WoodCutting:
                    return "Woodcutting";
                case Skills.SkillType.ElementalMagic:
                    return "Elemental magic";
                case Skills.SkillType.BloodMagic:
                    return "Blood magic";
                default:
                    return skill.ToString();
            }
        }

        private static string SkillLevel(Player player, Skills.SkillType skill)
        {
            return F0(player.GetSkillLevel(skill));
        }

        private static readonly FieldInfo StatusEffectTimeField =
            AccessTools.Field(typeof(StatusEffect), "m_time");

        private static float StatusTime(StatusEffect se)
        {
            // A non-positive m_ttl means the effect has no timer, so 0 is returned and no time is
            // shown.
            if (se == null || se.m_ttl <= 0f)
            {
                return 0f;
            }

            // m_time is read through reflection as elapsed time. If the field cannot be read,
            // elapsed counts as 0 and the full m_ttl is shown. The result never drops below 0.
            float elapsed = StatusEffectTimeField?.GetValue(se) is float e ? e : 0f;
            return Mathf.Max(0f, se.m_ttl - elapsed);
        }

        private static string FormatTime(float seconds)
        {
            if (seconds < 0f)
            {
                return "";
            }

            // Examples: 3725 s gives "1h 2m", 125 s gives "2m 5s", and 4.2 s gives "5s". The
            // seconds-only branch rounds up, so 0.3 s shows as "1s". Negative input gives "".
            if (seconds >= 3600f)
            {
                return Mathf.FloorToInt(seconds / 3600f) + "h " + Mathf.FloorToInt((seconds % 3600f) / 60f) + "m";
            }

            if (seconds >= 60f)
            {
                return Mathf.FloorToInt(seconds / 60f) + "m " + Mathf.FloorToInt(seconds % 60f) + "s";
            }

            return Mathf.CeilToInt(seconds) + "s";
        }

        private static void SaveRect()
        {
            if (_root == null)
            {
                return;
            }

            PlayerPrefs.SetString(PrefRect, Format(
                _root.anchoredPosition.x,
                _root.anchoredPosition.y,
                _root.sizeDelta.x,
                _root.sizeDelta.y));
            PlayerPrefs.Save();
        }

        private static void ApplySavedRect()
        {
            if (_root == null)
            {
                return;
            }

            float x, y, w, h;
            // A missing or malformed saved value leaves the current position and size unchanged.
            if (!TryParse(PlayerPrefs.GetString(PrefRect, ""), out x, out y, out w, out h))
            {
                return;
            }

            _root.anchoredPosition = new Vector2(x, y);
            // Saved sizes are raised to at least 320×360.
            _root.sizeDelta = new Vector2(
                Mathf.Max(320f, w),
                Mathf.Max(360f, h));
        }

        internal static string Format(float x, float y, float w, float h)
        {
            // Invariant culture keeps a dot as the decimal mark, matching TryParse. For example,
            // "12.5|-40|420|520".
            return x.ToString(CultureInfo.InvariantCulture) + "|"
                + y.ToString(CultureInfo.InvariantCulture) + "|"
                + w.ToString(CultureInfo.InvariantCulture) + "|"
                + h.ToString(CultureInfo.InvariantCulture);
        }

        internal static bool TryParse(string raw, out float x, out float y, out float w, out float h)
        {
            // All outputs are zero whenever parsing fails.
            x = y = w = h = 0f;
            if (string.IsNullOrEmpty(raw))
            {
                return false;
            }

            string[] parts = raw.Split('|');
            // Exactly four '|'-separated fields are required. Otherwise the value is rejected.
            if (parts.Length != 4)
            {
                return false;
            }

            return float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y)
                && float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out w)
                && float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out h);
        }

        private enum RowKind
        {
            Header,
            Data
        }

        private struct StatRow
        {
            public RowKind Kind;
            public string Label;
            public string Value;
            public string Icon; // TalmeVikIcons name for Header rows; null = no icon
        }

        private static readonly List<StatRow> _rows = new List<StatRow>();
    }
}
