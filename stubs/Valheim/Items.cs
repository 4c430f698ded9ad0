// Stand-in for the game's items, inventory and status effects: ItemDrop.ItemData with its shared
// data, Inventory (items at grid positions), StatusEffect (name hash, time to live) and SEMan
// (the effects running on a character, advanced every frame).
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public static bool operator ==(Vector2i a, Vector2i b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2i a, Vector2i b) => !(a == b);
    public override bool Equals(object o) => o is Vector2i v && v == this;
    public override int GetHashCode() => x * 31 + y;
    public override string ToString() => "(" + x + ", " + y + ")";
}

public partial class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public partial class ItemData
    {
        public enum ItemType { None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7, Ammo = 9, Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15, Misc = 16, Shoulder = 17, Utility = 18, Tool = 19, Attach_Atgeir = 20, Fish = 21, TwoHandedWeaponLeft = 22, AmmoNonEquipable = 23, Trinket = 24 }
        public class SharedData
        {

            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Skills.SkillType m_skillType = Skills.SkillType.None;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public int m_armor;
            public float m_blockPower;
            public HitData.DamageTypes m_damages;
            public StatusEffect m_consumeStatusEffect;
            public StatusEffect m_equipStatusEffect;
            public StatusEffect m_setStatusEffect;
            public float m_foodRegen;
            public float m_foodBurnTime = 1200f;
            public float m_movementModifier;
            public float m_eitrRegenModifier;
            public string m_setName = "";
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public Vector2i m_gridPos;
        public bool m_equipped;
        public GameObject m_dropPrefab;

        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[0] : null;
        public float GetWeight() => m_shared.m_weight * m_stack;
        public bool IsEquipable() => m_shared.m_itemType != ItemType.Material && m_shared.m_itemType != ItemType.Consumable
            && m_shared.m_itemType != ItemType.Trophy && m_shared.m_itemType != ItemType.Misc;
    }
}

public class Skills : MonoBehaviour
{
    public enum SkillType { None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8, ElementalMagic = 9, BloodMagic = 10, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14, Dodge = 15, Jump = 100, Sneak = 101, Run = 102, Swim = 103, Fishing = 104, Cooking = 105, Farming = 106, Crafting = 107, Ride = 110, All = 999 }
}

public partial class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly string m_name;
    private readonly int m_width, m_height;

    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_width = w; m_height = h; }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public string GetName() => m_name;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public float GetTotalWeight() => m_inventory.Sum(i => i.GetWeight());

    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (pos.x < 0 || pos.y < 0 || pos.x >= m_width || pos.y >= m_height || GetItemAt(pos.x, pos.y) != null) return false;
        item.m_gridPos = pos;
        m_inventory.Add(item);
        return true;
    }

    public bool AddItem(ItemDrop.ItemData item)
    {
        // Items fill the first free cell scanning row by row, with no merging into an existing
        // stack, unlike the game, which first tops up matching stacks before using an empty cell.
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (AddItem(item, new Vector2i(x, y))) return true;
        return false;
    }

    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);

    public bool MoveItemToThis(Inventory from, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (GetItemAt(x, y) != null) return false;
        // The amount argument is ignored, so the whole stack moves, whereas the game can move part
        // of a stack and split it.
        from.RemoveItem(item);
        return AddItem(item, new Vector2i(x, y));
    }
}

public partial class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    protected float m_time;
    public Character m_character;

    public int NameHash() => StringExtensionMethods.GetStableHashCode(name);
    public float GetRemaningTime() => m_ttl - m_time;
    public float GetDuration() => m_time;
    public bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public void ResetTime() => m_time = 0f;
    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
    public StatusEffect Clone()
    {
        var clone = (StatusEffect)MemberwiseCloneEffect();
        return clone;
    }
    private object MemberwiseCloneEffect()
    {
        var copy = (StatusEffect)System.Activator.CreateInstance(GetType());
        // Only fields declared on StatusEffect are copied, so a subclass's own fields come out at
        // their defaults in the clone, unlike a memberwise clone, which copies every field; name
        // belongs to the Unity base class and is not among these fields, which is why it is set
        // separately.
        foreach (var f in typeof(StatusEffect).GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
            f.SetValue(copy, f.GetValue(this));
        copy.name = name;
        return copy;
    }
}

public static class StringExtensionMethods
{
    /// <summary>A string hash that is the same on every run (FNV-1a over the UTF-16 units).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            // Hashes here are FNV-1a, not the game's own hash, so prefab and status effect hashes
            // differ from the values the game computes for the same strings.
            uint h = 2166136261;
            foreach (char c in str) h = (h ^ c) * 16777619;
            return (int)h;
        }
    }
}

public partial class SEMan
{
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    private readonly Character m_character;

    public SEMan(Character character) { m_character = character; }

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;
    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.FirstOrDefault(s => s.NameHash() == nameHash);
    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;
    public bool HaveStatusEffect(StatusEffect statusEffect) => statusEffect != null && HaveStatusEffect(statusEffect.NameHash());

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect running = GetStatusEffect(statusEffect.NameHash());
        if (running != null)
        {
            if (resetTime) running.ResetTime();
            return running;
        }
        StatusEffect clone = statusEffect.Clone();
        clone.m_character = m_character;
        m_statusEffects.Add(clone);
        return clone;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false) => m_statusEffects.RemoveAll(s => s.NameHash() == nameHash) > 0;
    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false) => se != null && RemoveStatusEffect(se.NameHash(), quiet);

    public void Update(float dt)
    {
        foreach (var se in m_statusEffects.ToArray())
        {
            se.UpdateStatusEffect(dt);
            if (se.IsDone()) m_statusEffects.Remove(se);
        }
    }
}
