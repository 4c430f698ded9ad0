// Stand-in for the Epic Loot mod: magic items (rarity, display name, socket count, effects), its shard
// socket panel (a grid of sockets beside the player's inventory) with open and close, and its
// input: Use (E) over a socketed item in the player's grid opens the panel for it.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using EpicLoot.ShardStones;
using UnityEngine;
using UnityEngine.UI;

namespace EpicLoot
{
    [BepInPlugin("randyknapp.mods.epicloot", "Epic Loot", "1.0.0")]
    public class EpicLoot : BaseUnityPlugin
    {
        private void Update()
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null || !InventoryGui.IsVisible()) return;
            if (SocketOverlayInput.TryGetPressTarget(gui, out ItemDrop.ItemData item, out bool container) && item != null)
                ShardUI.Open(gui, item);
        }
    }

    public enum ItemRarity { Magic, Rare, Epic, Legendary, Mythic }

    public class MagicItemEffect
    {
        public string EffectType;
        public float EffectValue;
    }

    public class MagicItem
    {
        public ItemRarity Rarity;
        public string DisplayName;
        public int SocketCount;
        public List<MagicItemEffect> Effects = new List<MagicItemEffect>();

        public bool HasSockets() => SocketCount > 0;
    }

    public static class ItemDataExtensions
    {
        /// <summary>
        /// This stub keeps magic item data only in memory, tied to each item object, so it is lost
        /// when the game saves and reloads. Epic Loot itself stores that data with the item, and it
        /// survives saving and loading.
        /// </summary>
        private static readonly ConditionalWeakTable<ItemDrop.ItemData, MagicItem> Magic = new ConditionalWeakTable<ItemDrop.ItemData, MagicItem>();

        public static void SetMagicItem(this ItemDrop.ItemData item, MagicItem magic) => Magic.AddOrUpdate(item, magic);
        public static MagicItem GetMagicItem(this ItemDrop.ItemData item) => item != null && Magic.TryGetValue(item, out var m) ? m : null;
        public static string GetDisplayName(this ItemDrop.ItemData item) => item.GetMagicItem()?.DisplayName ?? item.m_shared.m_name;
        public static ItemRarity GetRarity(this ItemDrop.ItemData item) => item.GetMagicItem()?.Rarity ?? ItemRarity.Magic;
    }
}

namespace EpicLoot.ShardStones
{
    public static class SocketOverlayInput
    {
        public static bool HasSockets(ItemDrop.ItemData item) => item.GetMagicItem()?.HasSockets() ?? false;

        /// <summary>Items in other containers cannot be socketed from here.</summary>
        public static bool IsBlockedFor(ItemDrop.ItemData item, bool container) => container;

        /// <summary>Use pressed while the pointer rests on a socketed item of the player's grid.</summary>
        public static bool TryGetPressTarget(InventoryGui gui, out ItemDrop.ItemData item, out bool container)
        {
            item = null;
            container = false;
            if (!ZInput.GetButtonDown("Use")) return false;
            InventoryGrid.Element hovered = gui.m_playerGrid.GetHoveredElement();
            ItemDrop.ItemData candidate = hovered != null ? gui.m_playerGrid.GetItem(hovered.m_pos) : null;
            if (candidate == null || !HasSockets(candidate)) return false;
            item = candidate;
            return true;
        }
    }

    /// <summary>The socket panel: a title, a background and one grid cell a socket.</summary>
    public class ShardSlotPanel
    {
        private static readonly Dictionary<InventoryGui, ShardSlotPanel> Panels = new Dictionary<InventoryGui, ShardSlotPanel>();
        private RectTransform _root;
        private Transform _playerPanel;
        private readonly InventoryGrid _grid;

        public static ShardSlotPanel Get(InventoryGui gui)
        {
            if (!Panels.TryGetValue(gui, out var panel)) Panels[gui] = panel = new ShardSlotPanel(gui);
            return panel;
        }

        private ShardSlotPanel(InventoryGui gui)
        {
            _playerPanel = gui.m_playerGrid.transform;
            _root = (RectTransform)new GameObject("EpicLoot_ShardSlots", typeof(RectTransform), typeof(Image)).transform;
            _root.SetParent(gui.m_inventoryRoot.transform, false);
            new GameObject("Bkg", typeof(RectTransform), typeof(Image)).transform.SetParent(_root, false);
            new GameObject("Title", typeof(RectTransform)).transform.SetParent(_root, false);
            _grid = new GameObject("grid", typeof(RectTransform), typeof(Image)).AddComponent<InventoryGrid>();
            _grid.transform.SetParent(_root, false);
            _root.gameObject.SetActive(false);
        }

        public InventoryGrid Grid => _grid;
        public RectTransform Root => _root;

        // Beside the player's grid, one row of sockets.
        public void Place()
        {
            _root.anchorMin = _root.anchorMax = new Vector2(0.5f, 0.5f);
            _root.sizeDelta = new Vector2(Mathf.Max(1, ShardUI.Sockets) * _grid.m_elementSpace + 40f, _grid.m_elementSpace + 60f);
            _root.anchoredPosition = new Vector2(500f, 0f);
            _grid.m_inventory = new Inventory("Sockets", null, Mathf.Max(1, ShardUI.Sockets), 1);
            _grid.UpdateGui();
        }
    }

    public static class ShardUI
    {
        private static ItemDrop.ItemData _item;

        public static bool IsOpen => _item != null;
        internal static int Sockets => _item.GetMagicItem()?.SocketCount ?? 0;

        public static void Open(InventoryGui gui, ItemDrop.ItemData item)
        {
            _item = item;
            ShardSlotPanel panel = ShardSlotPanel.Get(gui);
            panel.Root.gameObject.SetActive(true);
            panel.Place();
        }

        public static void Close(InventoryGui gui)
        {
            _item = null;
            if (gui != null) ShardSlotPanel.Get(gui).Root.gameObject.SetActive(false);
        }

        public static void Close() => Close(InventoryGui.instance);

        public static bool IsSlotGrid(InventoryGrid grid) => InventoryGui.instance != null && ShardSlotPanel.Get(InventoryGui.instance).Grid == grid;
    }
}
