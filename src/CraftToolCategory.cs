/*
 * Changes how a reflected crafting view categorises and filters items. Apply looks up the view's
 * types and members once and patches Category, Rebuild and Filter, so every later hook depends on
 * those cached handles. The Category postfix turns pickaxe items into tool items. The Rebuild
 * postfix makes the tools chip and the category bar visible whenever any row holds a one-handed
 * axe. Filter is wrapped so that BeforeFilter relabels those axe rows and AfterFilter restores
 * them through the shared Moved list, so the two hooks must run as a pair around each Filter call.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace CyveTix
{
    // Pickaxes count as tools, and while the Tools category is filtered, one-handed axes are listed there too.
    internal static class CraftToolCategory
    {
        /// <summary>
        /// CatTools is a category value, as stored on rows and returned by Category, while
        /// ToolsChip is an index into the _catShow array, so the two numbers differ.
        /// </summary>
        private const int CatWeapons = 0, CatTools = 2, ToolsChip = 3;   // Slots.Category / Filter indices
        // Rows moved this frame, reverted after Filter() reads them.
        private static readonly List<(object row, int cat, int kind)> Moved = new List<(object, int, int)>(16);

        /// <summary>
        /// Reflection handles stay null when a lookup fails, and the hooks below check most of them
        /// before use.
        /// </summary>
        private static Type _viewType, _rowType;
        private static FieldInfo _rows, _cat, _catShow, _catsOn, _rowCat, _rowKind, _rowItem, _rowRecipe;
        private static MethodInfo _layout;

        public static void Apply(Harmony harmony)
        {
            // TypeByName returns null when no loaded type has this name, and the dependent patches
            // are then skipped.
            var slots = AccessTools.TypeByName("SeneaLUI.Inv.Slots");
            _viewType = AccessTools.TypeByName("SeneaLUI.Inv.CraftView");
            var category = slots != null ? AccessTools.Method(slots, "Category", new[] { typeof(ItemDrop.ItemData) }) : null;
            if (category != null)
                harmony.Patch(category, postfix: new HarmonyMethod(typeof(CraftToolCategory), nameof(AfterCategory)));
            // Without the view type only the Category patch is active.
            if (_viewType == null) return;
            _rowType = AccessTools.Inner(_viewType, "Row");
            _rows = AccessTools.Field(_viewType, "_rows");
            _cat = AccessTools.Field(_viewType, "_cat");
            _catShow = AccessTools.Field(_viewType, "_catShow");
            _catsOn = AccessTools.Field(_viewType, "_catsOn");
            _layout = AccessTools.Method(_viewType, "LayoutFrame");
            if (_rowType != null) { _rowCat = AccessTools.Field(_rowType, "Cat"); _rowKind = AccessTools.Field(_rowType, "Kind"); _rowItem = AccessTools.Field(_rowType, "Item"); _rowRecipe = AccessTools.Field(_rowType, "Recipe"); }
            var rebuild = AccessTools.Method(_viewType, "Rebuild");
            if (rebuild != null)
                harmony.Patch(rebuild, postfix: new HarmonyMethod(typeof(CraftToolCategory), nameof(AfterRebuild)));
            var filter = AccessTools.Method(_viewType, "Filter");
            if (filter != null)
                harmony.Patch(filter, prefix: new HarmonyMethod(typeof(CraftToolCategory), nameof(BeforeFilter)),
                                        postfix: new HarmonyMethod(typeof(CraftToolCategory), nameof(AfterFilter)));
        }

        /// <summary>
        /// A pickaxe whose original category was CatWeapons (0) comes back as CatTools (2), and
        /// results that are already tools are left alone.
        /// </summary>
        private static void AfterCategory(ItemDrop.ItemData item, ref int __result)
        {
            if (item?.m_shared == null) return;
            if (__result == CatTools) return;
            if (item.m_shared.m_skillType == Skills.SkillType.Pickaxes) __result = CatTools;
        }

        private static void AfterRebuild(object __instance)
        {
            var rows = _rows != null ? _rows.GetValue(__instance) as IList : null;
            // With no one-handed axe among the rows, the chip state is left exactly as Rebuild set
            // it.
            if (rows == null || !HasOneHandAxe(rows)) return;
            var show = _catShow != null ? _catShow.GetValue(__instance) as bool[] : null;
            if (show == null || show.Length <= ToolsChip) return;
            var dirty = false;
            if (!show[ToolsChip]) { show[ToolsChip] = true; dirty = true; }
            if (_catsOn != null && _catsOn.GetValue(__instance) is bool on && !on) { _catsOn.SetValue(__instance, true); dirty = true; }
            // LayoutFrame runs only when a flag actually changed, so a rebuild that needs no
            // change costs no extra layout.
            if (dirty) _layout?.Invoke(__instance, null);
        }

        private static void BeforeFilter(object __instance) {
            // Clearing first means rows left over from an earlier call are never restored later.
            Moved.Clear();
            if (!(_cat != null && _cat.GetValue(__instance) is int cat && cat == CatTools)) return;
            var rows = _rows != null ? _rows.GetValue(__instance) as IList : null;
            if (rows == null) return;
            for (var i = 0; i < rows.Count; i++) {
                var row = rows[i];
                if (!IsOneHandAxe(row)) continue;
                // Only rows currently in CatWeapons are moved, so axes already listed elsewhere
                // keep their category.
                if (!(_rowCat.GetValue(row) is int c && c == CatWeapons)) continue;
                // When Kind can't be read, -1 is saved and written back after Filter.
                var kind = _rowKind != null && _rowKind.GetValue(row) is int k ? k : -1;
                Moved.Add((row, c, kind));
                // For example, an axe row with Cat 0 and Kind 5 reads as Cat 2 and Kind -1 during
                // Filter, and AfterFilter sets it back to 0 and 5.
                _rowCat.SetValue(row, CatTools);
                if (_rowKind != null) _rowKind.SetValue(row, -1);
            }
        }

        private static void AfterFilter() {
            for (var i = 0; i < Moved.Count; i++) {
                var m = Moved[i];
                _rowCat.SetValue(m.row, m.cat);
                if (_rowKind != null) _rowKind.SetValue(m.row, m.kind);
            }
            Moved.Clear();
        }

        private static bool HasOneHandAxe(IList rows)
        {
            for (var i = 0; i < rows.Count; i++) if (IsOneHandAxe(rows[i])) return true;
            return false;
        }

        private static bool IsOneHandAxe(object row)
        {
            if (row == null) return false;
            // The row's Item is checked first, and when it has no shared data the recipe's crafted
            // item data is used instead.
            var it = _rowItem != null ? _rowItem.GetValue(row) as ItemDrop.ItemData : null;
            if (it?.m_shared == null) { var r = _rowRecipe != null ? _rowRecipe.GetValue(row) as Recipe : null; it = r != null && r.m_item != null ? r.m_item.m_itemData : null; }
            if (it?.m_shared == null) return false;
            // Both conditions are required, so axes that are not one-handed weapons and one-handed
            // weapons of other skills do not match.
            return it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon && it.m_shared.m_skillType == Skills.SkillType.Axes;
        }
    }
}
