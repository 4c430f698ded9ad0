// Stand-in for the game's equipment: Humanoid's equip slots (EquipItem, UnequipItem, UseItem),
// Player's equip toggle and queued equip actions, and VisEquipment, which keeps the worn
// shoulder and utility item names and builds one object with a renderer for each worn item.
using System.Collections.Generic;
using UnityEngine;

public partial class Humanoid
{
    /// <summary>
    /// Every type other than shoulder, utility, helmet, chest and legs falls through Slot to
    /// m_rightItem, so shields, bows, ammo, trinkets and tools all share this one slot here and
    /// equipping one unequips the other, unlike the game, which keeps separate left-hand, ammo and
    /// trinket slots.
    /// </summary>
    protected ItemDrop.ItemData m_shoulderItem;
    protected ItemDrop.ItemData m_utilityItem;
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_helmetItem;
    protected ItemDrop.ItemData m_chestItem;
    protected ItemDrop.ItemData m_legItem;

    public List<ItemDrop.ItemData> GetEquippedItems()
    {
        var list = new List<ItemDrop.ItemData>();
        foreach (var i in new[] { m_rightItem, m_helmetItem, m_chestItem, m_legItem, m_shoulderItem, m_utilityItem }) if (i != null) list.Add(i);
        return list;
    }

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.IsEquipable()) return false;
        ref ItemDrop.ItemData slot = ref Slot(item);
        if (slot == item) return true;
        if (slot != null) UnequipItem(slot, triggerEquipEffects);
        slot = item;
        item.m_equipped = true;
        if (item.m_shared.m_equipStatusEffect != null) m_seman.AddStatusEffect(item.m_shared.m_equipStatusEffect);
        SetupVisEquipment();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        ref ItemDrop.ItemData slot = ref Slot(item);
        if (slot != item) return;
        slot = null;
        item.m_equipped = false;
        if (item.m_shared.m_equipStatusEffect != null) m_seman.RemoveStatusEffect(item.m_shared.m_equipStatusEffect.NameHash());
        SetupVisEquipment();
    }

    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && item.m_equipped;

    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (item == null) return;
        // Only equipping is handled: a consumable or any other non-equipable item does nothing
        // here, whereas the game's UseItem also eats food and uses other items.
        if (item.IsEquipable()) ToggleEquipped(item);
    }

    protected virtual bool ToggleEquipped(ItemDrop.ItemData item)
    {
        if (IsItemEquiped(item)) { UnequipItem(item); return true; }
        return EquipItem(item);
    }

    private ref ItemDrop.ItemData Slot(ItemDrop.ItemData item)
    {
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Shoulder: return ref m_shoulderItem;
            case ItemDrop.ItemData.ItemType.Utility: return ref m_utilityItem;
            case ItemDrop.ItemData.ItemType.Helmet: return ref m_helmetItem;
            case ItemDrop.ItemData.ItemType.Chest: return ref m_chestItem;
            case ItemDrop.ItemData.ItemType.Legs: return ref m_legItem;
            default: return ref m_rightItem;
        }
    }

    private void SetupVisEquipment()
    {
        VisEquipment vis = GetComponent<VisEquipment>();
        if (vis == null) return;
        vis.SetShoulderItem(m_shoulderItem != null && m_shoulderItem.m_dropPrefab != null ? m_shoulderItem.m_dropPrefab.name : "", 0);
        vis.SetUtilityItem(m_utilityItem != null && m_utilityItem.m_dropPrefab != null ? m_utilityItem.m_dropPrefab.name : "");
        vis.SetHelmetItem(WornHash(m_helmetItem));
        vis.SetChestItem(WornHash(m_chestItem));
    }

    private static int WornHash(ItemDrop.ItemData item) =>
        item != null && item.m_dropPrefab != null ? item.m_dropPrefab.name.GetStableHashCode() : 0;
}

public partial class Player
{
    private readonly List<ItemDrop.ItemData> m_equipQueue = new List<ItemDrop.ItemData>();

    protected override bool ToggleEquipped(ItemDrop.ItemData item)
    {
        if (IsItemEquiped(item)) QueueUnequipAction(item);
        else QueueEquipAction(item);
        return true;
    }

    /// <summary>The game lets an equip take a moment; here it completes at once.</summary>
    public void QueueEquipAction(ItemDrop.ItemData item)
    {
        if (item == null) return;
        m_equipQueue.Add(item);
        EquipItem(item);
        m_equipQueue.Remove(item);
    }

    public void QueueUnequipAction(ItemDrop.ItemData item)
    {
        if (item == null) return;
        m_equipQueue.Add(item);
        UnequipItem(item);
        m_equipQueue.Remove(item);
    }

    public void RemoveEquipAction(ItemDrop.ItemData item) => m_equipQueue.Remove(item);
}

public partial class VisEquipment : MonoBehaviour
{
    private string m_shoulderItem = "";
    private string m_utilityItem = "";
    private List<GameObject> m_shoulderItemInstances;
    private List<GameObject> m_utilityItemInstances;

    public bool SetShoulderItem(string name, int variant)
    {
        if (m_shoulderItem == name) return false;
        m_shoulderItem = name;
        m_shoulderItemInstances = Rebuild(m_shoulderItemInstances, name);
        return true;
    }

    public bool SetUtilityItem(string name)
    {
        if (m_utilityItem == name) return false;
        m_utilityItem = name;
        m_utilityItemInstances = Rebuild(m_utilityItemInstances, name);
        return true;
    }

    // The worn model: one object named after the item's prefab, with a renderer.
    private List<GameObject> Rebuild(List<GameObject> old, string name)
    {
        if (old != null) foreach (var go in old) Object.Destroy(go);
        if (string.IsNullOrEmpty(name)) return null;
        var model = new GameObject(name);
        model.transform.SetParent(transform, false);
        new GameObject(name + "_mesh").transform.SetParent(model.transform, false);
        model.transform.GetChild(0).gameObject.AddComponent<SkinnedMeshRenderer>();
        return new List<GameObject> { model };
    }
}
