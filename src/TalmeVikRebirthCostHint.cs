/*
 * Adds a one-line rebirth cost hint beside the gold Rebirth and Prestige buttons of the
 * TalmeVik-UI skills view, and rewrites the bodies of the Rebirth and Prestige confirm dialogs.
 * Everything works through reflection on the SkillsReworked plugin. Apply runs only when that
 * plugin is loaded; it adds a postfix to LayoutButtons (AfterLayoutButtons) and a prefix to Ask
 * (AskPrefix). EnsureTypes resolves the fields and config properties lazily. Each layout pass then
 * reads the config, builds the cost text, creates or reuses a single shared label, places it
 * beside the buttons and shrinks its font until the text fits. Every failed check hides that
 * label, and OnToggleChanged hides it when the setting is switched off.
 */
using System;
using System.Reflection;
using System.Text;
using BepInEx.Bootstrap;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CyveTix
{
    /// <summary>Beside the Rebirth/Prestige gold buttons — rebirth cost as plain text.</summary>
    internal static class TalmeVikRebirthCostHint
    {
        /// <summary>
        /// Looked up in the BepInEx chainloader's loaded plugins; without it nothing is patched.
        /// </summary>
        private const string SkillsReworkedGuid = "M2Valheim.SkillsReworked";

        /// <summary>
        /// One label is shared by all SkillsView instances; its root object is the part shown or
        /// hidden.
        /// </summary>
        private static TextMeshProUGUI _label;
        private static RectTransform _labelRoot;
        /// <summary>
        /// Each flag lets its log message be written once per session.
        /// </summary>
        private static bool _loggedHook;
        private static bool _loggedShow;

        /// <summary>
        /// Reflection handles set by Apply and EnsureTypes; a null value means the member was not
        /// found.
        /// </summary>
        private static Type _skillsViewType;
        private static Type _goldButtonType;
        private static FieldInfo _resetButton;
        private static FieldInfo _prestigeButton;
        private static FieldInfo _goldRoot;
        private static PropertyInfo _goldText;
        private static MethodInfo _getTotalAllocated;
        private static PropertyInfo _rebirthCostEnabled;
        private static PropertyInfo _rebirthCostMode;
        private static PropertyInfo _rebirthLevelLoss;
        private static PropertyInfo _rebirthItemName;
        private static PropertyInfo _rebirthItemAmount;
        private static MethodInfo _getItemDisplayName;
        /// <summary>
        /// Space kept free at the panel's right edge when capping the label width.
        /// </summary>
        private const float PanelRightPad = 36f;

        /// <summary>
        /// Only hides the label; showing it again waits for the next LayoutButtons postfix.
        /// </summary>
        public static void OnToggleChanged()
        {
            if (ShowRebirthCostEnabled())
                return;
            HideLabel();
        }

        private static bool ShowRebirthCostEnabled()
        {
            // A missing config entry counts as enabled.
            return CyveTixPlugin.ShowRebirthCost == null || CyveTixPlugin.ShowRebirthCost.Value;
        }

        public static void Apply(Harmony harmony)
        {
            if (!Chainloader.PluginInfos.ContainsKey(SkillsReworkedGuid))
                return;

            _skillsViewType = ModTypes.Find("TalmeVik-UI", "SeneaLUI.Inv.SkillsView")
                ?? ModTypes.FindAny(new[] { "SeneaLUI.Inv.SkillsView" });

            // The overload taking two bools is preferred; otherwise any LayoutButtons is used.
            MethodInfo layout = _skillsViewType == null ? null :
                ModTypes.DeclaredMethod(_skillsViewType, "LayoutButtons", typeof(bool), typeof(bool))
                ?? AccessTools.Method(_skillsViewType, "LayoutButtons");
            if (layout == null)
            {
                Debug.LogWarning("[TalmeVik HUD Layout] Rebirth cost hint: TalmeVik SkillsView.LayoutButtons was not found.");
                return;
            }

            harmony.Patch(layout,
                postfix: new HarmonyMethod(typeof(TalmeVikRebirthCostHint), nameof(AfterLayoutButtons)));

            // Ask is patched only if this exact four-parameter signature exists; without it the
            // label still works but the dialogs keep their text.
            MethodInfo ask = AccessTools.Method(_skillsViewType, "Ask",
                new[] { typeof(string), typeof(string), typeof(string), typeof(Action) });
            if (ask != null)
            {
                harmony.Patch(ask,
                    prefix: new HarmonyMethod(typeof(TalmeVikRebirthCostHint), nameof(AskPrefix)));
            }

            if (!_loggedHook)
            {
                _loggedHook = true;
                Debug.Log("[TalmeVik HUD Layout] Rebirth cost hint: hooked " + layout.DeclaringType.FullName);
            }
        }

        private static bool EnsureTypes()
        {
            // Fast path once both required members are known; until then each call tries again, so
            // types that load later are still picked up.
            if (_resetButton != null && _goldRoot != null)
                return true;
            if (_skillsViewType == null)
            {
                _skillsViewType = ModTypes.Find("TalmeVik-UI", "SeneaLUI.Inv.SkillsView")
                    ?? ModTypes.FindAny(new[] { "SeneaLUI.Inv.SkillsView" });
            }

            _goldButtonType = _goldButtonType
                ?? ModTypes.Find("TalmeVik-UI", "SeneaLUI.Components.GoldButton")
                ?? ModTypes.FindAny(new[] { "SeneaLUI.Components.GoldButton" });

            Type cfg = ModTypes.Find("SkillsReworked", "SkillsReworked.Bootstrap.ModConfig");
            Type costSvc = ModTypes.Find("SkillsReworked", "SkillsReworked.Systems.Costs.ItemCostService");
            Type uiCtl = ModTypes.Find("SkillsReworked", "SkillsReworked.UI.SkillPanel.SkillUiController");
            // The controller and cost service are optional; when they are absent their members
            // stay null and callers fall back.
            if (_skillsViewType == null || _goldButtonType == null || cfg == null)
                return false;

            _resetButton = AccessTools.Field(_skillsViewType, "_reset");
            _prestigeButton = AccessTools.Field(_skillsViewType, "_prestige");
            _goldRoot = AccessTools.Field(_goldButtonType, "Root");
            _goldText = AccessTools.Property(_goldButtonType, "Text");
            _getTotalAllocated = uiCtl == null ? null : AccessTools.Method(uiCtl, "GetTotalAllocated");
            _rebirthCostEnabled = AccessTools.Property(cfg, "RebirthCostEnabled");
            _rebirthCostMode = AccessTools.Property(cfg, "RebirthCostModeSetting");
            _rebirthLevelLoss = AccessTools.Property(cfg, "RebirthLevelLoss");
            _rebirthItemName = AccessTools.Property(cfg, "RebirthItemName");
            _rebirthItemAmount = AccessTools.Property(cfg, "RebirthItemAmount");
            if (costSvc != null)
                _getItemDisplayName = AccessTools.Method(costSvc, "GetItemDisplayName");

            // Success depends only on the reset field and Root; the prestige, text and config
            // handles may still be null.
            return _resetButton != null && _goldRoot != null;
        }

        private static bool ShowRebirthCostInDialog()
        {
            return CyveTixPlugin.ShowRebirthCostInDialog == null || CyveTixPlugin.ShowRebirthCostInDialog.Value;
        }

        /// <summary>
        /// Harmony fills body by ref and title by parameter name. The prefix returns void, so the
        /// original Ask always runs, using the body as rewritten here. Each dialog is recognised by
        /// an exact match between its title and the localized button label.
        /// </summary>
        private static void AskPrefix(ref string body, string title)
        {
            if (Localization.instance == null || string.IsNullOrEmpty(title))
                return;

            string prestigeTitle = Localization.instance.Localize("$m2_sr_btn_prestige");
            if (!string.IsNullOrEmpty(prestigeTitle)
                && string.Equals(title, prestigeTitle, StringComparison.Ordinal))
            {
                Player player = Player.m_localPlayer;
                if (player == null)
                    return;
                // A current rank of 2 gives a body for rank 3; if the API is not found, the next
                // rank is 1.
                int nextRank = TryGetPrestigeRank(player) + 1;
                body = SkillsConfirmMessages.PrestigeBody(nextRank);
                return;
            }

            string rebirthTitle = Localization.instance.Localize("$m2_sr_btn_rebirth");
            if (string.IsNullOrEmpty(rebirthTitle)
                || !string.Equals(title, rebirthTitle, StringComparison.Ordinal))
                return;

            // Only the Rebirth path checks the dialog toggle; the Prestige body above is replaced
            // either way.
            if (!ShowRebirthCostInDialog())
                return;

            EnsureTypes();
            int levelLoss;
            int coinCost;
            // The outputs stay 0 when costs are disabled or lookups fail, and RebirthBody still
            // gets called.
            TryGetRebirthCosts(out levelLoss, out coinCost);
            body = SkillsConfirmMessages.RebirthBody(levelLoss, coinCost);
        }

        private static void TryGetRebirthCosts(out int levelLoss, out int coinCost)
        {
            levelLoss = 0;
            coinCost = 0;
            // The mode is compared by its string form: "LevelOnly" and "ItemOnly" each add one
            // part, "Both" adds both parts, and any other mode adds neither.
            if (_rebirthCostEnabled == null)
                return;
            object en = _rebirthCostEnabled.GetValue(null, null);
            if (!(en is bool) || !(bool)en)
                return;

            string mode = _rebirthCostMode.GetValue(null, null)?.ToString() ?? string.Empty;
            bool includeLevels = mode == "LevelOnly" || mode == "Both";
            bool includeItem = mode == "ItemOnly" || mode == "Both";

            if (includeLevels)
            {
                object o = _rebirthLevelLoss.GetValue(null, null);
                levelLoss = (o is int) ? (int)o : 0;
            }
            if (includeItem)
            {
                string prefab = _rebirthItemName.GetValue(null, null) as string;
                object o = _rebirthItemAmount.GetValue(null, null);
                int amt = (o is int) ? (int)o : 0;
                // Only an item named "Coins" (any case) is counted as coin cost; any other item
                // leaves coinCost at 0.
                if (amt > 0 && string.Equals(prefab, "Coins", StringComparison.OrdinalIgnoreCase))
                    coinCost = amt;
            }
        }

        private static int TryGetPrestigeRank(Player player)
        {
            // The API type and method are looked up on every call. An exception gives 0, and a
            // negative rank is clamped to 0.
            try
            {
                Type api = ModTypes.Find("SkillsReworked", "SkillsReworked.Api.SkillsReworkedApi");
                if (api == null)
                    return 0;
                MethodInfo m = AccessTools.Method(api, "GetPrestigeLevel", new[] { typeof(Player) });
                if (m == null)
                    return 0;
                object o = m.Invoke(null, new object[] { player });
                return (o is int) ? Mathf.Max(0, (int)o) : 0;
            }
            catch (Exception) { return 0; }
        }

        private static void AfterLayoutButtons(object __instance)
        {
            // Harmony passes the patched SkillsView as __instance. Each early exit hides the label
            // so earlier text does not remain on screen.
            if (!ShowRebirthCostEnabled() || __instance == null || !EnsureTypes())
            {
                HideLabel();
                return;
            }

            object rb = _resetButton.GetValue(__instance);
            // Root is the reset button's RectTransform; if that button is hidden, the label is
            // hidden too.
            RectTransform root = rb == null ? null : _goldRoot.GetValue(rb) as RectTransform;
            if (root == null || !root.gameObject.activeInHierarchy)
            {
                HideLabel();
                return;
            }

            // While the button acts as Reset, no rebirth cost is shown.
            if (IsResetMode(__instance, rb))
            {
                HideLabel();
                return;
            }

            string cost = BuildCostLine();
            if (string.IsNullOrEmpty(cost))
            {
                HideLabel();
                return;
            }

            // The button's own text, when found, gives the label its font and material.
            TMP_Text goldTmp = _goldText == null ? null : _goldText.GetValue(rb) as TMP_Text;
            EnsureLabel(root, goldTmp);
            // An object reused by name may have no TextMeshProUGUI, which leaves _label null.
            if (_label == null)
                return;

            _labelRoot.gameObject.SetActive(true);
            // The label is activated and placed first, because PlaceBeside parents it and returns
            // the width limit; its height is then matched to the button's.
            float maxWidth = PlaceBeside(root, PrestigeRoot(__instance));
            FitSingleLine(cost, maxWidth, root.sizeDelta.y);
            if (!_loggedShow)
            {
                _loggedShow = true;
                Debug.Log("[TalmeVik HUD Layout] Rebirth cost hint: showing '" + cost + "'");
            }
        }

        private static bool IsResetMode(object skillsView, object resetObj)
        {
            // Reset mode means GetTotalAllocated returns more than 0, or the button text equals
            // the localized reset label, ignoring case. If the call throws, only the text test
            // decides.
            if (_getTotalAllocated != null)
            {
                try
                {
                    object alloc = _getTotalAllocated.Invoke(null, null);
                    if (alloc is int && (int)alloc > 0)
                        return true;
                }
                catch (Exception) { }
            }

            TMP_Text tmp = _goldText == null ? null : _goldText.GetValue(resetObj) as TMP_Text;
            if (tmp == null || Localization.instance == null)
                return false;
            string resetLabel = Localization.instance.Localize("$m2_sr_btn_reset");
            return !string.IsNullOrEmpty(resetLabel)
                && string.Equals(tmp.text, resetLabel, StringComparison.OrdinalIgnoreCase);
        }

        private static RectTransform PrestigeRoot(object skillsView)
        {
            // Returns null when the field, the button or its Root is missing or inactive, so
            // PlaceBeside falls back to the Rebirth button.
            if (_prestigeButton == null)
                return null;
            object pb = _prestigeButton.GetValue(skillsView);
            RectTransform root = pb == null ? null : _goldRoot.GetValue(pb) as RectTransform;
            return root != null && root.gameObject.activeInHierarchy ? root : null;
        }

        /// <summary>Lays out to the right of Prestige (or Rebirth when Prestige is hidden). Returns max width for the label.</summary>
        private static float PlaceBeside(RectTransform rebirth, RectTransform prestige)
        {
            // The label copies the anchors of the anchor button, and a pivot x of 0 makes
            // anchoredPosition its left edge. With an anchor at x 100 and width 120, left is
            // 100+120+10 = 230.
            RectTransform anchor = prestige != null ? prestige : rebirth;
            RectTransform panel = rebirth.parent as RectTransform;

            _labelRoot.SetParent(rebirth.parent, false);
            _labelRoot.anchorMin = anchor.anchorMin;
            _labelRoot.anchorMax = anchor.anchorMax;
            _labelRoot.pivot = new Vector2(0f, anchor.pivot.y);

            const float gap = 10f;
            float slotWidth = anchor.sizeDelta.x;
            float left = anchor.anchoredPosition.x + slotWidth + gap;
            _labelRoot.anchoredPosition = new Vector2(left, anchor.anchoredPosition.y);

            // On a 500-wide panel the limit is 500-230-36 = 234, but never below 80; without a
            // RectTransform parent it stays 220.
            float maxWidth = 220f;
            if (panel != null)
                maxWidth = Mathf.Max(80f, panel.sizeDelta.x - left - PanelRightPad);

            if (_label != null)
                _label.margin = new Vector4(0f, 0f, 4f, 0f);
            // As the last sibling the label draws above the buttons.
            _labelRoot.SetAsLastSibling();
            return maxWidth;
        }

        /// <summary>Shrink font so cost fits on one line (no wrap). Width capped to panel bounds.</summary>
        private static void FitSingleLine(string text, float maxWidth, float height)
        {
            // These settings are applied again on every pass, because a label adopted by name may
            // have others.
            _label.textWrappingMode = TextWrappingModes.NoWrap;
            _label.overflowMode = TextOverflowModes.Overflow;
            _label.enableAutoSizing = false;
            _label.text = text;

            // The size starts at 16 and drops by 0.5 until the text fits, stopping at 10 after at
            // most 12 steps; overflow mode lets text that still doesn't fit run past the rect.
            float size = 16f;
            _label.fontSize = size;
            float need = MeasurePreferredWidth(text);
            while (size > 10f && need > maxWidth)
            {
                size -= 0.5f;
                _label.fontSize = size;
                need = MeasurePreferredWidth(text);
            }

            // Two pixels of slack, rounded up and capped: a need of 151.3 gives 154, unless
            // maxWidth is smaller.
            float w = Mathf.Min(Mathf.Ceil(need + 2f), maxWidth);
            _labelRoot.sizeDelta = new Vector2(w, height);
        }

        private static float MeasurePreferredWidth(string text)
        {
            // The mesh is refreshed so the measurement uses the new font size; 10000 leaves the
            // width unconstrained.
            _label.ForceMeshUpdate(true);
            Vector2 pref = _label.GetPreferredValues(text, 10000f, 0f);
            return pref.x;
        }

        private static void HideLabel()
        {
            if (_labelRoot != null)
                _labelRoot.gameObject.SetActive(false);
        }

        private static void EnsureLabel(RectTransform rebirth, TMP_Text template)
        {
            if (_labelRoot != null && _label != null)
                return;

            Transform parent = rebirth.parent;
            // An object with this name under the same parent is adopted rather than a second one
            // created.
            Transform existing = parent == null ? null : parent.Find("HudLayout_RebirthCost");
            if (existing != null)
            {
                _labelRoot = existing as RectTransform;
                _label = existing.GetComponent<TextMeshProUGUI>();
                return;
            }

            GameObject go = new GameObject("HudLayout_RebirthCost");
            _labelRoot = go.AddComponent<RectTransform>();
            _labelRoot.SetParent(parent, false);
            _label = go.AddComponent<TextMeshProUGUI>();
            _label.raycastTarget = false;
            _label.fontSize = 16f;
            _label.textWrappingMode = TextWrappingModes.NoWrap;
            _label.overflowMode = TextOverflowModes.Overflow;
            _label.alignment = TextAlignmentOptions.Left;
            _label.margin = new Vector4(0f, 0f, 4f, 0f);
            _label.color = new Color(0.92f, 0.78f, 0.42f, 1f);

            // Without a template the label keeps TextMeshPro's default font.
            if (template != null)
            {
                _label.font = template.font;
                _label.fontSharedMaterial = template.fontSharedMaterial;
            }
        }

        private static string BuildCostLine()
        {
            // Returns null when costs are disabled or nothing positive applies. In "Both" mode, a
            // loss of 1 and 50 of an item give "Cost: 1 Level, 50 <display name>". Any item is
            // listed here, unlike TryGetRebirthCosts, which counts only Coins.
            if (_rebirthCostEnabled == null)
                return null;
            object en = _rebirthCostEnabled.GetValue(null, null);
            if (!(en is bool) || !(bool)en)
                return null;

            string mode = _rebirthCostMode.GetValue(null, null)?.ToString() ?? string.Empty;
            bool includeLevels = mode == "LevelOnly" || mode == "Both";
            bool includeItem = mode == "ItemOnly" || mode == "Both";

            object o = _rebirthLevelLoss.GetValue(null, null);
            int levelLoss = (o is int) ? (int)o : 0;
            o = _rebirthItemAmount.GetValue(null, null);
            int itemAmt = (o is int) ? (int)o : 0;
            string itemPrefab = _rebirthItemName.GetValue(null, null) as string;

            StringBuilder sb = new StringBuilder(64);
            if (includeLevels && levelLoss > 0)
                sb.Append(levelLoss).Append(levelLoss == 1 ? " Level" : " Levels");
            if (includeItem && itemAmt > 0 && !string.IsNullOrEmpty(itemPrefab))
            {
                string display = ItemDisplayName(itemPrefab);
                if (sb.Length > 0)
                    sb.Append(", ");
                sb.Append(itemAmt).Append(' ').Append(display);
            }

            return sb.Length == 0 ? null : "Cost: " + sb;
        }

        /// <summary>Turns a one-line cost into a multi-line bulleted list.</summary>
        private static string FormatDialogCost(string oneLine)
        {
            // Splits the text after "Cost: " on ", " into bullet lines, so "Cost: 2 Levels, 50
            // Coins" becomes "Cost:", "• 2 Levels" and "• 50 Coins" on separate lines. Input
            // without the prefix, or with nothing after it, is returned unchanged.
            if (string.IsNullOrEmpty(oneLine))
                return oneLine;
            const string prefix = "Cost: ";
            if (!oneLine.StartsWith(prefix, StringComparison.Ordinal))
                return oneLine;

            string inner = oneLine.Substring(prefix.Length).Trim();
            if (string.IsNullOrEmpty(inner))
                return oneLine;

            StringBuilder cost = new StringBuilder(96);
            cost.AppendLine("Cost:");
            string[] parts = inner.Split(new[] { ", " }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++)
                cost.AppendLine("• " + parts[i].Trim());
            return cost.ToString().TrimEnd();
        }

        private static string ItemDisplayName(string prefab)
        {
            // Falls back to the prefab name when the service method is missing, throws or returns
            // an empty name.
            if (_getItemDisplayName != null)
            {
                try
                {
                    string name = _getItemDisplayName.Invoke(null, new object[] { prefab }) as string;
                    if (!string.IsNullOrEmpty(name))
                        return name;
                }
                catch (Exception) { }
            }
            return prefab;
        }
    }
}
