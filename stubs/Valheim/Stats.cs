// Stand-in for the game's player statistics and the objects the stats window and portrait read:
// stamina, eitr and their regen, armor, carry weight, skills, foods counting down, the guardian power, status
// effect regen modifiers, the player's look (model, skin and hair colour, worn item hashes), the
// network singletons (ZNet, ZNetView), Game with its player prefab, EnvMan's sun and Utils.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class Player
{
    public class Food
    {
        public string m_name = "";
        public ItemDrop.ItemData m_item;
        public float m_time;
        /// <summary>
        /// EatFood in this stub leaves m_health and m_stamina at 0 and adds foods without limit,
        /// while the game fills them from the item's food values and allows at most three foods at
        /// once.
        /// </summary>
        public float m_health;
        public float m_stamina;
    }

    public float m_staminaRegen = 6f;
    public float m_staminaRegenTimeMultiplier = 1f;
    public float m_eiterRegen = 2f;
    public float m_maxCarryWeight = 300f;
    /// <summary>Stand-in: the pools the game keeps in the player's network object.</summary>
    public float m_stamina = 50f, m_maxStamina = 50f, m_eitr, m_maxEitr;
    public HitData.DamageModifiers m_damageModifiers;
    public readonly Dictionary<Skills.SkillType, float> m_skillLevels = new Dictionary<Skills.SkillType, float>();
    private readonly List<Food> m_foods = new List<Food>();
    private string m_guardianPower = "";
    private StatusEffect m_guardianSE;
    /// <summary>
    /// Nothing sets or counts this down here, so GetGuardianPowerHUD always reports a cooldown of
    /// 0, unlike the game, where it runs down after the power is used.
    /// </summary>
    private float m_guardianPowerCooldown;
    private Vector3 m_skinColor = Vector3.one;
    private Vector3 m_hairColor = Vector3.one;
    private int m_modelIndex;

    public float GetStamina() => m_stamina;
    public float GetMaxStamina() => m_maxStamina;
    public float GetEitr() => m_eitr;
    public float GetMaxEitr() => m_maxEitr;
    public float GetMaxCarryWeight() => m_maxCarryWeight;
    public bool IsEncumbered() => m_inventory.GetTotalWeight() > m_maxCarryWeight;
    public float GetBodyArmor() => GetEquippedItems().Where(i => i.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield).Sum(i => i.GetArmor());
    public float GetEquipmentMovementModifier() => GetEquippedItems().Sum(i => i.m_shared.m_movementModifier);
    public float GetEquipmentEitrRegenModifier() => GetEquippedItems().Sum(i => i.m_shared.m_eitrRegenModifier);
    public HitData.DamageModifiers GetDamageModifiers() => m_damageModifiers;
    public float GetSkillLevel(Skills.SkillType skill) => m_skillLevels.TryGetValue(skill, out float v) ? v : 0f;
    public List<Food> GetFoods() => m_foods;
    public int GetPlayerModel() => m_modelIndex;
    public Vector3 GetHairColor() => m_hairColor;
    public void SetHairColor(Vector3 color) => m_hairColor = color;

    /// <summary>Each update counts the foods' time left down by the frame time.</summary>
    protected override void Update()
    {
        base.Update();
        foreach (Food food in m_foods) food.m_time = Mathf.Max(0f, food.m_time - Time.deltaTime);
    }

    /// <summary>Eats a food: it runs for its burn time.</summary>
    public void EatFood(ItemDrop.ItemData item) => m_foods.Add(new Food { m_name = item.m_shared.m_name, m_item = item, m_time = item.m_shared.m_foodBurnTime });

    /// <summary>Sets the guardian power (by status effect name) from ObjectDB.</summary>
    public void SetGuardianPower(string name)
    {
        m_guardianPower = name;
        m_guardianSE = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(name.GetStableHashCode()) : null;
    }

    public void GetGuardianPowerHUD(out StatusEffect se, out float cooldown)
    {
        se = m_guardianSE;
        cooldown = m_guardianPowerCooldown;
    }
}

public partial class Inventory
{
    public List<ItemDrop.ItemData> GetEquippedItems() => GetAllItems().Where(i => i.m_equipped).ToList();
}

public partial class ItemDrop
{
    public partial class ItemData
    {
        /// <summary>
        /// Armor and block power ignore m_quality here, while the game adds a per-level bonus for
        /// each quality above 1.
        /// </summary>
        public float GetArmor() => m_shared.m_armor;
        public float GetBaseBlockPower() => m_shared.m_blockPower;
    }
}

public partial class StatusEffect
{
    public float m_healthRegenMultiplier = 1f;
    public float m_staminaRegenMultiplier = 1f;
    public float m_eitrRegenMultiplier = 1f;

    public string GetTooltipString() => Localization.instance.Localize(m_tooltip);
    public void ModifyHealthRegen(ref float regen) => regen *= m_healthRegenMultiplier;
    public void ModifyStaminaRegen(ref float regen) => regen *= m_staminaRegenMultiplier;
    public void ModifyEitrRegen(ref float regen) => regen *= m_eitrRegenMultiplier;
}

public partial class SEMan
{
    public void ModifyHealthRegen(ref float regen) { foreach (var se in m_statusEffects) se.ModifyHealthRegen(ref regen); }
    public void ModifyStaminaRegen(ref float regen) { foreach (var se in m_statusEffects) se.ModifyStaminaRegen(ref regen); }
    public void ModifyEitrRegen(ref float regen) { foreach (var se in m_statusEffects) se.ModifyEitrRegen(ref regen); }
}

public partial class ObjectDB
{
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(s => s.NameHash() == nameHash);
}

public partial class VisEquipment
{
    private int m_modelIndex, m_hairItem, m_beardItem, m_helmetItem, m_chestItem, m_shoulderItemHash, m_shoulderItemVariant, m_shoulderItemQuality;
    private Vector3 m_skinColor, m_hairColor;

    public void SetModel(int index) => m_modelIndex = index;
    public void SetSkinColor(Vector3 color) => m_skinColor = color;
    public void SetHairColor(Vector3 color) => m_hairColor = color;
    public void SetHairItem(int hash) => m_hairItem = hash;
    public void SetBeardItem(int hash) => m_beardItem = hash;
    public void SetHelmetItem(int hash) => m_helmetItem = hash;
    public void SetChestItem(int hash) => m_chestItem = hash;
    public void SetShoulderItem(int hash, int variant, int quality) { m_shoulderItemHash = hash; m_shoulderItemVariant = variant; m_shoulderItemQuality = quality; }
    /// <summary>
    /// Empty here, so nothing stored by the setters is ever applied to a model, unlike the game,
    /// where this update applies changed looks.
    /// </summary>
    public void CustomUpdate(float dt, float time) { }
}

/// <summary>The network session: absent in the main menu, dedicated on a server.</summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public bool m_dedicated;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public bool IsDedicated() => m_dedicated;
}

public class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static float m_staminaRegenRate = 1f;
    public GameObject m_playerPrefab;

    private void Awake() => instance = this;
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public Light m_dirLight;

    private void Awake() => instance = this;
}

public class CharacterAnimEvent : MonoBehaviour
{
}

public static class Utils
{
    /// <summary>The bone under the animator named after it ("Head").</summary>
    public static Transform GetBoneTransform(Animator animator, HumanBodyBones bone)
    {
        string name = bone.ToString();
        // The bone is matched by object name, unlike Unity's Animator.GetBoneTransform, which
        // reads the humanoid avatar, so here any child named after the enum value is found even
        // without an avatar.
        foreach (Transform t in animator.GetComponentsInChildren<Transform>(true)) if (t.name == name) return t;
        return null;
    }
}
