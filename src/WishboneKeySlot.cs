/*
 * Harmony patches make another inventory UI's slot rules treat wishbone items as key items instead
 * of charms, and stop the game from equipping, using or toggling them. Once per ScanSeconds, Tick
 * calls Sync, which finds an unequipped wishbone sitting in a key cell and adds its equip status
 * effect to the local player. The player and effect it added are kept in static fields so Stop can
 * remove exactly that effect later. An equip attempt or a change of the setting calls Place, which
 * moves the first wishbone into a free key cell. Members of the other UI are found by reflection
 * once, in Lookup, and every caller checks them for null, so a missing member only disables the
 * feature that needs it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CyveTix
{
    // Wishbone carried in a Key cell: its equip status effect is kept applied while it sits there,
    // and the bag moves it into a free Key cell.
    internal static class WishboneKeySlot
    {
        /// <summary>
        /// Matched exactly first; IsWishbone also accepts any name containing "wishbone" in any
        /// letter case.
        /// </summary>
        const string Token = "$item_wishbone";
        /// <summary>
        /// Slot indices for which AfterAccepts turns a refusal into acceptance when the item is a
        /// wishbone.
        /// </summary>
        const int CharmSlot = 7;
        const int ExtraCharmSlot = 14;
        /// <summary>
        /// Minimum wall-clock gap between two Sync runs started by Tick.
        /// </summary>
        const double ScanSeconds = 1d;

        static Type _slots;
        static Type _pouch;
        static MethodInfo _isKeyCell;
        static MethodInfo _freeKey;
        static MethodInfo _changed;
        static MethodInfo _setupDrag;
        static FieldInfo _manual;
        static FieldInfo _dragGo;
        /// <summary>
        /// Set before the lookups run, so members that are not found are never searched for again.
        /// </summary>
        static bool _looked;
        /// <summary>
        /// True while Place is running; a nested call to Place returns at once.
        /// </summary>
        static bool _placing;
        /// <summary>
        /// _added, _target and _se describe the one status effect Sync last added, and Stop clears
        /// all three together.
        /// </summary>
        static bool _added;
        static Character _target;
        static StatusEffect _se;

        public static void Apply(Harmony harmony)
        {
            _slots = AccessTools.TypeByName("SeneaLUI.Inv.Slots");
            _pouch = AccessTools.TypeByName("SeneaLUI.Inv.Pouch");
            // Without the Slots type nothing is patched and no setting listener is attached;
            // Lookup then leaves _isKeyCell null, so Sync never adds an effect.
            if (_slots == null)
                return;
            MethodInfo isCharm = AccessTools.Method(_slots, "IsCharm", new[] { typeof(ItemDrop.ItemData) });
            MethodInfo isKey = AccessTools.Method(_slots, "IsKey", new[] { typeof(ItemDrop.ItemData) });
            if (isCharm != null)
                harmony.Patch(isCharm, postfix: new HarmonyMethod(typeof(WishboneKeySlot), nameof(AfterIsCharm)));
            if (isKey != null)
                harmony.Patch(isKey, postfix: new HarmonyMethod(typeof(WishboneKeySlot), nameof(AfterIsKey)));
            MethodInfo raw = AccessTools.Method(_slots, "SlotRaw", new[] { typeof(ItemDrop.ItemData) });
            if (raw != null)
                harmony.Patch(raw, postfix: new HarmonyMethod(typeof(WishboneKeySlot), nameof(AfterSlotRaw)));
            MethodInfo accepts = AccessTools.Method(_slots, "Accepts", new[] { typeof(int), typeof(ItemDrop.ItemData) });
            if (accepts != null)
                harmony.Patch(accepts, postfix: new HarmonyMethod(typeof(WishboneKeySlot), nameof(AfterAccepts)));
            // The prefix blocks the equip, but Harmony still runs the postfix after a skipped
            // original, so an equip attempt moves the wishbone into a key cell instead.
            MethodInfo eq = AccessTools.Method(typeof(Humanoid), "EquipItem");
            if (eq != null)
            {
                harmony.Patch(eq, prefix: new HarmonyMethod(typeof(WishboneKeySlot), nameof(BeforeEquip)));
                harmony.Patch(eq, postfix: new HarmonyMethod(typeof(WishboneKeySlot), nameof(AfterEquip)));
            }
            MethodInfo sel = AccessTools.Method(typeof(InventoryGui), "OnSelectedItem");
            if (sel != null)
                harmony.Patch(sel, prefix: new HarmonyMethod(typeof(WishboneKeySlot), nameof(BeforeSelected)));
            MethodInfo right = AccessTools.Method(typeof(InventoryGui), "OnRightClickItem");
            if (right != null)
                harmony.Patch(right, prefix: new HarmonyMethod(typeof(WishboneKeySlot), nameof(BeforeRightClick)));
            MethodInfo use = AccessTools.Method(typeof(Humanoid), "UseItem");
            if (use != null)
                harmony.Patch(use, prefix: new HarmonyMethod(typeof(WishboneKeySlot), nameof(BeforeUse)));
            MethodInfo toggle = AccessTools.DeclaredMethod(typeof(Player), "ToggleEquipped");
            if (toggle != null)
                harmony.Patch(toggle, prefix: new HarmonyMethod(typeof(WishboneKeySlot), nameof(BeforeToggle)));
            MethodInfo queueEq = AccessTools.DeclaredMethod(typeof(Player), "QueueEquipAction");
            if (queueEq != null)
                harmony.Patch(queueEq, prefix: new HarmonyMethod(typeof(WishboneKeySlot), nameof(BeforeQueue)));
            MethodInfo queueUnequip = AccessTools.DeclaredMethod(typeof(Player), "QueueUnequipAction");
            if (queueUnequip != null)
                harmony.Patch(queueUnequip, prefix: new HarmonyMethod(typeof(WishboneKeySlot), nameof(BeforeQueue)));
            if (CyveTixPlugin.WishboneInKeySlot != null)
                CyveTixPlugin.WishboneInKeySlot.SettingChanged += delegate { Place(Player.m_localPlayer); };
        }

        /// <summary>
        /// Clicking a wishbone that sits in a key cell of the local player's own grid starts a drag
        /// of it through SetupDragItem and skips the original handler. If a drag is already active,
        /// the original handler runs.
        /// </summary>
        static bool BeforeSelected(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
        {
            if (!On() || __instance == null || item == null || !IsWishbone(item))
                return true;
            Player player = Player.m_localPlayer;
            if (player == null)
                return true;
            Inventory inv = player.GetInventory();
            if (inv == null || grid == null || grid.GetInventory() != inv)
                return true;
            if (!InKey(inv, item))
                return true;
            // Dragging reads _dragGo without calling Lookup itself, so it relies on InKey just
            // above having called Lookup.
            if (Dragging(__instance))
                return true;
            Pickup(__instance, item, inv);
            return false;
        }

        /// <summary>
        /// Right-clicking a wishbone anywhere in the local player's own inventory is swallowed,
        /// whether or not it is in a key cell.
        /// </summary>
        static bool BeforeRightClick(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
        {
            if (!On() || __instance == null || item == null || !IsWishbone(item))
                return true;
            Player player = Player.m_localPlayer;
            Inventory inv = player == null ? null : player.GetInventory();
            if (inv == null || grid == null || grid.GetInventory() != inv)
                return true;
            return false;
        }

        static bool BeforeUse(Humanoid __instance, ItemDrop.ItemData item)
        {
            if (!On() || !IsWishbone(item) || !(__instance is Player player))
                return true;
            // Besides skipping the use, any equip action already queued for this item is dropped.
            player.RemoveEquipAction(item);
            return false;
        }

        static bool BeforeToggle(Player __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (!On() || !IsWishbone(item) || __instance == null)
                return true;
            __instance.RemoveEquipAction(item);
            // ToggleEquipped reports that nothing was toggled.
            __result = false;
            return false;
        }

        static bool BeforeQueue(Player __instance, ItemDrop.ItemData item)
        {
            // Returning false cancels both queued equip and queued unequip actions for wishbones
            // while the setting is on.
            return !On() || !IsWishbone(item);
        }

        static bool BeforeEquip(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (!On() || !IsWishbone(item) || !(__instance is Player))
                return true;
            __result = false;
            return false;
        }

        static void AfterEquip(Humanoid __instance, ItemDrop.ItemData item)
        {
            if (__instance is Player player && IsWishbone(item))
                Place(player);
        }

        static void AfterIsCharm(ItemDrop.ItemData item, ref bool __result)
        {
            // These two postfixes only flip results in one direction: IsCharm can become false and
            // IsKey can become true, never the reverse.
            if (__result && On() && IsWishbone(item))
                __result = false;
        }

        static void AfterIsKey(ItemDrop.ItemData item, ref bool __result)
        {
            if (!__result && On() && IsWishbone(item))
                __result = true;
        }

        static void AfterSlotRaw(ItemDrop.ItemData item, ref int __result)
        {
            // Any slot SlotRaw computed for a wishbone is replaced with -1 while the setting is
            // on.
            if (On() && IsWishbone(item))
                __result = -1;
        }

        static void AfterAccepts(int slot, ItemDrop.ItemData item, ref bool __result)
        {
            // Only a refusal is changed; an existing acceptance is left untouched.
            if (__result || !On() || !IsWishbone(item))
                return;
            if (slot == CharmSlot || slot == ExtraCharmSlot)
                __result = true;
        }

        static DateTime _lastScan = DateTime.MinValue;

        public static void Tick()
        {
            // DateTime.Now is the wall clock. Called every frame at 60 fps, Sync runs about once
            // in 60 calls.
            if ((DateTime.Now - _lastScan).TotalSeconds < ScanSeconds)
                return;
            // The time is stored before Sync runs, so if Sync throws, the next attempt still waits
            // a full interval.
            _lastScan = DateTime.Now;
            try
            {
                Sync();
            }
            catch (Exception)
            {
                // ignored
            }
        }

        static void Sync()
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() || player.GetSEMan() == null)
            {
                // If the tracked player is now dead, Stop only clears the tracking fields and
                // removes nothing.
                Stop(true);
                return;
            }
            bool want = false;
            bool equipped = false;
            StatusEffect eff = null;
            if (On())
            {
                Lookup();
                Inventory inv = player.GetInventory();
                if (_isKeyCell != null && inv != null)
                {
                    List<ItemDrop.ItemData> items = inv.GetAllItems();
                    if (items != null)
                    {
                        for (int i = 0; i < items.Count; i++)
                        {
                            ItemDrop.ItemData it = items[i];
                            if (!IsWishbone(it) || it.m_shared == null)
                                continue;
                            // An equipped wishbone is only noted. Stop(!equipped) then drops the
                            // tracking without removing the effect from the player.
                            if (it.m_equipped)
                            {
                                equipped = true;
                                continue;
                            }
                            // Only the first unequipped wishbone found in a key cell counts; if
                            // its equip effect is null, want stays false.
                            if (!(bool)_isKeyCell.Invoke(null, new object[] { inv, it.m_gridPos.x, it.m_gridPos.y }))
                                continue;
                            eff = it.m_shared.m_equipStatusEffect;
                            want = eff != null;
                            break;
                        }
                    }
                }
            }
            if (!want)
            {
                Stop(!equipped);
                return;
            }
            SEMan se = player.GetSEMan();
            // Nothing is re-added while the same player still has the same effect. If the effect
            // ended or was removed elsewhere, it is added again on the next scan.
            if (_added && _target == player && _se == eff && se.HaveStatusEffect(eff))
                return;
            se.AddStatusEffect(eff, false, 0, 0f);
            _added = true;
            _target = player;
            _se = eff;
        }

        /// <summary>
        /// With remove false, or with a target that is gone or dead, only the tracking fields are
        /// reset.
        /// </summary>
        static void Stop(bool remove)
        {
            if (!_added)
                return;
            Character target = _target;
            if (remove && target != null && !target.IsDead() && target.GetSEMan() != null && _se != null)
                target.GetSEMan().RemoveStatusEffect(_se.NameHash(), false);
            _added = false;
            _target = null;
            _se = null;
        }

        static bool On()
        {
            return CyveTixPlugin.WishboneInKeySlot != null && CyveTixPlugin.WishboneInKeySlot.Value;
        }

        static bool IsWishbone(ItemDrop.ItemData item)
        {
            // For example, "$item_wishbone" and "Wishbone_Gold" both match, while a null or empty
            // name does not.
            if (item == null || item.m_shared == null)
                return false;
            string name = item.m_shared.m_name;
            if (name == Token)
                return true;
            return !string.IsNullOrEmpty(name) && name.IndexOf("wishbone", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        static bool InKey(Inventory inv, ItemDrop.ItemData item)
        {
            if (inv == null || item == null)
                return false;
            Lookup();
            if (_isKeyCell == null)
                return false;
            // A missing IsKeyCell counts as "not in a key cell", so BeforeSelected lets the
            // original handler run.
            return (bool)_isKeyCell.Invoke(null, new object[] { inv, item.m_gridPos.x, item.m_gridPos.y });
        }

        static void Pickup(InventoryGui gui, ItemDrop.ItemData item, Inventory inv)
        {
            Lookup();
            if (gui == null || item == null || _setupDrag == null)
                return;
            // The item's whole m_stack is passed, so the full stack is picked up.
            _setupDrag.Invoke(gui, new object[] { item, inv, item.m_stack });
        }

        static bool Dragging(InventoryGui gui)
        {
            if (_dragGo == null || gui == null)
                return false;
            UnityEngine.Object go = _dragGo.GetValue(gui) as UnityEngine.Object;
            // UnityEngine.Object overloads the null checks, so a destroyed drag object counts as
            // no drag.
            return go != null && (bool)go;
        }

        static bool ManualMove()
        {
            // When the Slots type exposes a static Manual flag that is true, Place makes no
            // change.
            if (_manual != null && _manual.GetValue(null) is bool b && b)
                return true;
            return false;
        }

        static void Place(Player player)
        {
            if (_placing || !On() || player == null || ManualMove())
                return;
            Inventory inv = player.GetInventory();
            if (inv == null)
                return;
            Lookup();
            if (_isKeyCell == null || _freeKey == null)
                return;
            _placing = true;
            try
            {
                List<ItemDrop.ItemData> items = inv.GetAllItems();
                if (items == null)
                    return;
                ItemDrop.ItemData wish = null;
                // Only the first wishbone in inventory order is considered, even if there are
                // several.
                for (int i = 0; i < items.Count; i++)
                {
                    if (!IsWishbone(items[i]))
                        continue;
                    wish = items[i];
                    break;
                }
                if (wish == null)
                    return;
                // A wishbone already in a key cell is left where it is.
                if ((bool)_isKeyCell.Invoke(null, new object[] { inv, wish.m_gridPos.x, wish.m_gridPos.y }))
                    return;
                object r = _freeKey.Invoke(null, new object[] { inv });
                // A result that is not a Vector2i, or has x below zero, is treated as no free key
                // cell.
                if (!(r is Vector2i pos) || pos.x < 0)
                    return;
                // The item is unequipped before its grid position is written directly, and then
                // Changed tells the pouch that the inventory changed.
                if (wish.m_equipped)
                    player.UnequipItem(wish, false);
                wish.m_gridPos = pos;
                if (_changed != null)
                    _changed.Invoke(null, new object[] { inv });
            }
            catch (Exception)
            {
                // ignored
            }
            finally
            {
                // Reset in finally, so an exception cannot leave Place locked out for good.
                _placing = false;
            }
        }

        /// <summary>
        /// SetupDragItem and m_dragGo are looked up on InventoryGui even when the Slots and Pouch
        /// types are missing.
        /// </summary>
        static void Lookup()
        {
            if (_looked)
                return;
            _looked = true;
            _isKeyCell = _slots == null ? null : AccessTools.Method(_slots, "IsKeyCell", new[] { typeof(Inventory), typeof(int), typeof(int) });
            _freeKey = _pouch == null ? null : AccessTools.Method(_pouch, "FreeKey", new[] { typeof(Inventory) });
            _changed = _pouch == null ? null : AccessTools.Method(_pouch, "Changed", new[] { typeof(Inventory) });
            _manual = _slots == null ? null : AccessTools.Field(_slots, "Manual");
            _setupDrag = AccessTools.Method(typeof(InventoryGui), "SetupDragItem");
            _dragGo = AccessTools.Field(typeof(InventoryGui), "m_dragGo");
        }
    }
}
