// Stand-in for the UI mod's inventory (namespace SeneaLUI.Inv): the inventory view with its
// quiver foot label, container panel, craft view (rebuilt each time the inventory opens) and the
// tooltip of the item under the pointer, the slot rules (charms, keys, fixed equipment slots,
// crafting categories), the key pouch, and the craft view's category filter.
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace SeneaLUI.Inv
{
    public class InventoryView : MonoBehaviour
    {
        private GameObject _panel;
        private TextMeshProUGUI _quiverTitle;
        private ContainerView _container;
        private ItemDrop.ItemData _tipItem;
        public readonly CraftView Craft = new CraftView();

        private void Awake()
        {
            _panel = Hud.HudRoot.Make(transform, "panel", new Vector2(0.5f, 0.5f), new Vector2(900f, 600f), Vector2.zero).gameObject;
            var foot = Hud.HudRoot.Make(_panel.transform, "Foot", new Vector2(0f, 0f), new Vector2(900f, 40f), new Vector2(450f, 20f));
            _quiverTitle = Label(foot, "QuiverTitle", "Quiver");
            _container = Hud.HudRoot.Make(_panel.transform, "Container", new Vector2(1f, 1f), new Vector2(400f, 300f), new Vector2(-200f, -150f)).gameObject.AddComponent<ContainerView>();
            Hud.HudRoot.Make(_panel.transform, "Tabs", new Vector2(0f, 1f), new Vector2(600f, 48f), new Vector2(300f, -24f)).gameObject.AddComponent<TabsView>();
            Hud.HudRoot.Make(_panel.transform, "Skills", new Vector2(0f, 1f), new Vector2(600f, 400f), new Vector2(300f, -200f)).gameObject.AddComponent<SkillsView>();
            _panel.SetActive(false);
        }

        private void Update() => Tick(InventoryGui.IsVisible());

        public void Tick(bool open)
        {
            if (open && !_panel.activeSelf) Craft.Rebuild();
            if (_panel.activeSelf != open) _panel.SetActive(open);
            TipForHovered(open);
            if (!open) return;
            _container.Tick();
            PlaceFootLabels();
        }

        // The quiver title shows while a quiver is worn.
        public void PlaceFootLabels()
        {
            bool quiver = false;
            Player p = Player.m_localPlayer;
            if (p != null) foreach (var item in p.GetEquippedItems()) quiver |= item.m_shared.m_name.ToLowerInvariant().Contains("quiver");
            _quiverTitle.gameObject.SetActive(quiver);
            _quiverTitle.rectTransform.anchoredPosition = new Vector2(-420f, 0f);
        }

        // While the inventory is open the tooltip shows the item under the pointer; it hides over
        // an empty cell, outside the grids and when the inventory closes.
        private void TipForHovered(bool open)
        {
            InventoryGui gui = InventoryGui.instance;
            ItemDrop.ItemData item = open ? Hovered(gui.m_playerGrid) ?? Hovered(gui.m_containerGrid) : null;
            if (item == _tipItem) return;
            _tipItem = item;
            if (item != null) Components.Tooltip.ShowItem(item);
            else Components.Tooltip.Hide();
        }

        private static ItemDrop.ItemData Hovered(InventoryGrid grid)
        {
            InventoryGrid.Element cell = grid.GetHoveredElement();
            return cell != null ? grid.GetItem(cell.m_pos) : null;
        }

        internal static TextMeshProUGUI Label(Transform parent, string name, string text)
        {
            var t = Hud.HudRoot.Make(parent, name, new Vector2(0.5f, 0.5f), new Vector2(120f, 24f), Vector2.zero).gameObject.AddComponent<TextMeshProUGUI>();
            t.text = text;
            t.fontSize = 18f;
            t.font = System.Array.Find(Resources.FindObjectsOfTypeAll<TMP_FontAsset>(), f => f.name == "Valheim-Norse");
            return t;
        }
    }

    /// <summary>The open container's panel: its name and "used/capacity" above the grid.</summary>
    public class ContainerView : MonoBehaviour
    {
        private TextMeshProUGUI _title;
        private TextMeshProUGUI _sub;
        private bool _docked;

        private void Awake()
        {
            _title = InventoryView.Label(transform, "title", "");
            _sub = InventoryView.Label(transform, "sub", "");
        }

        public void Tick()
        {
            Container c = InventoryGui.instance != null ? InventoryGui.instance.GetCurrentContainer() : null;
            _title.gameObject.SetActive(c != null);
            _sub.gameObject.SetActive(c != null);
            if (c == null) return;
            Inventory inv = c.GetInventory();
            _title.text = c.m_name;
            _sub.text = inv.GetAllItems().Count + "/" + inv.GetWidth() * inv.GetHeight();
            Place();
        }

        public void Place()
        {
            _title.rectTransform.anchoredPosition = new Vector2(-180f, 130f);
            _sub.rectTransform.anchoredPosition = new Vector2(-180f + _title.preferredWidth + 8f, 130f);
        }
    }

    /// <summary>
    /// The bag's slot rules. Fixed equipment slots: 0 helmet, 1 chest, 2 legs, 3 shoulder,
    /// 7 charm (utility items); key cells are the last three cells of the bottom row.
    /// </summary>
    public static class Slots
    {
        public const int Charm = 7;
        public static bool Manual;

        public static bool IsCharm(ItemDrop.ItemData item) => item != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility;

        public static bool IsKey(ItemDrop.ItemData item) => item != null && item.m_shared.m_name.ToLowerInvariant().Contains("key");

        public static int SlotRaw(ItemDrop.ItemData item)
        {
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Helmet: return 0;
                case ItemDrop.ItemData.ItemType.Chest: return 1;
                case ItemDrop.ItemData.ItemType.Legs: return 2;
                case ItemDrop.ItemData.ItemType.Shoulder: return 3;
                default: return IsCharm(item) ? Charm : -1;
            }
        }

        public static bool Accepts(int slot, ItemDrop.ItemData item) => item != null && SlotRaw(item) == slot;

        public static bool IsKeyCell(Inventory inv, int x, int y) => y == inv.GetHeight() - 1 && x >= inv.GetWidth() - 3;

        /// <summary>Crafting category: 0 weapons, 1 armor, 2 tools, 3 food, 4 materials.</summary>
        public static int Category(ItemDrop.ItemData item)
        {
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.Shield:
                    return 0;
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.Utility:
                    return 1;
                case ItemDrop.ItemData.ItemType.Tool:
                    return 2;
                case ItemDrop.ItemData.ItemType.Consumable:
                    return 3;
                default:
                    return 4;
            }
        }
    }

    /// <summary>The key pouch: the key cells of the player's bag.</summary>
    public static class Pouch
    {
        public static int Changes;

        public static Vector2i FreeKey(Inventory inv)
        {
            for (int y = 0; y < inv.GetHeight(); y++)
                for (int x = 0; x < inv.GetWidth(); x++)
                    if (Slots.IsKeyCell(inv, x, y) && inv.GetItemAt(x, y) == null) return new Vector2i(x, y);
            return new Vector2i(-1, -1);
        }

        public static void Changed(Inventory inv) => Changes++;
    }

    /// <summary>The crafting list: a row a recipe, a chip a category (chip = category + 1, 0 = all).</summary>
    public class CraftView
    {
        public class Row
        {
            public int Cat;
            public int Kind;
            public ItemDrop.ItemData Item;
            public Recipe Recipe;
        }

        private readonly List<Row> _rows = new List<Row>();
        private int _cat = -1;
        private readonly bool[] _catShow = new bool[6];
        private bool _catsOn;
        public readonly List<Row> Shown = new List<Row>();
        public int Layouts;

        public IList<Row> Rows => _rows;
        public bool[] ChipsShown => _catShow;
        public bool CategoriesOn => _catsOn;

        public void LayoutFrame() => Layouts++;

        public void Rebuild()
        {
            _rows.Clear();
            for (int i = 0; i < _catShow.Length; i++) _catShow[i] = false;
            if (ObjectDB.instance != null)
                foreach (Recipe r in ObjectDB.instance.m_recipes)
                {
                    ItemDrop.ItemData item = r.m_item.m_itemData;
                    int cat = Slots.Category(item);
                    _rows.Add(new Row { Cat = cat, Kind = (int)item.m_shared.m_itemType, Item = item, Recipe = r });
                    _catShow[cat + 1] = true;
                }
            int chips = 0;
            foreach (bool b in _catShow) if (b) chips++;
            _catsOn = chips > 1;
            LayoutFrame();
            Filter();
        }

        public void Select(int category)
        {
            _cat = category;
            Filter();
        }

        public void Filter()
        {
            Shown.Clear();
            foreach (Row row in _rows) if (_cat < 0 || row.Cat == _cat) Shown.Add(row);
        }
    }
}
