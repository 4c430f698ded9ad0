/*
 * Finds the UI mod's hotbar slot components by reflection, resolving type and field names once,
 * and gives callers untyped slot handles plus their item, count text and root transform. Slots are
 * the children of a row transform: the shifted hotbar row from HudLayout, or the FrameActions
 * transform held in a static field of the HUD root. The Ensure methods create or reuse named
 * children of a slot, so calling them every frame adds nothing new.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CyveTix
{
    // The UI mod's hotbar slots (the shifted p_rs_slots row) and action slots (its hotbar's
    // FrameActions), and the cues we lay over a slot: a dim overlay and a label.
    internal static class SlotCue
    {
        private static Type _slotType;
        private static FieldInfo _item, _count, _hotbar, _actions;
        /// <summary>
        /// _looked is set before searching, so a missing type is looked up only once and then
        /// leaves these fields null, making every method return null or an empty list.
        /// </summary>
        private static bool _looked;

        private static void Lookup()
        {
            if (_looked) return;
            _looked = true;
            _slotType = AccessTools.TypeByName("SeneaLUI.Hud.HotbarSlot");
            if (_slotType != null)
            {
                _item = AccessTools.Field(_slotType, "Item");
                _count = AccessTools.Field(_slotType, "Count");
            }
            Type root = AccessTools.TypeByName("SeneaLUI.Hud.HudRoot");
            _hotbar = root != null ? AccessTools.Field(root, "_hotbar") : null;
            // FrameActions is looked up on the declared type of _hotbar, which ActionSlots reads
            // with a null target, so _hotbar has to be a static field.
            _actions = _hotbar != null ? AccessTools.Field(_hotbar.FieldType, "FrameActions") : null;
        }

        // A new list each call, so callers may add to it.
        public static List<object> HotbarSlots()
        {
            return SlotsUnder(HudLayout.HotbarShift);
        }

        public static List<object> ActionSlots()
        {
            Lookup();
            object hotbar = _hotbar != null ? _hotbar.GetValue(null) : null;
            return SlotsUnder(hotbar != null && _actions != null ? _actions.GetValue(hotbar) as Transform : null);
        }

        private static List<object> SlotsUnder(Transform row)
        {
            Lookup();
            var slots = new List<object>();
            // A missing row or slot type yields an empty list, never null; only direct children
            // are searched, and children without the slot component are skipped.
            if (row == null || _slotType == null) return slots;
            for (int i = 0; i < row.childCount; i++)
            {
                Component slot = row.GetChild(i).GetComponent(_slotType);
                if (slot != null) slots.Add(slot);
            }
            return slots;
        }

        // The item the player holds in the slot.
        public static ItemDrop.ItemData ItemFor(object slot)
        {
            // This and SlotCountText do not call Lookup, so they return null until HotbarSlots or
            // ActionSlots has run it once.
            return slot != null && _item != null ? _item.GetValue(slot) as ItemDrop.ItemData : null;
        }

        public static RectTransform SlotRoot(object slot)
        {
            Component c = slot as Component;
            return c != null ? c.transform as RectTransform : null;
        }

        // The slot's stack count text.
        public static TMP_Text SlotCountText(object slot)
        {
            return slot != null && _count != null ? _count.GetValue(slot) as TMP_Text : null;
        }

        public static Image EnsureSlotOverlay(object slot, string name)
        {
            RectTransform root = SlotRoot(slot);
            if (root == null) return null;
            // Reuse by name keeps repeated calls from stacking children; an existing child of that
            // name that has no Image gives null.
            Transform existing = root.Find(name);
            if (existing != null) return existing.GetComponent<Image>();
            Image image = Stretched(root, name).AddComponent<Image>();
            image.sprite = CharacterExtras.PixelSprite();
            // raycastTarget off lets clicks pass through to the slot beneath.
            image.raycastTarget = false;
            return image;
        }

        public static TextMeshProUGUI EnsureSlotLabel(object slot, string name)
        {
            RectTransform root = SlotRoot(slot);
            if (root == null) return null;
            Transform existing = root.Find(name);
            if (existing != null) return existing.GetComponent<TextMeshProUGUI>();
            TextMeshProUGUI label = Stretched(root, name).AddComponent<TextMeshProUGUI>();
            TmpFont.Apply(label);
            label.raycastTarget = false;
            label.enableWordWrapping = false;
            label.overflowMode = TextOverflowModes.Overflow;
            return label;
        }

        // Writes the seconds in the slot's count font, over everything else in the slot.
        public static void ShowSlotSeconds(object slot, TextMeshProUGUI label, int seconds, TMP_Text count, float size, TextAlignmentOptions align)
        {
            if (label == null) return;
            if (count != null && count.font != null) label.font = count.font;
            label.text = seconds.ToString();
            label.fontSize = size;
            label.alignment = align;
            // Moving the label to the last sibling draws it after the slot's other children,
            // including any overlay added earlier.
            label.transform.SetAsLastSibling();
            if (!label.gameObject.activeSelf) label.gameObject.SetActive(true);
        }

        private static GameObject Stretched(RectTransform parent, string name)
        {
            // Anchors 0 to 1 with zero sizeDelta stretch the child to fill the slot; it takes the
            // parent's layer, and SetParent with false keeps local rather than world placement.
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            go.layer = parent.gameObject.layer;
            var rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.sizeDelta = Vector2.zero;
            return go;
        }
    }
}
