// Stand-in for the game's inventory window: InventoryGui (shown with or without a container,
// dragging an item, left and right clicks on grid items), InventoryGrid (a left click on the cell
// under the pointer selects it, a right click uses it), Container, Recipe and ObjectDB.
using System.Collections.Generic;
using UnityEngine;

public class Container : MonoBehaviour
{
    public string m_name = "Container";
    public int m_width = 6, m_height = 4;
    private Inventory m_inventory;

    public Inventory GetInventory() => m_inventory ?? (m_inventory = new Inventory(m_name, null, m_width, m_height));
}

/// <summary>A grid of cells showing an inventory; each cell is a button the pointer can rest on.</summary>
public class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move, Drop }

    public class Element
    {
        public Vector2i m_pos;
        public GameObject m_go;
        public UnityEngine.UI.Button m_button;
    }

    public Inventory m_inventory;
    public float m_elementSpace = 64f;
    public System.Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;
    public System.Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onRightClick;
    private readonly List<Element> m_elements = new List<Element>();

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetItem(Vector2i pos) => m_inventory?.GetItemAt(pos.x, pos.y);

    // A mouse press goes to the cell under the pointer: left clicks its button, right uses it.
    private void Update()
    {
        UpdateGui();
        bool left = Input.GetMouseButtonDown(0), right = Input.GetMouseButtonDown(1);
        Element hovered = left || right ? GetHoveredElement() : null;
        if (hovered == null) return;
        if (left) hovered.m_button.onClick.Invoke();
        else m_onRightClick?.Invoke(this, GetItem(hovered.m_pos), hovered.m_pos);
    }

    // One cell a slot, laid out from the grid's top-left.
    public void UpdateGui()
    {
        int w = m_inventory != null ? m_inventory.GetWidth() : 0, h = m_inventory != null ? m_inventory.GetHeight() : 0;
        if (m_elements.Count == w * h) return;
        foreach (var e in m_elements) Object.Destroy(e.m_go);
        m_elements.Clear();
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                var go = new GameObject("element (" + x + "," + y + ")", typeof(RectTransform));
                go.transform.SetParent(transform, false);
                var rt = (RectTransform)go.transform;
                rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
                rt.sizeDelta = new Vector2(m_elementSpace, m_elementSpace);
                rt.anchoredPosition = new Vector2((x + 0.5f) * m_elementSpace, -(y + 0.5f) * m_elementSpace);
                var element = new Element { m_pos = new Vector2i(x, y), m_go = go, m_button = go.AddComponent<UnityEngine.UI.Button>() };
                element.m_button.onClick.AddListener(() => m_onSelected?.Invoke(this, GetItem(element.m_pos), element.m_pos, Modifier.Select));
                m_elements.Add(element);
            }
    }

    /// <summary>The cell under the mouse pointer.</summary>
    public Element GetHoveredElement()
    {
        foreach (var e in m_elements)
            if (e.m_go.activeInHierarchy && RectTransformUtility.RectangleContainsScreenPoint((RectTransform)e.m_go.transform, Input.mousePosition)) return e;
        return null;
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public GameObject m_inventoryRoot;
    public RectTransform m_crafting;
    private Container m_currentContainer;
    private GameObject m_dragGo;
    private ItemDrop.ItemData m_dragItem;
    private Inventory m_dragInventory;
    private int m_dragAmount;

    private void Awake() => instance = this;

    // The grids are handed in after Awake here, so their clicks are joined on the first frame.
    private void Start()
    {
        m_playerGrid.m_onSelected = m_containerGrid.m_onSelected = OnSelectedItem;
        m_playerGrid.m_onRightClick = m_containerGrid.m_onRightClick = OnRightClickItem;
    }

    public static bool IsVisible() => instance != null && instance.m_inventoryRoot.activeSelf;

    public Container GetCurrentContainer() => m_currentContainer;
    public ItemDrop.ItemData GetDragItem() => m_dragItem;

    public void Show(Container container, int activeGroup = 1)
    {
        m_playerGrid.m_inventory = Player.m_localPlayer.GetInventory();
        m_currentContainer = container;
        m_containerGrid.m_inventory = container != null ? container.GetInventory() : null;
        m_inventoryRoot.SetActive(true);
    }

    public void Hide()
    {
        SetupDragItem(null, null, 0);
        m_currentContainer = null;
        m_inventoryRoot.SetActive(false);
    }

    private void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        if (m_dragGo != null) { Object.Destroy(m_dragGo); m_dragGo = null; }
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
        if (item != null) m_dragGo = new GameObject("DragItem");
    }

    // A left click picks the item up, or drops the dragged item on an empty cell.
    private void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        if (m_dragItem != null)
        {
            if (item == null && grid.GetInventory().MoveItemToThis(m_dragInventory, m_dragItem, m_dragAmount, pos.x, pos.y))
                SetupDragItem(null, null, 0);
            return;
        }
        if (item != null) SetupDragItem(item, grid.GetInventory(), item.m_stack);
    }

    // A right click uses (or equips) the item.
    private void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        if (item != null && Player.m_localPlayer != null) Player.m_localPlayer.UseItem(grid.GetInventory(), item, true);
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
}

public partial class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private void Awake() => instance = this;
}

/// <summary>The game's developer console.</summary>
public class Console : Terminal
{
    public static Console instance;
    public GameObject m_chatWindow;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance != null && instance.m_chatWindow != null && instance.m_chatWindow.activeSelf;
}

/// <summary>The game's text prompt (signs, renaming).</summary>
public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public GameObject m_panel;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance != null && instance.m_panel != null && instance.m_panel.activeSelf;
}

/// <summary>The trader's store window.</summary>
public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    public GameObject m_rootPanel;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance != null && instance.m_rootPanel != null && instance.m_rootPanel.activeSelf;
}
